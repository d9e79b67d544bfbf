using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// Owns the profile list: adds, removes and selects profiles through the session collection's
/// queues, and stores and applies the profile configurations collectives push.
/// </summary>
public class SetupLogic
{
    private readonly Setup _setup;
    private readonly SessionCollection _sessionCollection;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly Func<Profile, IdentityProvider> _resolveIdentityProvider;

    /// <summary>resolveIdentityProvider asks the profile's controller, checking its CA, which provider the profile names.</summary>
    public SetupLogic(Setup setup, SessionCollection sessionCollection, ISettingsManager settingsManager, ISecureStorage secureStorage,
        Func<Profile, IdentityProvider> resolveIdentityProvider)
    {
        _setup = setup;
        _sessionCollection = sessionCollection;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _resolveIdentityProvider = resolveIdentityProvider;
        foreach (var profile in _setup.LoadProfiles())
        {
            _sessionCollection.AddProfile(profile);
        }
        _sessionCollection.SelectedProfile = FindProfile(_settingsManager.Profile);
    }

    public event Action OnSetupUpdated;

    public IEnumerable<Profile> Profiles => _sessionCollection.Profiles;

    public Profile SelectedProfile => _sessionCollection.SelectedProfile;

    private Profile FindProfile(string id) => _sessionCollection.Profiles.FirstOrDefault(profile => profile.ExtractedId == id);

    /// <summary>Adds the profile of the link and selects it; a profile that is already there is selected.</summary>
    public async Task AddProfileAsync(string profileLink, bool select = true)
    {
        var profile = Profile.FromLink(profileLink);
        if (FindProfile(profile.ExtractedId) == null)
        {
            profile.IdentityProvider = await Task.Run(() => _resolveIdentityProvider(profile)).ConfigureAwait(false);
            _setup.StoreProfile(profile);
            _sessionCollection.AddProfile(profile);
            Log.Info($"Added {profile.ToLogString()}.");
            OnSetupUpdated?.Invoke();
        }
        if (select)
        {
            await SetProfileAsync(profile.ExtractedId).ConfigureAwait(false);
        }
    }

    /// <summary>Null when the link names a controller whose CA matches it, else why not.</summary>
    public async Task<string> ValidateProfileLinkAsync(string profileLink)
    {
        try
        {
            await Task.Run(() => _resolveIdentityProvider(Profile.FromLink(profileLink))).ConfigureAwait(false);
            return null;
        }
        catch (Exception e) when (e is FormatException or ErrorMessageException)
        {
            return e.Message;
        }
    }

    public Task SetProfileAsync(string id)
    {
        var profile = FindProfile(id);
        if (profile == null)
        {
            Log.Warn($"No profile {id}.");
            return Task.CompletedTask;
        }
        _sessionCollection.SelectedProfile = profile;
        _sessionCollection.QueueSessionSelection(profile);
        return Task.CompletedTask;
    }

    public Task RemoveProfileAsync(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}.");
        _setup.RemoveProfile(profile);
        _secureStorage.RemoveCredentials(profile.ExtractedId);
        _sessionCollection.RemoveProfile(profile);
        if (_sessionCollection.SelectedProfile == profile)
        {
            _sessionCollection.SelectedProfile = null;
        }
        OnSetupUpdated?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>The stored profiles changed under a web client: profiles gone from storage are removed, new ones added.</summary>
    public async Task ReloadProfilesForWebAsync()
    {
        var stored = _setup.LoadProfiles();
        foreach (var profile in _sessionCollection.Profiles.Where(profile => stored.All(s => s.ExtractedId != profile.ExtractedId)).ToList())
        {
            await RemoveProfileAsync(profile).ConfigureAwait(false);
        }
        foreach (var profile in stored.Where(s => FindProfile(s.ExtractedId) == null))
        {
            _sessionCollection.AddProfile(profile);
        }
        OnSetupUpdated?.Invoke();
    }

    /// <summary>
    /// Stores the configuration the collective pushed. Returns true when the user is to confirm it,
    /// that is when it is not applied at once and brings a profile that is not there yet.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier identifier, bool applyDirectly)
    {
        _secureStorage.StoreProfileConfiguration(identifier.ToString(), profileSettings.ToJson());
        if (applyDirectly)
        {
            _ = ApplyProfileConfigurationsFromDiskAsync();
            return false;
        }
        return profileSettings.Profiles.Any(link => FindProfile(Profile.FromLink(link).ExtractedId) == null);
    }

    /// <summary>Adds the profiles of every stored configuration; an admin-controlled collective is noted as such.</summary>
    public async Task ApplyProfileConfigurationsFromDiskAsync()
    {
        foreach (var (collective, data) in _secureStorage.GetAndDeleteProfileConfigurations())
        {
            var profileSettings = data.ToObject<ProfileSettingsContract>();
            foreach (var link in profileSettings.Profiles)
            {
                try
                {
                    await AddProfileAsync(link, select: false).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Warn($"Profile {LogPackageHandler.TruncateProfileLink(link)} of {collective} not added: {e.Message}");
                }
            }
            if (profileSettings.ControlledByAdmin && !_settingsManager.ProfilesControlledByAdminCollectives.Contains(collective))
            {
                _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.Append(collective).ToList();
            }
        }
        OnSetupUpdated?.Invoke();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        if (_sessionCollection.TryGetSessionLogics(_sessionCollection.CurrentSessionLogic?.Profile, out var group))
        {
            group.ForEach(session => session.UnavailableAt = DateTimeOffset.MinValue);
        }
    }

    /// <summary>The selected profile is chosen again, which for a group picks its best reachable member.</summary>
    public void RefreshSelectedProfile()
    {
        _sessionCollection.QueueSessionSelection(_sessionCollection.SelectedProfile ?? _sessionCollection.CurrentSessionLogic?.Profile);
    }

    /// <summary>A fallback session tries its group again once a member of more weight has been unavailable for a minute.</summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        var current = _sessionCollection.CurrentSessionLogic;
        return _sessionCollection.TryGetSessionLogics(current?.Profile, out var group) && group.Any(session =>
            session.Profile.Grouping.Weight > current.Profile.Grouping.Weight && DateTimeOffset.UtcNow - session.UnavailableAt > TimeSpan.FromMinutes(1));
    }
}
