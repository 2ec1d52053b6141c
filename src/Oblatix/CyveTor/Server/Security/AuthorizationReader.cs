/*
 * Builds a user's authorization token from the server roles that list the user id, and answers
 * single-operation checks with it. GetTargetUsersForOperationAsync builds a fresh token for the
 * acting user on each call.
 */
using System.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// Authorization checks that name another user. Server roles grant their operations over all
	/// users.
	/// </summary>
	public class AuthorizationReader
	{
		public AuthorizationReader([NotNull] ServerRoleDatabase serverRoleDatabase)
		{
			_serverRoleDatabase = serverRoleDatabase;
		}

		[ItemNotNull]
		public async Task<AuthorizationToken> CreateAuthorizationTokenAsync([NotNull] AuthorizationUser user, CancellationToken cancellationToken)
		{
			var roles = await _serverRoleDatabase.GetRolesOfUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
			// An administrators' role adds every Operation value. For example, membership in an
			// administrators' role and a ViewTimelines role yields all six operations, and the
			// token's set collapses the duplicate. No roles gives an empty token that authorizes
			// nothing.
			return new AuthorizationToken(roles.SelectMany(r => r.IsAdministrators ? Enum.GetValues<Operation>() : r.Operations));
		}

		public Task<bool> IsAuthorizedAsync([NotNull] AuthorizationToken token, int targetUserId, Operation operation, CancellationToken cancellationToken = default)
		{
			// Only the token's operation set decides the result; targetUserId is not consulted.
			return Task.FromResult(token.IsAuthorized(operation));
		}

		public async Task AssertAuthorizedAsync([NotNull] AuthorizationToken token, int targetUserId, Operation operation, CancellationToken cancellationToken)
		{
			if (!await IsAuthorizedAsync(token, targetUserId, operation, cancellationToken).ConfigureAwait(false))
			{
				throw new SecurityException("Operation " + operation + " is not authorized for user " + targetUserId + ".");
			}
		}

		/// <summary>
		/// The users among the given ones on whom the user may perform the operation.
		/// </summary>
		[ItemNotNull]
		public async Task<ServerUser[]> GetTargetUsersForOperationAsync([NotNull] AuthorizationUser user, Operation operation, [NotNull] IEnumerable<ServerUser> users, CancellationToken cancellationToken)
		{
			var token = await CreateAuthorizationTokenAsync(user, cancellationToken).ConfigureAwait(false);
			// All or nothing: every given user is returned when the user may perform the
			// operation, otherwise an empty array.
			return token.IsAuthorized(operation) ? users.ToArray() : [];
		}

		readonly ServerRoleDatabase _serverRoleDatabase;
	}
}
