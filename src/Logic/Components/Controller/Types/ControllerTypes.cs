using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>The address of a collective's controller.</summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url)
    {
        Url = url;
    }

    public Uri Url { get; }

    public override string ToString() => Url.ToString();
}

/// <summary>What a sign-in brought besides the tokens.</summary>
public class PostAuthenticationResponse
{
    public PasswordWarningContract PasswordWarning { get; set; }
}
