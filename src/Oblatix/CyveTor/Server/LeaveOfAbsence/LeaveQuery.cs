namespace Oblatix.CyveTor.Server.LeaveOfAbsence
{
	/// <summary>
	/// The leave of the users (null: every user) that touches the days from From to To.
	/// </summary>
	public record LeaveQuery(int[] UserIds, DateOnly From, DateOnly To, bool OnlyApproved);
}
