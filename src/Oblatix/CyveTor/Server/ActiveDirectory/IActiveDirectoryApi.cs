using Oblatix.CyveTor.Server.Users;

namespace Oblatix.CyveTor.Server.ActiveDirectory
{
	/// <summary>
	/// The directory's groups.
	/// </summary>
	public interface IActiveDirectoryApi
	{
		/// <summary>
		/// The users of the group; null for an unknown group.
		/// </summary>
		[CanBeNull]
		WindowsUser[] GetGroupMembers([NotNull] string groupId);
	}
}
