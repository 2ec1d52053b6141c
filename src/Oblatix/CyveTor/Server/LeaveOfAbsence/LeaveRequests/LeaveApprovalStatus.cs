namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
	public enum LeaveApprovalStatus
	{
		ApprovalNotRequired,
		ApprovalRequested,
		Approved,
		DeleteRequested
	}

	public static class LeaveApprovalFilter
	{
		/// <summary>
		/// With onlyApproved and approval required, drops the leave that still waits for approval; a
		/// leave whose deletion is requested stays in force until the deletion is approved.
		/// </summary>
		[NotNull]
		public static IEnumerable<Leave> OnlyApproved([NotNull] this IEnumerable<Leave> leaves, bool onlyApproved, [NotNull] Func<bool> approvalRequired)
		{
			return onlyApproved && approvalRequired() ? leaves.Where(l => l.ApprovalStatus != LeaveApprovalStatus.ApprovalRequested) : leaves;
		}
	}
}
