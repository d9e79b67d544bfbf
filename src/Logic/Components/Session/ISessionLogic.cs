using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>The session of one profile, as the session collection drives it.</summary>
public interface ISessionLogic : IAsyncDisposable
{
    Profile Profile { get; }
    DateTimeOffset UnavailableAt { get; set; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }

    Task SuspendAsync(bool byPolicy = false);
    void Resume();
    Task ProcessAsync(Time currentTime);
    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    Task AbortPendingUserActionsAsync(Type type);
    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void LogExtraInfo(string systemTempDir);
    Task EvaluateIdleTimeoutAsync(int userSecondsIdle, Time currentTime);
    Task<bool?> IsControllerReachable(CancellationToken cancellationToken);
}

/// <summary>How one session of a profile group is chosen.</summary>
public static class SessionSelectionExtensions
{
    /// <summary>A member that became unavailable this recently is not probed again.</summary>
    private static readonly TimeSpan UnavailableRetryDelay = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The reachable member of highest weight, the fallback (weight 0) last. Members that became
    /// unavailable within the last minute are tried only when nothing else answers. When DNS is down
    /// the probing stops and the member of highest weight is kept.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> group, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (group.Count == 1)
        {
            return group[0];
        }

        var candidates = group
            .OrderBy(session => now - session.UnavailableAt < UnavailableRetryDelay)
            .ThenBy(session => session.Profile.Grouping?.Weight == 0)
            .ThenByDescending(session => session.Profile.Grouping?.Weight ?? 0)
            .ToList();
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var reachable = await candidate.IsControllerReachable(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (reachable == true)
            {
                return candidate;
            }
            if (reachable == null)
            {
                break;
            }
        }
        return candidates[0];
    }

    /// <summary>A random member, each as likely as its weight; the fallback only when no member has weight.</summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> group, Random random)
    {
        var total = group.Sum(session => session.Profile.Grouping?.Weight ?? 0);
        if (total <= 0)
        {
            return group[0];
        }
        var pick = random.Next(total);
        foreach (var session in group)
        {
            pick -= session.Profile.Grouping?.Weight ?? 0;
            if (pick < 0)
            {
                return session;
            }
        }
        return group[^1];
    }
}
