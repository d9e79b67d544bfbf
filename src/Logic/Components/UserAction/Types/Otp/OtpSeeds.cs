using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>What the controller answered when a one-time password was set up.</summary>
public interface IOtpSeed
{
}

public abstract class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    public int Timeout { get; } = timeout;
}

/// <summary>A new secret for an authenticator app, also as a barcode and an otpauth URL.</summary>
public class SecretOtp(string secret, string barcode, string otpAuthUrl, string inputType) : IOtpSeed
{
    public string Secret { get; } = secret;
    public string Barcode { get; } = barcode;
    public string OtpAuthUrl { get; } = otpAuthUrl;
    public string InputType { get; } = inputType;
}

public class RadiusChallenge(string message, string state, int timeout, string inputType) : OtpSeedWithTimeout(timeout)
{
    public string Message { get; } = message;
    public string State { get; } = state;
    public string InputType { get; } = inputType;
}

public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}

public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;

    /// <summary>The security key's answer to the challenge, which goes to the controller as the one-time password.</summary>
    public string Respond(string relyingParty, string pin) =>
        (IsRegistrationFlow ? Fido2Wrapper.shim_fido2_make_credential(relyingParty, Challenge, pin) : Fido2Wrapper.shim_fido2_get_assertion(relyingParty, Challenge, pin))
        ?? throw new ErrorMessageException(DisplayMessages.Fido2Failed);
}

/// <summary>The user's one-time password is already set up.</summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;
}
