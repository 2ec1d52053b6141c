/*
 * Removes a user and everything tied to them by running a long sequence of awaited deletions
 * across databases and settings, and deletes the user record itself last. The first group of steps
 * runs inside a user context scope built for the removed user. The later steps run outside that
 * scope. Whether multitenancy is enabled decides which assignment and tenant-wide deletions
 * happen.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Deletes the user's data in a fixed order and removes the user record last. Screenshot
    /// failures are only logged.
    /// </summary>
    async Task IUserService.RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task();
        // The scope is disposed when this block ends, so the team, work-time, screenshot, settings
        // and non-multitenant assignment steps below run without this user context.
        using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
        {
            await RemoveUserFromTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Every annual leave event is loaded and filtered in memory, then deleted one at a
            // time. The deletes pass CancellationToken.None, so cancellation does not stop the
            // loop partway.
            var annualLeaveEvents = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var userAnnualLeaves = annualLeaveEvents.Where(al => al.UserId == user.UserId).ToArray();
            foreach (var annualLeave in userAnnualLeaves)
            {
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // With multitenancy enabled, the tenant-wide calls remove leave types and tag
            // combination lists, and every assignment is deleted. Without it, only this user's
            // assignments are removed further down.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                assignmentUpdater.DeleteAll();
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // A team is saved only when the user is one of its members, and what is saved is the value
        // returned by RemoveMember.
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            var hasUser = team.Members.Any(m => m.UserId == user.UserId);
            if (hasUser)
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
        }

        await DeleteWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        // delete screenshots
        try
        {
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            // Because the catch takes any exception, a cancellation raised here is also only
            // logged, and the removal goes on.
            _logger.LogWarning(exc, "Problem while deleting screenshots for user {UserId})", user.UserId);
        }

        // The updater covers only this user's settings scope. Every root key in it is deleted and
        // email report leftovers are collected, and then a single commit writes all of these
        // changes.
        var dynamicSettings = await _globalAppSettings.GetUpdaterAsync(new[] { SettingsScopes.User(user.UserId) }, null, cancellationToken).ConfigureAwait(false);
        using (dynamicSettings)
        {
            foreach (var rootKey in dynamicSettings.GetAllRootKeys())
                dynamicSettings.Delete(rootKey);

            dynamicSettings.CollectUserEmailReportGarbage(user.UserId, _logger);
            await dynamicSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled)
        {
            using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            assignmentUpdater.DeleteRange(a => a.UserId == user.UserId);
            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // A failure here is logged and thrown, so the caller is told the record remains.
        try
        {
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            _logger.LogWarning(exc, "Problem deleting a user from database (UserId={UserId})", user.UserId);
            throw;
        }
    }
}
