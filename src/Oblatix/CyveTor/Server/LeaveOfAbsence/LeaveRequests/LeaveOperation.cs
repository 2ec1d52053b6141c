/*
 * Names the actions that AllowedLeaveOperations can grant on a leave.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests
{
	public enum LeaveOperation
	{
		Create,
		Update,
		Delete,
		Approve,
		Deny,
		RequestDelete,
		CancelDelete,
		ApproveDelete,
		DenyDelete
	}
}
