/*
 * Works on stored users in three independent ways: removing references held by users flagged as
 * deleted, checking the license for room for another user, and locking one user with a secret that
 * is encrypted and saved back.
 */
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllDeletionMarksAsync(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.RemoveAllDeletedUserReferences")) {
            // Deleted users must be included, as only those are processed, one awaited call at a
            // time.
            IEnumerable<ServerUser> users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
            foreach (ServerUser user in users.Where(candidate => candidate.Deleted)) {
                await ((IUserService)this).RemoveAllUserReferences(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<bool> HasUserCapacityAsync(CancellationToken cancellationToken)
    {
        LicenseInfo? license = _licenseReader.GetLicense();
        ServerUser[] cyveTorUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        // With no license the limit is 1, so capacity exists only while no non-archived user is
        // stored; 4 users against a limit of 5 gives true.
        return cyveTorUsers.Length < (license?.Options.Sequence ?? 1);
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.LockUserAsync")) {
            // The cast throws unless the source is a CyveTorUser.
            CyveTorUser cyveTorUser = (CyveTorUser) user;
            if (string.IsNullOrEmpty(cyveTorUser.LockSecret)) {
                throw new System.ArgumentException("LockUser arguments are missing.");
            }

            ServerUser? serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(
                cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (serverUser == null) {
                return null;
            }

            ServerUser lockedUser = serverUser.Lock(TripleDesCipher.Encrypt(cyveTorUser.LockSecret));
            // Returns whatever SaveAsync yields for the locked user.
            return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
