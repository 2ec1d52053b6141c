/*
 * Handles account operations on users: checking whether an operation is allowed, changing a user's
 * email, creating a user and deactivating one. The mutating methods load or build a ServerUser,
 * get a new instance back from its update method, and persist that instance through
 * _userDatabase.SaveAsync. Both the permission check and user creation ask HasUserCapacityAsync
 * whether the license has room.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Builds the set of allowed operations for the target user from the configured authentication
    /// type, the acting user's id and the current license capacity, then tests membership; capacity
    /// is queried again on every call.
    /// </summary>
    public async Task<bool> CanUserPerformOperationAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var hasValidLicense = await HasUserCapacityAsync(cancellationToken).ConfigureAwait(false);
        var permissionsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, hasValidLicense));
        return permissionsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    /// <summary>
    /// Blocks the calling thread on the async check and passes no cancellation token.
    /// </summary>
    private bool AllowedForUser(ServerUser user, int currentUserId, ServerUserOperation operation)
    {
        return CanUserPerformOperationAsync(currentUserId, user, operation, CancellationToken.None).GetAwaiter().GetResult();
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");
        
        // SingleOrDefault gives null when no user matches and throws if more than one does.
        ServerUser user = (await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }
            
        // A user that exists but is not of type "CyveTor" raises a different exception from a
        // missing user.
        if (user.UserType != "CyveTor")
        {
            throw new UserNotFoundException();
        }

        // The email is passed as both the first and third arguments, and the name is kept.
        user = user.Update(email, user.Name, email);

        // Users with a password get ResetPasswordHard with their current password and two freshly
        // generated, encrypted tokens.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(user.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }
        // The caller's token is not used, so cancellation cannot stop the save once the checks
        // have passed.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.CreateUserAsync");
        
        // Throws InvalidCastException when the source is not a CyveTorUser.
        var user = (CyveTorUser)cyveTorUser;

        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || user.ValidateEmail() == false)
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var lockSecret = TripleDesCipher.Encrypt(user.LockSecret);
        // The lock is held until the method returns, so the capacity check and the save both
        // happen under it.
        using var seatLock = await _getOrCreateUserLock.LockAsync(SeatLockKey, cancellationToken).ConfigureAwait(false);
        var isUserCountBelowLicenseLimit = await HasUserCapacityAsync(cancellationToken).ConfigureAwait(false);
        var serverUser = ServerUser.CreateNew(
            "CyveTor",
            user.UserKey,
            user.Username,
            user.DisplayName,
            null,
            null,
            null,
            lockSecret,
            1,
            null);

        // When no seats are free, the user is still saved, but archived.
        if (!isUserCountBelowLicenseLimit)
        {
            serverUser = serverUser.Archive();
        }

        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        // The lookup uses user type and key, not id; if nothing matches, null is returned and
        // nothing is saved.
        ServerUser user = (await _userDatabase
                .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
                .ConfigureAwait(false))
            .SingleOrDefault();

        if (user == null)
        {
            return null;
        }
            
        var deactivatedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
