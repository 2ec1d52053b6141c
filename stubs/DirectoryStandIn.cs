using Newtonsoft.Json;
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Stand-in for the Windows directory (Active Directory's groups, the Windows user lookup), which can't be
/// had here: its users and groups are read from the JSON file that --directory-file names, as
/// {"users": [{"securityId", "windowsDomainName", "username", "name", "surname", "email"}],
/// "groups": [{"id", "memberIds": [security ids]}]}. Without the file the directory is empty.
/// </summary>
internal class DirectoryStandIn(GlobalAppSettings appSettings) : IWindowsUserFinder, IActiveDirectoryApi
{
	public WindowsUser Find(string username)
	{
		return Read().Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
	}

	public WindowsUser FindBySecurityId(string securityId)
	{
		return Read().Users.FirstOrDefault(u => u.SecurityId == securityId);
	}

	public WindowsUser FindWindowsUserByDomainName(string domainName)
	{
		return Read().Users.FirstOrDefault(u => string.Equals(u.WindowsDomainName, domainName, StringComparison.OrdinalIgnoreCase));
	}

	public WindowsUser[] GetGroupMembers(string groupId)
	{
		var directory = Read();
		return directory.Groups.FirstOrDefault(g => string.Equals(g.Id, groupId, StringComparison.OrdinalIgnoreCase))?.MemberIds
			.Select(id => directory.Users.FirstOrDefault(u => u.SecurityId == id))
			.Where(u => u != null)
			.ToArray();
	}

	internal DirectoryData Read()
	{
		var path = appSettings.GetSnapshot().DirectoryFile();
		return path == null ? new DirectoryData([], []) : JsonConvert.DeserializeObject<DirectoryData>(File.ReadAllText(path));
	}

	internal record DirectoryData(WindowsUser[] Users, Group[] Groups);

	internal record Group(string Id, string[] MemberIds);
}
