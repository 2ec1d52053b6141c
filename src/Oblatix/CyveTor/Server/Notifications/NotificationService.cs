using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Notifications
{
	/// <summary>
	/// A message to one user about a leave, with the leave as it was when the message was sent.
	/// </summary>
	public record Notification(int Id, int UserId, string Type, Leave Leave, string Notes, DateTime Created);

	/// <summary>
	/// Keeps the users' notifications until they are deleted.
	/// </summary>
	public class NotificationService
	{
		public NotificationService([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<Notification>(appSettings, "notifications");
		}

		[ItemNotNull]
		public Task<Notification> SendAsync([NotNull] Notification notification, CancellationToken cancellationToken)
		{
			return _database.SaveAsync(notification, n => n.Id, (n, id) => n with { Id = id }, cancellationToken);
		}

		[ItemNotNull]
		public async Task<Notification[]> GetForUserAsync(int userId, CancellationToken cancellationToken)
		{
			return (await _database.ReadAsync(cancellationToken).ConfigureAwait(false)).Where(n => n.UserId == userId).ToArray();
		}

		public Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(n => n.UserId == userId, cancellationToken);
		}

		readonly JsonDatabase<Notification> _database;
	}
}
