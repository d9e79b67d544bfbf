using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>Work for the user-action life cycle: something the user is to be shown or asked.</summary>
public interface IConsumable
{
}

/// <summary>The user's password expires soon.</summary>
public class PasswordWarningConsumable(string message, DateTime expires) : IConsumable
{
    public string Message { get; } = message;
    public DateTime Expires { get; } = expires;
}

/// <summary>The collective's message of the day.</summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message, bool fullScreen)
    {
        Collective = collective;
        Message = message;
        FullScreen = fullScreen;
    }

    public string Collective { get; }
    public string Message { get; }
    public bool FullScreen { get; }

    public static IConsumable GetFullScreen(string collective, string message) => new MotdConsumable(collective, message, true);
}

/// <summary>Takes the remedies a gateway asks for, as user actions.</summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable consumable);
}

/// <summary>Answers the remedies a gateway asks for: one-time passwords and passwords.</summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);
    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);
}
