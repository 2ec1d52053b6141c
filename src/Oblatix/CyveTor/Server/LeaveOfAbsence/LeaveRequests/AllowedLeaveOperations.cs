namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
	/// <summary>
	/// What the current user may do with a leave in the given status (null: a leave not yet created).
	/// </summary>
	public static class AllowedLeaveOperations
	{
		[NotNull]
		public static IReadOnlySet<LeaveOperation> Get(int currentUserId, int leaveUserId, LeaveApprovalStatus? approvalStatus,
			bool hasEditLeavePermission, bool canCurrentUserSkipApproval, bool approvalRequired)
		{
			var operations = new HashSet<LeaveOperation>();
			var isOwner = currentUserId == leaveUserId;

			// Another user's leave needs EditLeave over its owner.
			if (!isOwner && !hasEditLeavePermission)
			{
				return operations;
			}

			// Deciding on a request needs EditLeave, and on one's own leave the right to skip approval.
			var mayDecide = hasEditLeavePermission && (!isOwner || canCurrentUserSkipApproval);

			switch (approvalStatus)
			{
				case null:
					operations.Add(LeaveOperation.Create);
					break;
				case LeaveApprovalStatus.ApprovalRequested:
					operations.UnionWith([LeaveOperation.Update, LeaveOperation.Delete]);
					if (mayDecide)
					{
						operations.UnionWith([LeaveOperation.Approve, LeaveOperation.Deny]);
					}
					break;
				case LeaveApprovalStatus.DeleteRequested:
					if (isOwner)
					{
						operations.Add(LeaveOperation.CancelDelete);
					}
					if (mayDecide)
					{
						operations.UnionWith([LeaveOperation.ApproveDelete, LeaveOperation.DenyDelete]);
					}
					break;
				default:
					// Leave in force changes freely without approval; with it, its owner only asks for the deletion.
					if (!approvalRequired || mayDecide)
					{
						operations.UnionWith([LeaveOperation.Update, LeaveOperation.Delete]);
					}
					else
					{
						operations.Add(LeaveOperation.RequestDelete);
					}
					break;
			}

			return operations;
		}
	}
}
