/*
 * Turns the controller's OTP initialization response into the client's seed object, choosing the
 * type by the exact, case-sensitive Type string. Secret, RadiusChallenge, Push and Fido2 each
 * build their own seed from the matching response fields. Any other value, null included, is taken
 * to mean the user already has a seed and gives NoSeed, which keeps only the input type.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    // Barcode and OTP auth URL are passed on alongside the secret for enrolment.
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                    // State and Timeout travel with the challenge message so the answer can be
                    // tied to this challenge.
                    return new RadiusChallenge(
                        otpInitializationResponseContract.ResponseMessage,
                        otpInitializationResponseContract.State,
                        otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    // The registration flag separates enrolling a new FIDO2 credential from using
                    // an existing one.
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    // The default covers unknown types as well, so a new server type lands here
                    // silently rather than failing.
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }

    }
}
