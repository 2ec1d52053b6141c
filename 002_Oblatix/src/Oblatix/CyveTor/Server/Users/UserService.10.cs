using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// The members that the other parts use.
/// </summary>
public partial class UserService
{
	/// <summary>
	/// Connections of the configured SQL storage provider.
	/// </summary>
	private readonly Func<DbConnection> dbFactory = serviceProvider.GetRequiredService<StorageConfigurationStartupService>().CreateConnection;

	/// <summary>
	/// The Windows users whose names the directory update wrote, by id.
	/// </summary>
	private Dictionary<int, string> WindowsUsers { get; } = [];

	/// <summary>
	/// Held while a new user takes a licence seat, so that no two take the last one.
	/// </summary>
	private const string SeatLockKey = "licence seats";

	private bool AllowedForUser(ServerUser user, int currentUserId, ServerUserOperation operation)
	{
		return CanUserPerformOperationAsync(currentUserId, user, operation, CancellationToken.None).GetAwaiter().GetResult();
	}

	/// <summary>
	/// Warns of each user whose e-mail address another user has too.
	/// </summary>
	private async Task HandleDuplicateEmails(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
		foreach (var user in users.Where(u => !string.IsNullOrEmpty(u.Email)))
		{
			var others = allUsers.Where(u => u.UserId != user.UserId && string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)).Select(u => u.UserId).ToArray();
			if (others.Length > 0)
			{
				_logger.LogWarning("User {UserId} has the e-mail address {Email} of users {UserIds}.", user.UserId, user.Email, others);
			}
		}
	}
}
