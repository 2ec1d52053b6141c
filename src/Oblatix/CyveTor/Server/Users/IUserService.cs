using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public interface IUserService
{
	[ItemNotNull]
	Task<ServerUser[]> GetOrCreateUsersAsync([NotNull] IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);

	/// <summary>
	/// Removes the user's record and everything that refers to the user.
	/// </summary>
	Task RemoveAllUserReferences([NotNull] ServerUser user, CancellationToken cancellationToken);
}

/// <summary>
/// The user found or created; Existed is false for a new one.
/// </summary>
public record GetOrCreateUserResult([NotNull] ServerUser User, bool Existed);

public class UserNotFoundException() : NotFoundException("User not found.");
