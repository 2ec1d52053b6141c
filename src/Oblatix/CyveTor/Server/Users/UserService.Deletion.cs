/*
 * Soft-deletes users, records password reset requests, and clears a user's custom work times and
 * owned timelines. Each operation reads current state from the user database, settings updater or
 * timeline service, changes it, then saves or commits. Deletion saves the deleted user first and
 * then removes references using that saved copy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete", null))
            {
                var matchingUser = (await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault();

                // A missing or already deleted user is a no-op, so repeated calls clear references
                // only once.
                if (matchingUser != null && !matchingUser.Deleted)
                {
                    matchingUser = await _userDatabase.SaveAsync(matchingUser.Delete(), cancellationToken).ConfigureAwait(false);
                    // Passes the user returned by SaveAsync, so reference cleanup sees the stored
                    // deleted state.
                    await ((IUserService)this).RemoveAllUserReferences(matchingUser, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<ServerUser> ForgetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync", null))
            {
                // Either value missing throws before any database access.
                if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) == true || cyveTorUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var serverUser = (await _userDatabase
                    .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault();

                // Returns null when no user matches the type and key, or when the user already
                // holds a lock secret, so an existing lock is not overwritten.
                if (serverUser == null || string.IsNullOrEmpty(serverUser.LockSecret) == false)
                {
                    return null;
                }

                // The reset secret is stored encrypted, not as the plain request value.
                var lockedServerUser = serverUser.ForgetPassword(TripleDesCipher.Encrypt(cyveTorUser.PasswordResetSecret), cyveTorUser.PasswordResetDate.Value);
                return await _userDatabase.SaveAsync(lockedServerUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();

            // The default updater is used only when OpenID Connect and multitenancy are both on;
            // otherwise the global scope is edited.
            var settingsUpdater = GlobalAppSettingsExtensions.AuthenticationType(globalAppSettingsSnapshot) == "OpenIdConnect"
                && MultitenancySettingsExtensions.MultitenancyEnabled(globalAppSettingsSnapshot)
                ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            using (settingsUpdater)
            {
                var workTimeSettings = settingsUpdater.GetWorkTimeCustomWorkTime();

                // ToArray materializes the matches so RemoveRange does not run over a lazy query
                // of the list it changes.
                var userWorktimeSettings = workTimeSettings.Where(workTime => workTime.UserId == userId).ToArray();

                // Nothing is committed when the user has no custom work times.
                if (userWorktimeSettings.Any() == true)
                {
                    workTimeSettings.RemoveRange(userWorktimeSettings);
                    settingsUpdater.SetWorkTimeCustomWorkTime(workTimeSettings);
                    await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task RemoveUserFromTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService
                .GetTimelinesAsync(cancellationToken)
                .ConfigureAwait(false);

            // Ownership is read from the owner id encoded in each timeline key.
            var userTimelines = timelines
                .Where(item => TimelineStructure.GetOwnerId(item.TimelineKey) == userId);

            foreach (var timeline in userTimelines)
            {
                // Timelines are deleted one at a time; an exception stops the loop and leaves
                // later ones in place.
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", default, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
