using System.Security;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// The operations that a user may perform, from the user's server roles.
	/// </summary>
	public class AuthorizationToken
	{
		public AuthorizationToken([NotNull] IEnumerable<Operation> operations)
		{
			_operations = operations.ToHashSet();
		}

		/// <summary>
		/// For a user context that changes the user and keeps the request's rights.
		/// </summary>
		[NotNull]
		public static AuthorizationToken NotSet { get; } = new([]);

		public bool IsAuthorized(Operation operation)
		{
			return _operations.Contains(operation);
		}

		public void AssertAuthorized(Operation operation)
		{
			if (!IsAuthorized(operation))
			{
				throw new SecurityException("Operation " + operation + " is not authorized.");
			}
		}

		readonly HashSet<Operation> _operations;
	}

	public record AuthorizationUser(int UserId)
	{
		[NotNull]
		public static AuthorizationUser Create([NotNull] Shared.Users.ServerUser user)
		{
			return new AuthorizationUser(user.UserId);
		}
	}
}
