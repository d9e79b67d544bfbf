/*
 * Defines the bodies that come with the controller's error responses, including an on-boarding
 * error that can ask for a one-time code, and turns a not-acceptable response body into a contract
 * that never fails to build.
 */
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string Message { get; set; }
}

public class AuthenticationErrorContract
{
    /// <summary>"Login" when the first-factor sign-in has expired.</summary>
    public string FailureType { get; set; }
    public string Message { get; set; }
}

public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }
    public string OtpMessage { get; set; }
    public string Username { get; set; }
    public string Message { get; set; }
}

/// <summary>The body of a 406: the API versions the controller supports.</summary>
public class NotAcceptableRestErrorContract
{
    public string Message { get; set; }
    public List<int> SupportedVersions { get; set; } = new();

    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            // A null or empty body gives an empty contract; a body whose parsing throws
            // FormatException comes back whole as Message with no versions.
            return string.IsNullOrEmpty(body) ? new NotAcceptableRestErrorContract() : body.ToObject<NotAcceptableRestErrorContract>();
        }
        catch (FormatException)
        {
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
