/*
 * Reads the two leave flags from the stored settings by dotted path. A missing or null value reads
 * as false, so both flags are off by default.
 */
namespace Oblatix.CyveTor.Shared.AppSettings
{
	/// <summary>
	/// The leave settings of the global scope.
	/// </summary>
	public static class LeaveSettingsExtensions
	{
		public static bool GetLeaveApprovalRequired([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Leave.ApprovalRequired", false);
		}

		public static bool GetTeamContentEditorCanSkipApproval([NotNull] this IGlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.Get("Leave.TeamContentEditorCanSkipApproval", false);
		}
	}
}
