namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// The operations that server roles grant.
	/// </summary>
	public enum Operation
	{
		EditSettings,
		EditTimelines,
		ViewTimelines,
		EditLeave,
		EditContent,
		EditTeams
	}
}
