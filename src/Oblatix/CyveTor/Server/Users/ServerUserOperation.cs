using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// What the current user may do to a user, as the UserService jobs do it.
/// </summary>
public enum ServerUserOperation
{
	ChangeEmail,
	Lock,
	Unlock,
	ResetPassword,
	SetPrimaryTeam,
	Deactivate,
	Delete
}

/// <summary>
/// The operations on a user for the current user: none on a deleted user; the built-in account's
/// ones only under built-in authentication; not locking, deactivating or deleting oneself; and
/// unlocking only while the licence has a free seat.
/// </summary>
public class UserAllowedOperationsBuilder([NotNull] string authenticationType, int currentUserId, bool hasValidLicense)
{
	[NotNull]
	public IReadOnlySet<ServerUserOperation> Build([NotNull] ServerUser user)
	{
		var operations = new HashSet<ServerUserOperation>();
		if (user.Deleted)
		{
			return operations;
		}
		var self = user.UserId == currentUserId;
		operations.Add(ServerUserOperation.SetPrimaryTeam);
		if (!self)
		{
			operations.Add(ServerUserOperation.Deactivate);
			operations.Add(ServerUserOperation.Delete);
		}
		if (authenticationType == "CyveTor" && user.UserType == "CyveTor")
		{
			operations.Add(ServerUserOperation.ChangeEmail);
			operations.Add(ServerUserOperation.ResetPassword);
			if (user.LockSecret == null && !self)
			{
				operations.Add(ServerUserOperation.Lock);
			}
			else if (user.LockSecret != null && hasValidLicense)
			{
				operations.Add(ServerUserOperation.Unlock);
			}
		}
		return operations;
	}
}

/// <summary>
/// The same for each user of a list.
/// </summary>
public class UsersAllowedOperationsBuilder([NotNull] UserAllowedOperationsBuilder userBuilder)
{
	[NotNull]
	public IReadOnlySet<ServerUserOperation> Build([NotNull] ServerUser user)
	{
		return userBuilder.Build(user);
	}

	[NotNull]
	public IReadOnlySet<ServerUserOperation> GetAllowedOperations([NotNull] ServerUser user)
	{
		return Build(user);
	}
}
