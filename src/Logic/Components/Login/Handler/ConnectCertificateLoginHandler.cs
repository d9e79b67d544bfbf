/*
 * Signs in with a certificate. The default data offers the current certificate list, and each
 * input either refreshes that list, asks for a PIN, or checks the PIN by signing before it signs
 * in. Sign-in goes through the base class's LoginAndFinishAsync, and any ErrorMessageException it
 * throws is put back on the form through RequestNewInputAsync. The chosen certificate is stored on
 * the provider before the sign-in, so auto-login and the next default data both start from it.
 */
using System.Security.Cryptography;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Signs in with a client certificate the user picks from the list; a certificate whose key needs a PIN
/// asks for it, and with PIN caching the PIN signs in again without asking.
/// </summary>
public class ConnectCertificateLoginHandler(IActionCenter actionCenter, LoginData loginData, IControllerLoginApi controllerLoginApi, AppSettings appSettings,
    Func<List<SecureCertificate>> certificates)
    : ConnectLoginHandler<CertificateLoginAction>(actionCenter, loginData, controllerLoginApi, appSettings)
{
    private CertificateProvider Provider => (CertificateProvider)LoginData.IdentityProvider;

    /// <summary>
    /// Auto-login needs a certificate kept on the provider from an earlier sign-in. RequireUiAction
    /// on the provider forces the form instead.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && Provider.SecureCertificate != null && !Provider.RequireUiAction;

    protected override Task DefaultActionDataAsync(CertificateLoginAction action)
    {
        // The certificate signed in with keeps its cached PIN in the new list.
        var current = Provider.SecureCertificate;
        action.Certificates = certificates().Select(certificate => certificate.Id == current?.Id ? current : certificate).ToList();
        // With no earlier certificate, the first one in the list is preselected. An empty list
        // leaves null, which HandleInputAsync answers with CertificateFailed.
        action.SelectedCertificate = current ?? action.Certificates.FirstOrDefault();
        action.UsePinCaching = AppSettings.PinCaching;
        return Task.CompletedTask;
    }

    protected override async Task HandleInputAsync(CertificateLoginAction action)
    {
        // A refresh only rebuilds the list and shows the form again, without trying to sign in.
        // The flag is cleared so the next input is handled as a sign-in.
        if (action.Refresh)
        {
            action.Refresh = false;
            await DefaultActionDataAsync(action).ConfigureAwait(false);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        var certificate = action.SelectedCertificate;
        if (certificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }
        // The clearing runs before a new PIN is applied, so an input that asks for both ends with
        // the new PIN set.
        if (action.CleanPin)
        {
            certificate.RemoveCertificatePin();
            action.CleanPin = false;
        }
        if (action.Pin != null)
        {
            certificate.Pin = action.Pin;
            action.Pin = null;
        }
        // A key that needs a PIN and has none yet brings up the PIN prompt. The next input then
        // carries the PIN.
        if (certificate.NeedsPin && certificate.Pin == null)
        {
            action.ShowPinUi = true;
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        // A rejected PIN is dropped, so the next input goes back through the NeedsPin check and
        // asks for it again instead of reusing it.
        if (!Unlocks(certificate))
        {
            certificate.RemoveCertificatePin();
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificatePinError);
            await RequestNewInputAsync(action).ConfigureAwait(false);
            return;
        }

        action.ShowPinUi = false;
        Provider.SecureCertificate = certificate;
        try
        {
            // The second factor of an on-boarding signs with the key again, so the PIN stays until then.
            if (await LoginAndFinishAsync().ConfigureAwait(false) == LoginState.LoggingIn && !action.UsePinCaching)
            {
                certificate.RemoveCertificatePin();
            }
        }
        catch (ErrorMessageException e)
        {
            // A failed sign-in leaves the PIN on the certificate, because the removal above is
            // skipped, so a retry from the form can use it.
            action.ErrorMessage = e.ErrorMessage;
            await RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Signing an empty string uses the private key, so a PIN that the key rejects surfaces here as
    /// a CryptographicException before the controller is contacted.
    /// </summary>
    private static bool Unlocks(SecureCertificate certificate)
    {
        try
        {
            certificate.Sign(string.Empty);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Cancelling only closes the PIN prompt and waits for new input. It does not end the sign-in
    /// step.
    /// </summary>
    protected override Task HandleCancelAsync(CertificateLoginAction action)
    {
        action.SetCancelPin();
        action.ShowPinUi = false;
        return RequestNewInputAsync(action);
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
        // Only resets the PIN-cancel flag that HandleCancelAsync sets.
        action.CancelPinUi = false;
    }
}
