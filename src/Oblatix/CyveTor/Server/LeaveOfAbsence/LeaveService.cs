/*
 * Manages employee leave records on the server: it reads and filters leaves, creates and edits
 * them, and moves them through an approval workflow of request, approve, deny and delete steps,
 * sending notifications for creation, edits and approval decisions. Workflow changes to an
 * existing leave go through LockLeaveForUpdateAsync. It checks the caller's allowed operations,
 * takes a per-user async lock shared by all instances, and re-reads the leave so an optimistic
 * timestamp can be compared. Allowed operations come from AllowedLeaveOperations, which is given
 * the current user, the leave's status, EditLeave permission from AuthorizationReader and the
 * global approval-required setting. Overlap checks and saves for one user run under the same lock
 * key, so two requests cannot both book the same days.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence
{
    public class LeaveService
    {
        /// <summary>
        /// Static, so the lock is shared by every LeaveService instance. Keys are user ids as
        /// strings, so all locked writes to one user's leaves are serialized while different users
        /// proceed in parallel.
        /// </summary>
        private static readonly AsyncLockWithKey _updateLockWithKey = new(throwWhenDisposed: true);
        private readonly LeaveDatabase _leaveDatabase;
        private readonly LeaveTypeDatabase _leaveTypeDatabase;
        private readonly IUserAccessor _userAccessor;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly LeaveNotificationSender _leaveNotificationSender;
        private readonly IUserDatabase _userDatabase;
        private readonly AuthorizationReader _authorizationReader;

        public LeaveService(
            LeaveDatabase leaveDatabase,
            LeaveTypeDatabase leaveTypeDatabase,
            IUserAccessor userAccessor,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            LeaveNotificationSender leaveNotificationSender,
            IUserDatabase userDatabase,
            AuthorizationReader authorizationReader)
        {
            _leaveDatabase = leaveDatabase;
            _leaveTypeDatabase = leaveTypeDatabase;
            _userAccessor = userAccessor;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _leaveNotificationSender = leaveNotificationSender;
            _userDatabase = userDatabase;
            _authorizationReader = authorizationReader;
        }

        /// <summary>
        /// Returns whatever the database gives for the id; LockLeaveForUpdateAsync treats a null
        /// result as not found.
        /// </summary>
        public async Task<Leave> GetAsync(int leaveId,
            CancellationToken cancellationToken = default)
        {
            return await _leaveDatabase.GetAsync(leaveId, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Leave[]> GetAllAsync(
            CancellationToken cancellationToken = default)
        {
            return await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads every leave and filters in memory. A null UserIds means all users. The date test
        /// is an inclusive range overlap: for a query 5–7, a leave 3–5 matches because 5 &lt;= 5
        /// and 7 &gt;= 3, while a leave 8–9 fails because 7 &gt;= 8 is false.
        /// </summary>
        public async Task<Leave[]> GetAsync(LeaveQuery query,
            CancellationToken cancellationToken = default)
        {
            var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            var includedLeaves = leaves.Where(l =>
                (query.UserIds == null || query.UserIds.Contains(l.UserId))
                && query.From <= l.To && query.To >= l.From);

            // The approval-required setting is passed as a delegate that reads a fresh settings
            // snapshot, not as a precomputed value.
            return includedLeaves.OnlyApproved(query.OnlyApproved, () => _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
                .ToArray();
        }

        public async Task<Leave[]> GetAnnualLeavesAsync(LeaveQuery query,
            CancellationToken cancellationToken = default)
        {

            // Resolves the annual leave type first, then reuses the general query and keeps only
            // leaves with that type id.
            var annualLeaveType = await _leaveTypeDatabase.GetAnnualLeaveType(cancellationToken).ConfigureAwait(false);
            var filteredLeaves = await GetAsync(query, cancellationToken).ConfigureAwait(false);
            return filteredLeaves
                .Where(l => l.LeaveTypeId == annualLeaveType.Id)
                .ToArray();
        }

        /// <summary>
        /// Returns true at once when approval is switched off. Otherwise the user needs EditLeave
        /// over their own user id, plus either the token's untargeted EditLeave right or the
        /// setting that lets team content editors skip approval. The non-short-circuit | evaluates
        /// both sides.
        /// </summary>
        public async Task<bool> CanCurrentUserSkipApproval()
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            if (!snapshot.GetLeaveApprovalRequired())
            {
                return true;
            }

            var hasEditLeavePermission = await _authorizationReader.IsAuthorizedAsync(_authorizationTokenAccessor.Token, _userAccessor.User.UserId,
                Operation.EditLeave).ConfigureAwait(false);

            return hasEditLeavePermission && (_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditLeave)
                   | snapshot.GetTeamContentEditorCanSkipApproval());
        }

        /// <summary>
        /// Validation, permission and approver checks run before the lock. Only the overlap test
        /// and the save run under it, and notifications go out after it is released. Returns null,
        /// without saving or notifying, when the user already has a leave touching any of the
        /// requested days.
        /// </summary>
        public async Task<Leave> CreateAsync(int leaveUserId, DateOnly from, DateOnly to, int typeId, int? approverId, CancellationToken cancellationToken = default)
        {
            var isLeaveApprovalRequired = _globalAppSettings.GetSnapshot().GetLeaveApprovalRequired();

            if (isLeaveApprovalRequired)
            {
                // With approval on, a missing approver defaults to the caller, which makes the new
                // leave Approved immediately below.
                approverId ??= _userAccessor.User.UserId;
            }
            else if (approverId != null)
            {
                throw new InvalidOperationException("Approver is not allowed when leave approval is not required");
            }

            // A user named as approver of their own leave must be allowed to skip approval. When
            // approval is off, approverId is null here, and null == leaveUserId is false, so the
            // check does not fire.
            if (approverId == leaveUserId && !await CanCurrentUserSkipApproval())
            {
                throw new SecurityException("Current user is not allowed to approve their own leave.");
            }

            // Equal dates pass, so a one-day leave has from == to.
            if (to < from)
            {
                throw new ArgumentException("From date is bigger than To date");
            }

            // A null leave means the check is made for a leave not yet created, so
            // AllowedLeaveOperations receives a null approval status.
            await AssertOperationAllowedAsync(null, leaveUserId, LeaveOperation.Create, cancellationToken).ConfigureAwait(false);
            // Confirms that the approver exists, is not archived and holds EditLeave over the
            // leave's user, or that no approver is given when approval is off.
            await CheckApproverAsync(leaveUserId, approverId, cancellationToken).ConfigureAwait(false);

            // Approval off gives ApprovalNotRequired. Approval on gives Approved when the caller
            // is the approver and ApprovalRequested otherwise. For example, caller 7 creating
            // leave for user 9 gets Approved with approverId 7 and ApprovalRequested with
            // approverId 4.
            var leave = Leave.CreateNew(leaveUserId, typeId, from, to, 
                                        isLeaveApprovalRequired 
                                            ? _userAccessor.User.UserId == approverId ? LeaveApprovalStatus.Approved : LeaveApprovalStatus.ApprovalRequested
                                            : LeaveApprovalStatus.ApprovalNotRequired, 
                                        approverId);

            Leave savedLeave;

            // The overlap check and the save must share one critical section; otherwise two
            // concurrent creations could both see free days and both save.
            using (await _updateLockWithKey.LockAsync(leaveUserId.ToString(), cancellationToken))
            {
                var leaveExists = await LeaveForDaysExists(leave, cancellationToken).ConfigureAwait(false);

                if (leaveExists)
                {
                    return null;
                }

                savedLeave = await _leaveDatabase.SaveAsync(leave, cancellationToken).ConfigureAwait(false);
            }

            await _leaveNotificationSender.SendLeaveCreatedNotificationsAsync(savedLeave, _userAccessor.User.UserId,
                cancellationToken);

            return savedLeave;
        }

        /// <summary>
        /// Only the dates and leave type change; the record keeps its approval status and approver.
        /// A timestamp that differs from the stored one makes the lock helper throw
        /// DBConcurrencyException.
        /// </summary>
        public async Task<Leave> UpdateAsync(int leaveId, DateOnly from, DateOnly to, int typeId, RandomSequence timestamp, CancellationToken cancellationToken = default)
        {
            if (to < from)
            {
                throw new ArgumentException("From date is bigger than To date");
            }

            Leave leaveBefore;
            Leave leaveAfter;

            // Disposing the LeaveLock at the end of this block releases the per-user lock,
            // including on the early null return.
            using (var leaveLock = await LockLeaveForUpdateAsync(leaveId, timestamp, LeaveOperation.Update, cancellationToken).ConfigureAwait(false))
            {
                leaveBefore = leaveLock.Leave;
                var updatedLeave = leaveBefore with { From = from, To = to, LeaveTypeId = typeId };

                // The check excludes the leave's own id, so moving or shrinking a leave within its
                // old days does not count as a clash with itself.
                var leaveExists = await LeaveForDaysExists(updatedLeave, cancellationToken).ConfigureAwait(false);

                if (leaveExists)
                {
                    return null;
                }

                // Ensure save is not cancelled
                leaveAfter = await _leaveDatabase.SaveAsync(updatedLeave, CancellationToken.None).ConfigureAwait(false);
            }

            // Both the before and after copies are passed so the notification can describe the
            // change; it is sent after the lock is released.
            await _leaveNotificationSender.SendLeaveUpdatedNotificationsAsync(leaveBefore, leaveAfter,
                _userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
            return leaveAfter;
        }

        /// <summary>
        /// Moves the leave to DeleteRequested and records approverId. An approver other than the
        /// caller is checked by CheckApproverAsync inside ExecuteLeaveOperationAsync.
        /// </summary>
        public async Task<Leave> RequestDelete(int leaveId, int approverId,
            RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            var leave = await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.RequestDelete,
                newApprovalStatus: LeaveApprovalStatus.DeleteRequested, approverId,
                cancellationToken).ConfigureAwait(false);

            await _leaveNotificationSender.SendLeaveDeleteRequestedNotificationsAsync(leave, cancellationToken)
                .ConfigureAwait(false);

            return leave;
        }

        /// <summary>
        /// Sets the leave back to Approved; a null approver id keeps the stored approver. No
        /// notification is sent.
        /// </summary>
        public async Task<Leave> CancelDeleteRequest(int leaveId,
            RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            return await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.CancelDelete,
                newApprovalStatus: LeaveApprovalStatus.Approved, newApproverId: null,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The caller becomes the approver; because it is the current user, CheckApproverAsync is
        /// not called for it.
        /// </summary>
        public async Task ApproveAsync(int leaveId,
            RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            var leave = await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.Approve,
                newApprovalStatus: LeaveApprovalStatus.Approved, newApproverId: _userAccessor.User.UserId,
                cancellationToken).ConfigureAwait(false);

            await _leaveNotificationSender.SendLeaveApprovedNotificationsAsync(leave, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null new status makes ExecuteLeaveOperationAsync delete the leave, so a denied request
        /// is removed. The notification receives the leave as it was before deletion, together with
        /// the notes.
        /// </summary>
        public async Task DenyAsync(int leaveId, string approverNotes, RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            var leave = await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.Deny,
                newApprovalStatus: null, newApproverId: null,
                cancellationToken).ConfigureAwait(false);

            await _leaveNotificationSender
                .SendLeaveDeclinedNotificationsAsync(leave, approverNotes, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Rejecting a delete request keeps the leave and sets it back to Approved, with the caller
        /// as approver.
        /// </summary>
        public async Task DenyDeleteAsync(int leaveId, string approverNotes, RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            var leave = await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.DenyDelete,
                newApprovalStatus: LeaveApprovalStatus.Approved, newApproverId: _userAccessor.User.UserId,
                cancellationToken).ConfigureAwait(false);

            await _leaveNotificationSender
                .SendLeaveDeleteDeniedNotificationsAsync(leave, approverNotes, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Approving a delete request removes the leave, and the removed record is passed to the
        /// notification.
        /// </summary>
        public async Task ApproveDeleteAsync(int leaveId, RandomSequence timestamp,
            CancellationToken cancellationToken = default)
        {
            var leave = await ExecuteLeaveOperationAsync(
                leaveId, timestamp, LeaveOperation.ApproveDelete,
                newApprovalStatus: null, newApproverId: null,
                cancellationToken).ConfigureAwait(false);

            await _leaveNotificationSender.SendLeaveDeleteApprovedNotificationsAsync(leave, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null timestamp skips the concurrency comparison, but the operation must still be
        /// allowed and the per-user lock is still taken. No notification is sent.
        /// </summary>
        public async Task DeleteAsync(int leaveId, CancellationToken cancellationToken = default)
        {
            await ExecuteLeaveOperationAsync(
                leaveId, timestamp: null, LeaveOperation.Delete,
                newApprovalStatus: null, newApproverId: null,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Bypasses the allowed-operations check, the timestamp and the per-user lock; only the
        /// EditContent right on the token is required.
        /// </summary>
        public async Task ForceDeleteAsync(int leaveId, CancellationToken cancellationToken = default)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
            await _leaveDatabase.DeleteAsync(leaveId, cancellationToken);
        }

        /// <summary>
        /// Requires EditTeams. Leaves are deleted one at a time outside the per-user lock, so a
        /// failure partway through leaves the earlier deletions in place.
        /// </summary>
        public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken = default)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);
            var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var userLeaveIds = leaves.Where(l => userId == l.UserId).Select(l => l.Id).ToArray();

            foreach (var leaveId in userLeaveIds)
            {
                await _leaveDatabase.DeleteAsync(leaveId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Public entry point for one stored leave; the user id is taken from the leave itself.
        /// </summary>
        public async Task<IReadOnlySet<LeaveOperation>> GetAllowedOperationsAsync(
            Leave leave, CancellationToken cancellationToken = default)
        {
            return await GetAllowedOperationsAsync(leave, leave.UserId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Batch form for a list: the users are fetched once, and one AuthorizationReader call
        /// returns which of them the caller may EditLeave, kept as a set of user ids. Leave ids
        /// must be distinct, because Dictionary.Add throws on a repeated key.
        /// </summary>
        public async Task<IReadOnlyDictionary<int, IReadOnlySet<LeaveOperation>>>
            GetAllowedOperationsByLeaveIdAsync(
                IReadOnlyList<Leave> leaves,
                CancellationToken cancellationToken = default)
        {
            var snapshot = _globalAppSettings.GetSnapshot();
            var approvalRequired = snapshot.GetLeaveApprovalRequired();
            var leaveUsers = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserIds(leaves.Select(l => l.UserId).Distinct().ToArray()), cancellationToken
            ).ConfigureAwait(false);
            var editLeaveUserIds = (await _authorizationReader
                    .GetTargetUsersForOperationAsync(
                        AuthorizationUser.Create(_userAccessor.User), Operation.EditLeave, leaveUsers, cancellationToken)
                    .ConfigureAwait(false))
                .Select(u => u.UserId)
                .ToHashSet();
            var allowedOperationsByLeaveId = new Dictionary<int, IReadOnlySet<LeaveOperation>>();

            foreach (var leave in leaves)
            {
                // CanCurrentUserSkipApproval is awaited again for each leave, although its result
                // does not depend on the leave.
                allowedOperationsByLeaveId.Add(
                    leave.Id,
                    AllowedLeaveOperations.Get(
                        currentUserId: _userAccessor.User.UserId,
                        leave.UserId,
                        leave.ApprovalStatus,
                        editLeaveUserIds.Contains(leave.UserId),
                        canCurrentUserSkipApproval: await CanCurrentUserSkipApproval().ConfigureAwait(false),
                        approvalRequired));
            }

            return allowedOperationsByLeaveId;
        }

        /// <summary>
        /// This is the shared path for workflow steps. It locks and loads the leave, checks any new
        /// approver, then either deletes it when the new status is null or saves a copy with the
        /// new status and approver. The lock is held until the write returns.
        /// </summary>
        private async Task<Leave> ExecuteLeaveOperationAsync(
            int leaveId, RandomSequence timestamp,
            LeaveOperation operation,
            LeaveApprovalStatus? newApprovalStatus,
            int? newApproverId,
            CancellationToken cancellationToken)
        {
            using (var leaveLock = await LockLeaveForUpdateAsync(leaveId, timestamp, operation, cancellationToken).ConfigureAwait(false))
            {
                var leave = leaveLock.Leave;

                // If newApproverId is null, we keep the current approver
                if (newApproverId.HasValue && newApproverId != _userAccessor.User.UserId)
                {
                    // When the new approver is the caller, no check is made here; the operation
                    // itself was already asserted while locking.
                    await CheckApproverAsync(leave.UserId, newApproverId, cancellationToken).ConfigureAwait(false);
                }

                if (newApprovalStatus == null)
                {
                    // Ensure delete is not cancelled
                    await _leaveDatabase.DeleteAsync(leaveId, CancellationToken.None).ConfigureAwait(false);
                    return leave;
                }
                else
                {
                    // Ensure save is not cancelled
                    return await _leaveDatabase.SaveAsync(
                        leave with { 
                            ApproverId = newApproverId ?? leave.ApproverId, 
                            ApprovalStatus = newApprovalStatus.Value
                        },
                        CancellationToken.None).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// With approval off, an approver is forbidden. With approval on, an approver is required
        /// and must be found among non-archived users. A token built for that approver must also
        /// grant EditLeave over leaveUserId, or AssertAuthorizedAsync throws.
        /// </summary>
        private async Task CheckApproverAsync(int leaveUserId, int? approverId, CancellationToken cancellationToken)
        {
            if (!_globalAppSettings.GetSnapshot().GetLeaveApprovalRequired())
            {
                if (approverId != null)
                {
                    throw new InvalidOperationException("Approver is not allowed when leave approval is not required");
                }

                return;
            }

            if (approverId == null)
            {
                throw new InvalidOperationException("Approver is required when leave approval is required");
            }

            var approverQuery = UserDatabaseQuery.All.WithUserId(approverId.Value) with
            {
                IncludeArchived = false
            };
            // SingleOrDefault gives null when the approver is missing or archived, and throws if
            // the query returns more than one user.
            var approver = (await _userDatabase
                .GetAsync(approverQuery, cancellationToken)
                .ConfigureAwait(false)).SingleOrDefault();

            if (approver == null)
            {
                throw new InvalidOperationException($"User {approverQuery.UserIds.Single()} not found");
            }

            // The permission is judged for the approver, not the caller, by creating a token on
            // the approver's behalf.
            var token = await _authorizationReader
                .CreateAuthorizationTokenAsync(AuthorizationUser.Create(approver), cancellationToken).ConfigureAwait(false);
            await _authorizationReader
                .AssertAuthorizedAsync(token, leaveUserId, Operation.EditLeave, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries with OnlyApproved false, so pending and delete-requested leaves also block their
        /// days.
        /// </summary>
        private async Task<bool> LeaveForDaysExists(Leave leave, CancellationToken cancellationToken)
        {
            var overlappingLeaves = await GetAsync(new LeaveQuery([leave.UserId], leave.From, leave.To, OnlyApproved: false),
                cancellationToken).ConfigureAwait(false);

            return overlappingLeaves.Any(l => l.Id != leave.Id);
        }

        /// <summary>
        /// Order matters. The method loads the leave and compares the timestamp, asserts the
        /// operation before waiting, takes the per-user lock, then reloads and compares again,
        /// because another writer may have changed or deleted the leave during the wait. After
        /// locking, any failure releases the lock before rethrowing; on success the caller owns the
        /// lock through the returned LeaveLock and must dispose it.
        /// </summary>
        private async Task<LeaveLock> LockLeaveForUpdateAsync(int leaveId, RandomSequence timestamp,
            LeaveOperation leaveOperation, CancellationToken cancellationToken)
        {
            if (!_userAccessor.HasValue)
            {
                throw new InvalidOperationException("Request user not set");
            }

            async Task<Leave> getLeaveAsync()
            {
                var leave = await GetAsync(leaveId, cancellationToken).ConfigureAwait(false);

                if (leave == null)
                {
                    throw new InvalidOperationException($"Leave with id {leaveId} was not found");
                }

                // A null timestamp disables the optimistic concurrency check.
                if (timestamp != null && !leave.Timestamp.Equals(timestamp))
                {
                    throw new DBConcurrencyException($"Leave with id {leave.Id} was already updated");
                }

                return leave;
            }

            var leave = await getLeaveAsync().ConfigureAwait(false);

            // Checked on the unlocked copy, so a caller without permission fails without waiting
            // on the lock.
            await AssertOperationAllowedAsync(leave, leaveOperation, cancellationToken);

            var leaveLock = await _updateLockWithKey.LockAsync(leave.UserId.ToString(), cancellationToken)
                                                                .ConfigureAwait(false);

            try
            {
                leave = await getLeaveAsync().ConfigureAwait(false);

                return new LeaveLock(leave, leaveLock);
            }
            catch
            {
                leaveLock.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Pairs the leave as read under the lock with the lock handle; Dispose releases only the
        /// lock.
        /// </summary>
        private class LeaveLock : IDisposable
        {
            private readonly IDisposable _leaveLock;
            public Leave Leave { get; }

            public LeaveLock(Leave leave, IDisposable leaveLock)
            {
                _leaveLock = leaveLock;
                Leave = leave;
            }

            public void Dispose()
            {
                _leaveLock.Dispose();
            }
        }

        private async Task AssertOperationAllowedAsync(
            Leave leave, LeaveOperation operation, CancellationToken cancellationToken)
        {
            await AssertOperationAllowedAsync(leave, leave.UserId, operation, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws InvalidOperationException when the operation is not in the allowed set. The
        /// message names the operation, the leave id and status (empty when the leave is null) and
        /// both user ids.
        /// </summary>
        private async Task AssertOperationAllowedAsync(
            Leave leave, int leaveUserId, LeaveOperation operation, CancellationToken cancellationToken)
        {
            var allowedOperations = await GetAllowedOperationsAsync(leave, leaveUserId, cancellationToken).ConfigureAwait(false);

            if (!allowedOperations.Contains(operation))
            {
                throw new InvalidOperationException(
                    $"Operation {operation} is not allowed for leave {leave?.Id} with status {leave?.ApprovalStatus}. "
                    + $"Leave user ID is {leaveUserId}, current user ID is {_userAccessor.User.UserId}.");
            }
        }

        /// <summary>
        /// When a leave is given, MustBe is applied to its UserId and leaveUserId; for creation the
        /// leave is null and a null status is passed on. EditLeave is checked for the caller
        /// against leaveUserId.
        /// </summary>
        private async Task<IReadOnlySet<LeaveOperation>> GetAllowedOperationsAsync(
            Leave leave, int leaveUserId,
            CancellationToken cancellationToken = default)
        {
            leave?.UserId.MustBe(leaveUserId);
            
            var snapshot = _globalAppSettings.GetSnapshot();
            var approvalRequired = snapshot.GetLeaveApprovalRequired();

            var hasEditLeavePermission = await _authorizationReader.IsAuthorizedAsync(
                _authorizationTokenAccessor.Token, leaveUserId, Operation.EditLeave, cancellationToken).ConfigureAwait(false);
            return AllowedLeaveOperations.Get(
                currentUserId: _userAccessor.User.UserId, leaveUserId,
                leave?.ApprovalStatus,
                hasEditLeavePermission,
                await CanCurrentUserSkipApproval().ConfigureAwait(false),
                approvalRequired);
        }

        /// <summary>
        /// Leaves whose approver is gone or marked as deleted keep no approver.
        /// </summary>
        public async Task RemoveAllDeletedPeopleFromAuthorizers()
        {
            // Collects every user id the query returns; a leave whose approver id is not in this
            // set is treated as having a deleted approver.
            var userIds = (await _userDatabase.GetAsync(UserDatabaseQuery.All).ConfigureAwait(false)).Select(u => u.UserId).ToHashSet();
            var leaves = await _leaveDatabase.GetAllAsync(CancellationToken.None).ConfigureAwait(false);
            foreach (var leave in leaves.Where(l => l.ApproverId is { } approverId && !userIds.Contains(approverId)))
            {
                // Under the owner's lock and on the leave as stored then, so no other change is lost.
                using (await _updateLockWithKey.LockAsync(leave.UserId.ToString(), CancellationToken.None).ConfigureAwait(false))
                {
                    // A leave deleted since the first read is skipped. Otherwise only ApproverId
                    // is cleared on the stored copy, with no timestamp comparison and no
                    // notification.
                    if (await _leaveDatabase.GetAsync(leave.Id, CancellationToken.None).ConfigureAwait(false) is { } stored)
                    {
                        await _leaveDatabase.SaveAsync(stored with { ApproverId = null }, CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
