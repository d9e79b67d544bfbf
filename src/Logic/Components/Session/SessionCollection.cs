using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The profiles, the sessions made for them and the current one. Additions, removals and
/// selections are queued from any thread and applied by the session collection logic.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<ISessionLogic> _removals = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private readonly List<Profile> _profiles = new();
    private ISessionLogic _currentSessionLogic;

    public event Action<ISessionLogic> OnSessionChanging;
    public event Action OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = new();

    /// <summary>OnSessionChanging is raised while the old session is still current.</summary>
    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (ReferenceEquals(_currentSessionLogic, value))
            {
                return;
            }
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_profiles)
            {
                return _profiles.ToList();
            }
        }
    }

    public Profile SelectedProfile { get; set; }

    public void AddProfile(Profile profile)
    {
        lock (_profiles)
        {
            _profiles.Add(profile);
        }
        _additions.Enqueue(profile);
    }

    public void RemoveProfile(Profile profile)
    {
        lock (_profiles)
        {
            _profiles.Remove(profile);
        }
        if (TryGetSessionLogic(profile, out var session))
        {
            _removals.Enqueue(session);
        }
    }

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    public void QueueSessionSelection(Profile profile)
    {
        if (profile == null)
        {
            return;
        }
        _selections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    /// <summary>The sessions of the profile's group; false when the profile has no group or the group no session.</summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> group)
    {
        group = profile?.Grouping == null
            ? new List<ISessionLogic>()
            : SessionLogics.Where(session => session.Profile.Grouping?.Name == profile.Grouping.Name).ToList();
        return group.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.FirstOrDefault(session => session.Profile.ExtractedId == profile?.ExtractedId);
        return sessionLogic != null;
    }

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => _removals.TryDequeue(out sessionLogic);

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile);

    /// <summary>The selected profile while it exists, else the first one.</summary>
    public Profile GetFirstPrioritizedProfile() => GetFirstPrioritizedProfile(null);

    /// <summary>The profile to take the place of the removed one.</summary>
    public Profile GetFirstPrioritizedProfile(Profile removedProfile)
    {
        var profiles = Profiles.Where(profile => profile.ExtractedId != removedProfile?.ExtractedId).ToList();
        return profiles.FirstOrDefault(profile => profile.ExtractedId == SelectedProfile?.ExtractedId) ?? profiles.FirstOrDefault();
    }

    public async Task ClearSessionsAsync()
    {
        CurrentSessionLogic = null;
        foreach (var session in SessionLogics.ToList())
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
        SessionLogics.Clear();
    }
}
