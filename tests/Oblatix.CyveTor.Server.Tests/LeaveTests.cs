/*
 * Runs the leave service end to end on a server with an administrator and two plain users, ann and
 * bob. Each call resolves the service in a scope made for the acting user, so rights follow the
 * caller. Approval is switched through the Leave.ApprovalRequired setting, and notifications are
 * read back as "type owner notes" strings. The tests cover creating with and without approval, the
 * approve, deny and delete-request flow, timestamp checks on update, queries, the table of allowed
 * operations, and racing creates.
 */
using System.Data;
using System.Security;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Shared.Users;
using static Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests.LeaveApprovalStatus;

namespace Oblatix.CyveTor.Server.Tests
{
	public sealed class LeaveTests : IDisposable
	{
		/// <summary>
		/// The base day for all leaves. Tests place leaves at day offsets from it, so overlaps are
		/// easy to follow.
		/// </summary>
		static readonly DateOnly D = new(2025, 3, 3);
		readonly TestServer _server = new();
		readonly ServerUser _admin, _ann, _bob;

		public LeaveTests()
		{
			_admin = _server.AddUser("admin", administrator: true);
			_ann = _server.AddUser("ann");
			_bob = _server.AddUser("bob");
		}

		public void Dispose() => _server.Dispose();

		LeaveService As(ServerUser user) => _server.ScopeFor(user).Resolve<LeaveService>();

		NotificationService Notifications => _server.Services.GetRequiredService<NotificationService>();

		/// <summary>
		/// The id in each string is the leave's owner, not the recipient. For example, ann's leave
		/// shows as "LeaveCreated 2 " in the administrator's list, because the users get ids 1, 2
		/// and 3 in the order they were added.
		/// </summary>
		string[] NotificationsOf(ServerUser user) => Notifications.GetForUserAsync(user.UserId, default).Result.Select(n => n.Type + " " + n.Leave.UserId + " " + n.Notes).ToArray();

		void RequireApproval(bool required) => _server.SetSetting("Leave.ApprovalRequired", required);

		[Fact]
		public async Task CreateWithoutApprovalSavesOneLeaveADayAndRefusesTheRest()
		{
			var ann = As(_ann);
			var leave = await ann.CreateAsync(_ann.UserId, D, D.AddDays(2), 1, null);
			Assert.Equal((ApprovalNotRequired, null), (leave.ApprovalStatus, leave.ApproverId));
			Assert.Equal(leave, await ann.GetAsync(leave.Id));
			// A leave that overlaps the last day of the first one gives null rather than an
			// exception, while D+3 to D+4, just after it, is accepted.
			Assert.Null(await ann.CreateAsync(_ann.UserId, D.AddDays(2), D.AddDays(4), 1, null));
			Assert.NotNull(await ann.CreateAsync(_ann.UserId, D.AddDays(3), D.AddDays(4), 1, null));
			Assert.NotNull(await As(_admin).CreateAsync(_bob.UserId, D, D, 1, null));
			// A plain user may not create a leave for someone else, may not give an end before the
			// start, and may not name an approver while approval is off.
			await Assert.ThrowsAsync<InvalidOperationException>(() => ann.CreateAsync(_bob.UserId, D.AddDays(9), D.AddDays(9), 1, null));
			await Assert.ThrowsAsync<ArgumentException>(() => ann.CreateAsync(_ann.UserId, D.AddDays(9), D.AddDays(8), 1, null));
			await Assert.ThrowsAsync<InvalidOperationException>(() => ann.CreateAsync(_ann.UserId, D.AddDays(9), D.AddDays(9), 1, _admin.UserId));
			Assert.Equal(3, (await ann.GetAllAsync()).Length);
			Assert.Empty(NotificationsOf(_ann));
			// Only an entry made by someone else notifies the owner. Ann's own leaves notify
			// nobody, while the administrator's leave for bob notifies bob.
			Assert.Equal(["LeaveCreated 3 "], NotificationsOf(_bob));
		}

		[Fact]
		public async Task CreateWithApprovalWaitsForTheApproverOrIsApprovedAtOnce()
		{
			RequireApproval(true);
			var ann = As(_ann);
			var request = await ann.CreateAsync(_ann.UserId, D, D, 1, _admin.UserId);
			Assert.Equal((ApprovalRequested, _admin.UserId), (request.ApprovalStatus, request.ApproverId));
			Assert.Equal(["LeaveCreated 2 "], NotificationsOf(_admin));
			// With approval required, a plain user's request must name an approver who is allowed
			// to approve. Naming bob, or nobody, throws SecurityException.
			await Assert.ThrowsAsync<SecurityException>(() => ann.CreateAsync(_ann.UserId, D.AddDays(5), D.AddDays(5), 1, _bob.UserId));
			await Assert.ThrowsAsync<SecurityException>(() => ann.CreateAsync(_ann.UserId, D.AddDays(5), D.AddDays(5), 1, null));
			// Leaves the administrator enters, for self or for others, are approved at once with
			// the administrator as approver.
			var own = await As(_admin).CreateAsync(_admin.UserId, D, D, 1, null);
			var forBob = await As(_admin).CreateAsync(_bob.UserId, D, D, 1, null);
			Assert.Equal((Approved, _admin.UserId), (own.ApprovalStatus, own.ApproverId));
			Assert.Equal((Approved, _admin.UserId), (forBob.ApprovalStatus, forBob.ApproverId));
			Assert.Equal(3, (await ann.GetAllAsync()).Length);
		}

		[Fact]
		public async Task ApproverDecidesOnRequestsAndNotificationsReachThePeopleConcerned()
		{
			RequireApproval(true);
			var (ann, admin) = (As(_ann), As(_admin));
			var leave = await ann.CreateAsync(_ann.UserId, D, D, 1, _admin.UserId);
			// Only the approver may approve; the owner trying it gets InvalidOperationException.
			await Assert.ThrowsAsync<InvalidOperationException>(() => ann.ApproveAsync(leave.Id, leave.Timestamp));
			await admin.ApproveAsync(leave.Id, leave.Timestamp);
			leave = await ann.GetAsync(leave.Id);
			Assert.Equal(Approved, leave.ApprovalStatus);
			// Deleting an approved leave goes through DeleteRequested. The owner can cancel it,
			// and the approver can deny it, both returning the leave to Approved. Approving the
			// delete removes the leave.
			leave = await ann.RequestDelete(leave.Id, _admin.UserId, leave.Timestamp);
			Assert.Equal(DeleteRequested, leave.ApprovalStatus);
			leave = await ann.CancelDeleteRequest(leave.Id, leave.Timestamp);
			Assert.Equal(Approved, leave.ApprovalStatus);
			leave = await ann.RequestDelete(leave.Id, _admin.UserId, leave.Timestamp);
			await admin.DenyDeleteAsync(leave.Id, "needed", leave.Timestamp);
			leave = await ann.GetAsync(leave.Id);
			Assert.Equal(Approved, leave.ApprovalStatus);
			leave = await ann.RequestDelete(leave.Id, _admin.UserId, leave.Timestamp);
			await admin.ApproveDeleteAsync(leave.Id, leave.Timestamp);
			var denied = await ann.CreateAsync(_ann.UserId, D, D, 1, _admin.UserId);
			// Denying a new request removes it too, which is why no leaves remain.
			await admin.DenyAsync(denied.Id, "busy", denied.Timestamp);
			Assert.Empty(await ann.GetAllAsync());

			Assert.Equal(["LeaveApproved 2 ", "LeaveDeleteDenied 2 needed", "LeaveDeleteApproved 2 ", "LeaveDeclined 2 busy"], NotificationsOf(_ann));
			// Each RequestDelete notifies the approver, three times here, and cancelling sends
			// nothing. The approver's decisions reach ann with the notes they were given.
			Assert.Equal(["LeaveCreated 2 ", "LeaveDeleteRequested 2 ", "LeaveDeleteRequested 2 ", "LeaveDeleteRequested 2 ", "LeaveCreated 2 "], NotificationsOf(_admin));
			await Notifications.DeleteAllForUser(_ann.UserId, default);
			Assert.Empty(NotificationsOf(_ann));
			Assert.Equal(5, NotificationsOf(_admin).Length);
		}

		[Fact]
		public async Task UpdateChecksTheTimestampAndDeletesNeedTheirRights()
		{
			var ann = As(_ann);
			var leave = await ann.CreateAsync(_ann.UserId, D, D, 1, null);
			var other = await ann.CreateAsync(_ann.UserId, D.AddDays(5), D.AddDays(5), 1, null);
			// The administrator may update ann's leave. Ann's notification carries the old range
			// in its notes, and the leave gets a new timestamp.
			var updated = await As(_admin).UpdateAsync(leave.Id, D.AddDays(1), D.AddDays(2), 2, leave.Timestamp);
			Assert.Equal((D.AddDays(1), D.AddDays(2), 2), (updated.From, updated.To, updated.LeaveTypeId));
			Assert.NotEqual(leave.Timestamp, updated.Timestamp);
			Assert.Equal(["LeaveUpdated 2 2025-03-03 - 2025-03-03"], NotificationsOf(_ann));
			// The stale timestamp throws DBConcurrencyException. With the current one, an update
			// that would overlap the other leave returns null.
			await Assert.ThrowsAsync<DBConcurrencyException>(() => ann.UpdateAsync(leave.Id, D, D, 1, leave.Timestamp));
			Assert.Null(await ann.UpdateAsync(leave.Id, D, D.AddDays(5), 1, updated.Timestamp));
			Assert.NotNull(await ann.UpdateAsync(leave.Id, D.AddDays(1), D.AddDays(1), 1, updated.Timestamp));

			await ann.DeleteAsync(other.Id);
			// DeleteAsync of her own leave works for ann, but ForceDeleteAsync and
			// DeleteAllForUserAsync need rights she lacks.
			await Assert.ThrowsAsync<SecurityException>(() => ann.ForceDeleteAsync(leave.Id));
			await As(_admin).ForceDeleteAsync(leave.Id);
			Assert.Empty(await ann.GetAllAsync());

			await ann.CreateAsync(_ann.UserId, D, D, 1, null);
			await ann.CreateAsync(_ann.UserId, D.AddDays(1), D.AddDays(1), 1, null);
			await As(_bob).CreateAsync(_bob.UserId, D, D, 1, null);
			await Assert.ThrowsAsync<SecurityException>(() => ann.DeleteAllForUserAsync(_ann.UserId));
			await As(_admin).DeleteAllForUserAsync(_ann.UserId);
			Assert.Equal([_bob.UserId], (await ann.GetAllAsync()).Select(l => l.UserId));
		}

		[Fact]
		public async Task QueriesFilterByUserOverlapApprovalAndAnnualType()
		{
			RequireApproval(true);
			var annual = await _server.Services.GetRequiredService<LeaveTypeDatabase>().GetAnnualLeaveType(default);
			var admin = As(_admin);
			// Data for the queries: an approved annual leave for ann from D to D+2, a leave of
			// another type on D+3, and bob's request on D awaiting approval.
			var approved = await admin.CreateAsync(_ann.UserId, D, D.AddDays(2), annual.Id, null);
			var other = await admin.CreateAsync(_ann.UserId, D.AddDays(3), D.AddDays(3), annual.Id + 1, null);
			var requested = await As(_bob).CreateAsync(_bob.UserId, D, D, annual.Id, _admin.UserId);
			async Task<int[]> Ids(LeaveQuery query) => (await admin.GetAsync(query)).Select(l => l.Id).ToArray();

			// The last LeaveQuery flag keeps only approved leaves while approval is required.
			// Ranges are inclusive, so D+2 to D+3 matches both of ann's leaves, and bob's request
			// shows only when the flag is off.
			Assert.Equal([approved.Id, other.Id], await Ids(new LeaveQuery(null, D.AddDays(2), D.AddDays(3), true)));
			Assert.Equal([approved.Id, requested.Id], await Ids(new LeaveQuery(null, D.AddDays(-1), D, false)));
			Assert.Equal([approved.Id], await Ids(new LeaveQuery(null, D, D, true)));
			Assert.Equal([requested.Id], await Ids(new LeaveQuery([_bob.UserId], D, D.AddDays(9), false)));
			Assert.Empty(await Ids(new LeaveQuery(null, D.AddDays(4), D.AddDays(9), false)));
			// GetAnnualLeavesAsync keeps only the annual type, so the leave on D+3 is left out.
			Assert.Equal([approved.Id], (await admin.GetAnnualLeavesAsync(new LeaveQuery(null, D, D.AddDays(9), true))).Select(l => l.Id));
			RequireApproval(false);
			// With approval off, the same approved-only query also returns bob's pending request.
			Assert.Equal([approved.Id, requested.Id], await Ids(new LeaveQuery(null, D, D, true)));
			Assert.Equal(annual, await _server.Services.GetRequiredService<LeaveTypeDatabase>().GetAnnualLeaveType(default));
		}

		[Fact]
		public async Task AllowedOperationsComeForOneLeaveAndForAList()
		{
			RequireApproval(true);
			var request = await As(_ann).CreateAsync(_ann.UserId, D, D, 1, _admin.UserId);
			var bobs = await As(_admin).CreateAsync(_bob.UserId, D, D, 1, null);
			// The owner of a pending request may update or delete it, and an unrelated user gets
			// nothing. The approver also gets Approve and Deny, while for bob's approved leave the
			// administrator gets only Update and Delete.
			Assert.Equal([LeaveOperation.Update, LeaveOperation.Delete], (await As(_ann).GetAllowedOperationsAsync(request)).Order());
			Assert.Empty(await As(_bob).GetAllowedOperationsAsync(request));
			var byId = await As(_admin).GetAllowedOperationsByLeaveIdAsync([request, bobs]);
			Assert.Equal([LeaveOperation.Update, LeaveOperation.Delete, LeaveOperation.Approve, LeaveOperation.Deny], byId[request.Id].Order());
			Assert.Equal([LeaveOperation.Update, LeaveOperation.Delete], byId[bobs.Id].Order());
		}

		[Theory]
		[InlineData(null, true, false, false, true, "Create")]
		[InlineData(null, false, false, true, false, "")]
		[InlineData(null, false, true, false, true, "Create")]
		[InlineData(ApprovalRequested, true, false, false, true, "Update,Delete")]
		[InlineData(ApprovalRequested, true, true, false, true, "Update,Delete")]
		[InlineData(ApprovalRequested, true, true, true, true, "Update,Delete,Approve,Deny")]
		[InlineData(ApprovalRequested, false, true, false, true, "Update,Delete,Approve,Deny")]
		[InlineData(Approved, true, false, false, true, "RequestDelete")]
		[InlineData(Approved, true, false, true, false, "Update,Delete")]
		[InlineData(Approved, false, true, false, true, "Update,Delete")]
		[InlineData(DeleteRequested, true, false, false, true, "CancelDelete")]
		[InlineData(DeleteRequested, false, true, false, true, "ApproveDelete,DenyDelete")]
		[InlineData(DeleteRequested, true, true, true, true, "CancelDelete,ApproveDelete,DenyDelete")]
		public void AllowedOperationsFollowStatusRightsAndApproval(LeaveApprovalStatus? status, bool own, bool editLeave, bool canSkip, bool approvalRequired, string expected)
		{
			// The owner id is fixed at 1 and the caller is 1 or 2, so own decides whether the
			// caller owns the leave. A null status means no leave exists yet. For example,
			// Approved with own, no edit right and approval required gives only RequestDelete.
			Assert.Equal(expected, string.Join(",", AllowedLeaveOperations.Get(1, own ? 1 : 2, status, editLeave, canSkip, approvalRequired).Order()));
		}

		[Fact]
		public async Task ConcurrentCreatesForOneUserSaveOneLeave()
		{
			// Eight services, each in its own scope, create leaves for ann at the same time, all
			// starting on D so that every pair overlaps. Exactly one create may succeed and the
			// rest must return null, so the overlap check has to hold under concurrency.
			var services = Enumerable.Range(0, 8).Select(_ => As(_ann)).ToArray();
			var results = await Task.WhenAll(services.Select((s, i) => Task.Run(() => s.CreateAsync(_ann.UserId, D, D.AddDays(i), 1, null))));
			Assert.Single(results, r => r != null);
			Assert.Single(await As(_ann).GetAllAsync());
		}
	}
}
