using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>The interactive sign-in with an identity provider, for a sign-in or a renewal.</summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Starts the sign-in and returns without waiting for it; when the user has signed in, the provider holds
    /// what it needs and onTokenReceived is called.
    /// </summary>
    public abstract Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing);

    /// <summary>Drops the pending sign-in.</summary>
    public abstract void CleanUp();
}

/// <summary>A renewal that asks the user through a sign-in form.</summary>
public abstract class FormHandler<T>(IActionCenter actionCenter) : ProviderHandler where T : UserAction
{
    private T _action;

    protected abstract T CreateAction();

    /// <summary>Hands the answer to the provider.</summary>
    protected abstract void Apply(T action);

    public override Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        CleanUp();
        var action = _action = CreateAction();
        action.OnUserInputAsync += async () =>
        {
            Apply(action);
            CleanUp();
            await onTokenReceived().ConfigureAwait(false);
        };
        action.OnCancelAsync += () =>
        {
            CleanUp();
            return Task.CompletedTask;
        };
        return actionCenter.RequestNewInputAsync(action);
    }

    public override void CleanUp()
    {
        if (Interlocked.Exchange(ref _action, null) is { } action)
        {
            actionCenter.RemoveRequestAsync(action, true).GetAwaiter().GetResult();
        }
    }
}

/// <summary>Asks the user for the username and password again.</summary>
public class CredentialsHandler(CredentialProvider provider, IActionCenter actionCenter) : FormHandler<CredentialsLoginAction>(actionCenter)
{
    protected override CredentialsLoginAction CreateAction() => new() { Username = provider.Credentials?.Username };

    protected override void Apply(CredentialsLoginAction action) =>
        provider.Credentials = new Credentials(action.Username, action.Password == null ? null : Encoding.UTF8.GetString(action.Password.ToArray()));
}

/// <summary>Asks the user for the PIN of the certificate signed in with.</summary>
public class CertificateHandler(CertificateProvider provider, IActionCenter actionCenter) : FormHandler<CertificateLoginAction>(actionCenter)
{
    protected override CertificateLoginAction CreateAction() => new()
    {
        Certificates = [provider.SecureCertificate], SelectedCertificate = provider.SecureCertificate, ShowPinUi = provider.SecureCertificate.NeedsPin
    };

    protected override void Apply(CertificateLoginAction action) => provider.SecureCertificate.Pin = action.Pin;
}

public class ProviderHandlerFactory(IActionCenter actionCenter)
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider) => provider switch
    {
        CredentialProvider credentialProvider => new CredentialsHandler(credentialProvider, actionCenter),
        SamlProvider samlProvider => new SamlHandler(samlProvider, actionCenter),
        CertificateProvider certificateProvider => new CertificateHandler(certificateProvider, actionCenter),
        _ => throw new NotSupportedException($"{provider} has no interactive sign-in.")
    };
}

/// <summary>
/// Signs in in the browser: the sign-in link goes to the UI, and the identity provider's response comes back
/// to a listener on 127.0.0.1 that the link names as its relay state.
/// </summary>
public class SamlHandler(SamlProvider provider, IActionCenter actionCenter) : ProviderHandler
{
    private HttpListener _listener;
    private string _link;

    public override Task RenewTokenAsync(Func<Task> onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        CleanUp();
        if (string.IsNullOrEmpty(provider.RedirectUrl))
        {
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        var listener = _listener = new HttpListener();
        var port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _link = $"{provider.RedirectUrl}{(provider.RedirectUrl.Contains('?') ? '&' : '?')}relayState={Uri.EscapeDataString($"http://127.0.0.1:{port}/")}";
        _ = ReceiveAsync(listener, onTokenReceived);
        actionCenter.SendSamlLink(_link, liveAppInstance);
        return Task.CompletedTask;
    }

    /// <summary>Sends the pending sign-in link again.</summary>
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        if (_link == null)
        {
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        actionCenter.SendSamlLink(_link, liveAppInstance);
    }

    public override void CleanUp()
    {
        Interlocked.Exchange(ref _listener, null)?.Close();
        _link = null;
    }

    private async Task ReceiveAsync(HttpListener listener, Func<Task> onTokenReceived)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            var token = context.Request.QueryString["SAMLResponse"];
            var page = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token) ? "No sign-in response." : "Signed in. You can close this window.");
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page).ConfigureAwait(false);
            context.Response.Close();
            if (!string.IsNullOrEmpty(token))
            {
                provider.Token = token;
                CleanUp();
                await onTokenReceived().ConfigureAwait(false);
                return;
            }
        }
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
