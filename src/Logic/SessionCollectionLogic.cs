/*
 * Drives the per-profile session logics held in a SessionCollection. On each ProcessAsync tick,
 * queued removals, additions and selections are applied before the current session is processed. A
 * switch suspends the logged-in current session, finds or creates the session logics for the
 * target profile's group and picks one through a cancellable selection. Cancelling keeps the
 * previous session or falls back to a weighted random pick. Events report state changes, the
 * selected profile id and the end of a switch, and most public actions forward to the current
 * session logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;


namespace Shared.Client.Logic
{
    public class SessionCollectionLogic : IAsyncDisposable
    {
        private readonly SessionLogicFactory _sessionLogicFactory;
        private readonly SessionCollection _sessionCollection;
        private readonly IClientIdleLogic _idleLogic;

        /// <summary>
        /// Non-null only while a switch is running; ProcessSwitchSessionAsync creates it, then
        /// disposes and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource? _profileSelectionCts;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _idleLogic = idleLogic;
        }

        public event Action? OnSendCurrentState;

        public event FinishProfileSwitchDelegate? OnFinishProfileSwitch;

        public event Action<string>? OnProfileSelected;

        private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;

        private ISessionLogic? CurrentSessionLogic
        {
            get => _sessionCollection.CurrentSessionLogic;
            set => _sessionCollection.CurrentSessionLogic = value;
        }

        public void AbortProfileSelection()
        {
            _profileSelectionCts?.Cancel();
        }

        /// <summary>
        /// True while a selection token exists and is not cancelled, or while selections are still
        /// queued. After AbortProfileSelection it is false unless more selections are queued.
        /// </summary>
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || _sessionCollection.HasQueuedSessionSelections();

        public bool IsFallbackSession()
        {
            // A grouping weight of exactly 0 marks the fallback. A missing session, profile or
            // grouping gives null, which compares as false.
            return CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;
        }

        /// <summary>
        /// Returns the earliest UnavailableAt among the sessions grouped with the current profile,
        /// or DateTimeOffset.MinValue when the collection finds no group for it.
        /// </summary>
        public DateTimeOffset GetFirstUnavailableAtInGroup()
        {
            Profile? currentProfile = CurrentSessionLogic.Profile;
            
            if (!_sessionCollection.TryGetSessionLogics(currentProfile, out List<ISessionLogic> logicsInTheSameGroup))
            {
                return DateTimeOffset.MinValue;
            }
            
            return logicsInTheSameGroup.Min(s => s.UnavailableAt);
        }

        /// <summary>
        /// Order matters: removals run first, so a removed current session queues a replacement
        /// that the selection loop handles in the same tick. Additions run before selections, so
        /// selections see newly added sessions.
        /// </summary>
        public async Task<bool> ProcessAsync(Time currentTime)
        {
            while (_sessionCollection.TryDequeueSessionRemoval(out ISessionLogic? session))
            {
                await RemoveSessionAsync(session).ConfigureAwait(false);
            }

            while (_sessionCollection.TryDequeueSessionAddition(out Profile? profile))
            {
                await CreateSessionLogicAsync(profile);
            }

            while (_sessionCollection.TryDequeueSessionSelection(out Profile? profile))
            {
                await ProcessSwitchSessionAsync(currentTime, profile);
            }

            // Covers start-up and any tick that ends without a current session: the highest
            // prioritized profile is chosen.
            if (CurrentSessionLogic == null)
            {
                Profile? prioritizedProfile = _sessionCollection.GetFirstPrioritizedProfile();
                if (prioritizedProfile != null)
                {
                    Log.Info("No current session logic, selecting the highest prioritized profile.");
                    await ProcessSwitchSessionAsync(currentTime, prioritizedProfile);
                }
            }
            
            // False when no session could be made current this tick; idle handling and session
            // processing are then skipped.
            if (CurrentSessionLogic == null)
            {
                return false;
            }

            // Idle handling sees every session, while only the current one is processed.
            await _idleLogic.ProcessAsync(currentTime, SessionLogics);
            await CurrentSessionLogic.ProcessAsync(currentTime);

            return true;
        }

        private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
        {
            Log.Info("Switching to " + profile.ToLogString());

            // State is published as soon as the cancellation source exists, so
            // ProfileSelectionOngoing already reports true to listeners.
            _profileSelectionCts = new CancellationTokenSource();
            OnSendCurrentState?.Invoke();

            // The previous id is kept to decide later whether the login error message should be
            // cleared.
            string? lastProfileId = CurrentSessionLogic?.Profile?.ExtractedId;
            
            // A logged-in previous session is suspended and given one ProcessAsync pass before
            // another session is selected.
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() ?? false)
            {
                Log.Info("Suspending the previous " + CurrentSessionLogic.Profile.ToLogString());
                await CurrentSessionLogic.SuspendAsync(byPolicy: false);
                await CurrentSessionLogic.ProcessAsync(currentTime);
            }

            List<ISessionLogic> sessionLogics = await FindOrCreateSessionLogicsAsync(profile);

            try
            {
                // The token lets AbortProfileSelection cancel this selection from outside.
                CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(), _profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Info("Profile selection was aborted by user. Keeping the previous profile.");

                // No previous profile, select new profile in the group
                if (CurrentSessionLogic == null)
                {
                    Log.Info("No previous profile. Selecting profile in group.");
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }
            }
            finally
            {
                // Runs whether selection succeeded, was cancelled or threw, so the source is
                // released and listeners are told the switch has finished.
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;

                if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }

                // The login error is cleared only when the profile actually changed, and a
                // license-expired message is kept even then.
                if (CurrentSessionLogic?.Profile?.ExtractedId != lastProfileId && CurrentSessionLogic?.IsLicenseExpiredErrorMessage() != true)
                {
                    CurrentSessionLogic?.ClearLoginErrorMessage();
                }
                
                CurrentSessionLogic?.ResetAllSitesDownTimeStamp();
                
                OnFinishProfileSwitch?.Invoke();
                OnSendCurrentState?.Invoke();
            }

            // A suspended session that becomes current is resumed here, including the previous one
            // kept after a cancelled switch.
            if (CurrentSessionLogic?.IsSuspended ?? false)
            {
                Log.Info("Resuming " + CurrentSessionLogic.Profile.ToLogString() + ".");
                CurrentSessionLogic.Resume();
            }

            Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
        }

        /// <summary>
        /// A profile without known sessions gets a group holding a single new session logic.
        /// </summary>
        private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
        {
            if (!_sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic> foundLogics))
            {
                return new List<ISessionLogic>(capacity: 1) { await CreateSessionLogicAsync(profile) };
            }
            return foundLogics;
        }

        /// <summary>
        /// A session whose profile already has a logic is not added, which keeps duplicates out for
        /// sessions added through this path.
        /// </summary>
        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _))
            {
                return;
            }

            SessionLogics.Add(sessionLogic);
        }

        /// <summary>
        /// If a session for the profile already exists, it is returned with a warning instead of
        /// creating a second one.
        /// </summary>
        private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
        {
            if (_sessionCollection.TryGetSessionLogic(profile, out ISessionLogic? foundSessionLogic))
            {
                Log.Warn("Session for " + profile.ToLogString() + " already exists ");
                return foundSessionLogic;
            }

            Log.Info("Creating session for " + profile.ToLogString() + ".");
            var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
            AddSessionLogic(sessionLogic);
            return sessionLogic;
        }

        /// <summary>
        /// A session that is not in the list is ignored. Removing the current session clears it and
        /// queues the next prioritized profile, given the removed one, and only after that is the
        /// session disposed.
        /// </summary>
        private async Task RemoveSessionAsync(ISessionLogic session)
        {
            Log.Info("Removing session " + session.Profile.ToLogString() + ".");

            if (!SessionLogics.Remove(session))
            {
                Log.Info("Could not find the session.");
                return;
            }
            
            if (ReferenceEquals(session, CurrentSessionLogic))
            {
                CurrentSessionLogic = null;
                _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }

            await session.DisposeAsync().ConfigureAwait(false);
            OnSendCurrentState?.Invoke();
        }

        public async Task SuspendAsync()
        {
            if (CurrentSessionLogic != null)
            {
                await CurrentSessionLogic.SuspendAsync(byPolicy: false);
            }
        }

        public void Resume()
        {
            CurrentSessionLogic?.Resume();
        }

        public void Logout(bool removeCredentials, ErrorMessage errorMessage)
        {
            CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
            OnFinishProfileSwitch?.Invoke();
        }

        public void PortalBannerShown()
        {
            CurrentSessionLogic?.PortalBannerShown();
        }

        /// <summary>
        /// Needs a current session, which receives the configuration change to apply.
        /// </summary>
        public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
        {
            await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(applyProfileConfiguration);
        }

        public async Task RemoveProfileConfigurationUserActionAsync()
        {
            // Cancels only the pending ProfileConfigurationUpdateAction actions of the current
            // session.
            await CurrentSessionLogic.AbortPendingUserActionsAsync(typeof(Components.Ui.ProviderActions.ProfileConfigurationUpdateAction)).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposal clears every session through the collection, not only the current one.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _sessionCollection.ClearSessionsAsync().ConfigureAwait(false);
        }
    }
}
