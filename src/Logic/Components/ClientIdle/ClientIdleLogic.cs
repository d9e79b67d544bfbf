using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

public interface IClientIdleLogic
{
    Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics);
}

/// <summary>Hands every session how long the user has been idle, so each can sign out by its policy.</summary>
public class ClientIdleLogic(Func<int> userSecondsIdle) : IClientIdleLogic
{
    public async Task ProcessAsync(Time currentTime, List<ISessionLogic> sessionLogics)
    {
        var secondsIdle = userSecondsIdle();
        foreach (var sessionLogic in sessionLogics.ToList())
        {
            await sessionLogic.EvaluateIdleTimeoutAsync(secondsIdle, currentTime).ConfigureAwait(false);
        }
    }
}
