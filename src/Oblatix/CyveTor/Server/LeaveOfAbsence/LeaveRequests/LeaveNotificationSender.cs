/*
 * Turns leave events into stored notifications. Each public method picks a type name, the notes
 * and the candidate recipients, and SendAsync saves one Notification per remaining user through
 * NotificationService. Created and updated leave goes to the owner and the approver but not to the
 * current user, a deletion request goes to the approver, and each decision goes to the owner. The
 * notifications are saved one after another, each awaited before the next.
 */
using Oblatix.CyveTor.Server.Notifications;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
	/// <summary>
	/// Tells the people concerned about a leave: a change goes to its owner and approver except the one
	/// who made it, a request to the approver, a decision to the owner.
	/// </summary>
	public class LeaveNotificationSender
	{
		public LeaveNotificationSender([NotNull] NotificationService notificationService)
		{
			_notificationService = notificationService;
		}

		public Task SendLeaveCreatedNotificationsAsync([NotNull] Leave leave, int currentUserId, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveCreated", leave, null, [leave.UserId, leave.ApproverId], currentUserId, cancellationToken);
		}

		public Task SendLeaveUpdatedNotificationsAsync([NotNull] Leave leaveBefore, [NotNull] Leave leaveAfter, int currentUserId, CancellationToken cancellationToken)
		{
			// The notes carry the leave's dates from before the change in round-trip ("O") format,
			// so the message shows what was replaced.
			return SendAsync("LeaveUpdated", leaveAfter, $"{leaveBefore.From:O} - {leaveBefore.To:O}", [leaveAfter.UserId, leaveAfter.ApproverId], currentUserId, cancellationToken);
		}

		public Task SendLeaveDeleteRequestedNotificationsAsync([NotNull] Leave leave, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveDeleteRequested", leave, null, [leave.ApproverId], null, cancellationToken);
		}

		public Task SendLeaveApprovedNotificationsAsync([NotNull] Leave leave, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveApproved", leave, null, [leave.UserId], null, cancellationToken);
		}

		public Task SendLeaveDeclinedNotificationsAsync([NotNull] Leave leave, [CanBeNull] string approverNotes, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveDeclined", leave, approverNotes, [leave.UserId], null, cancellationToken);
		}

		public Task SendLeaveDeleteDeniedNotificationsAsync([NotNull] Leave leave, [CanBeNull] string approverNotes, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveDeleteDenied", leave, approverNotes, [leave.UserId], null, cancellationToken);
		}

		public Task SendLeaveDeleteApprovedNotificationsAsync([NotNull] Leave leave, CancellationToken cancellationToken)
		{
			return SendAsync("LeaveDeleteApproved", leave, null, [leave.UserId], null, cancellationToken);
		}

		async Task SendAsync(string type, Leave leave, string notes, int?[] recipients, int? currentUserId, CancellationToken cancellationToken)
		{
			// OfType<int> drops a null approver, and Distinct makes sure one message is sent when
			// the owner is also the approver. The filter then skips the current user; with a null
			// currentUserId nobody is skipped, because no int equals null.
			foreach (var userId in recipients.OfType<int>().Distinct().Where(id => id != currentUserId))
			{
				await _notificationService.SendAsync(new Notification(0, userId, type, leave, notes, DateTime.UtcNow), cancellationToken).ConfigureAwait(false);
			}
		}

		readonly NotificationService _notificationService;
	}
}
