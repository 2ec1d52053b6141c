/*
 * Looks up a domain group's members in the current domain's Active Directory, keeps only user
 * accounts, and converts each with WindowsUserFinder.Create.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Oblatix.CyveTor.Server.Users;

namespace Oblatix.CyveTor.Server.ActiveDirectory
{
	/// <summary>
	/// The domain's Active Directory, on Windows.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class WindowsActiveDirectoryApi : IActiveDirectoryApi
	{
		public WindowsUser[] GetGroupMembers(string groupId)
		{
			using var context = new PrincipalContext(ContextType.Domain);
			using var group = GroupPrincipal.FindByIdentity(context, groupId);
			// GetMembers(true) also walks nested groups; an unknown group gives null here, not an
			// empty array.
			return group?.GetMembers(true).OfType<UserPrincipal>().Select(WindowsUserFinder.Create).ToArray();
		}
	}
}
