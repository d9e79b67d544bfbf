using Shared.Client.Logic.Components.Ui.Types;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Exceptions;

/// <summary>A failure with a message for the user, and the controller's own text when it gave one.</summary>
public class ErrorMessageException : Exception
{
    public ErrorMessageException(string message) : this(message, null, 0)
    {
    }

    public ErrorMessageException(string message, string extraMessage) : this(message, extraMessage, 0)
    {
    }

    public ErrorMessageException(string message, int code) : this(message, null, code)
    {
    }

    private ErrorMessageException(string message, string extraMessage, int code)
        : base(string.IsNullOrEmpty(extraMessage) ? message : $"{message} ({extraMessage})")
    {
        ExtraMessage = extraMessage;
        ErrorMessage = new ErrorMessage(Message, code);
    }

    public ErrorMessage ErrorMessage { get; }
    public string ExtraMessage { get; }
}

/// <summary>A connection failure, with a message for the user.</summary>
public class IOErrorMessageException(string message) : ErrorMessageException(message);

/// <summary>The controller does not speak an API version this client knows.</summary>
public class ApiVersionIncompatibleException(string message, Exception inner) : Exception(message, inner);

/// <summary>The controller asks for a one-time password to on-board this device.</summary>
public class OnBoardingOtpException : Exception
{
    public OnBoardingOtpException() : base("On-boarding requires a one-time password.")
    {
    }

    public string OtpMessage { get; init; }
    public string Username { get; init; }
}

/// <summary>The first-factor sign-in expired during the on-boarding one-time password: sign in again.</summary>
public class OnBoardingLoginException() : Exception("The sign-in has expired.");

public class NoEntitlementException() : Exception("No entitlement token was received.");

/// <summary>The RADIUS server refused the answer to its challenge: a new challenge is needed.</summary>
public class RadiusReinitializeException(HttpException cause, string extraMessage)
    : Exception(extraMessage ?? cause.Message, cause);
