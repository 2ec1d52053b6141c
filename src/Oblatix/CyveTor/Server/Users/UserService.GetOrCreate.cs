/*
 * Looks up, creates and authorizes server users identified by a source's user type and key.
 * GetAsync reads at most one matching record. GetOrCreateUserAsync serializes callers per type and
 * key with a keyed lock, then either refreshes the stored username or creates a record under a
 * second, shared seat lock, where new users are archived if capacity is lacking.
 * GetAllowedOperationBatch builds each user's allowed operations, keyed by user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetAsync"))
        {
            IEnumerable<ServerUser> users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault yields null when nothing matches and throws if several records share
            // the type and key.
            return users.SingleOrDefault();
        }
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Holding the per-user lock across lookup and creation keeps two concurrent calls for the
        // same type and key from both finding nothing and both creating.
        using (Profiler.Task("UserService.GetOrCreateUserAsync"))
        using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
        {
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
            var dbServerUser = users.SingleOrDefault();

            if (dbServerUser == null)
            {
                // An exact type check, so only a plain CyveTorUser source is refused creation
                // here; a subclass of it would still be created.
                if (userSource.GetType() == typeof(CyveTorUser))
                {
                    throw new UserNotFoundException();
                }

                // The seat lock is shared by every creation, so creations for different users also
                // run one at a time, keeping each capacity check together with its save.
                using (Profiler.Task("CreateUser"))
                using (await _getOrCreateUserLock.LockAsync(SeatLockKey, cancellationToken).ConfigureAwait(false))
                {
                    // Fetching details may take up to ten seconds while the per-user lock and the seat lock are held.
                    var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

                    dbServerUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "");

                    var licenseLimitStatus = await HasUserCapacityAsync(cancellationToken).ConfigureAwait(false);

                    // A user over capacity is still saved, only archived.
                    if (licenseLimitStatus == false)
                    {
                        dbServerUser = dbServerUser.Archive();
                    }

                    var saveUserResult = await _userDatabase.SaveAsync(dbServerUser, cancellationToken).ConfigureAwait(false);

                    // The creation path passes false; the lookup path below passes true.
                    return new GetOrCreateUserResult(saveUserResult, false);
                }
            }

            // A null username compares as empty, as it is stored on creation, so it does not cause
            // a save on every call; name and key are kept unchanged.
            if (dbServerUser.Username != (userSource.Username ?? ""))
            {
                dbServerUser = await _userDatabase.SaveAsync(dbServerUser.Update(userSource.Username ?? "", dbServerUser.Name, dbServerUser.UserKey), cancellationToken).ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(dbServerUser, true);
        }
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationBatch(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        {
            string authType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // Capacity is checked once and shared by every user's builder.
            var verifyUserCount = await HasUserCapacityAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authType, currentUserId, verifyUserCount));

            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.Build(a));
        }
    }
}
