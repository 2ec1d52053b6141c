/*
 * Looks up Windows domain users and turns each into a WindowsUser, an IUserSource keyed by its
 * security id. Each lookup opens a domain PrincipalContext, finds the principal by SAM account
 * name or SID, and disposes both before returning. No match gives null.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// Finds users of the Windows directory.
/// </summary>
public interface IWindowsUserFinder
{
	[CanBeNull]
	WindowsUser Find([NotNull] string username);

	[CanBeNull]
	WindowsUser FindBySecurityId([NotNull] string securityId);

	/// <summary>
	/// By the name with the domain, e.g. "CORP\anna".
	/// </summary>
	[CanBeNull]
	WindowsUser FindWindowsUserByDomainName([NotNull] string domainName);
}

/// <summary>
/// A directory user; the security id is the key.
/// </summary>
public record WindowsUser(string SecurityId, string WindowsDomainName, string Username, string Name, string Surname, string Email) : IUserSource
{
	/// <summary>
	/// The user type and the SID key identify this source for the code that creates or finds users.
	/// </summary>
	public string UserType => "Windows";
	public string UserKey => SecurityId;
	/// <summary>
	/// A Windows user carries no team external id.
	/// </summary>
	public string TeamExternalId => null;

	public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		// Joins the given name and surname with a space, skipping empty ones; for example, a given
		// name with no surname gives the given name alone.
		return Task.FromResult(new UserDetails(string.Join(" ", new[] { Name, Surname }.Where(n => !string.IsNullOrEmpty(n)))));
	}
}

/// <summary>
/// The domain's directory, on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUserFinder : IWindowsUserFinder
{
	public WindowsUser Find(string username)
	{
		return Find(IdentityType.SamAccountName, username);
	}

	public WindowsUser FindBySecurityId(string securityId)
	{
		return Find(IdentityType.Sid, securityId);
	}

	public WindowsUser FindWindowsUserByDomainName(string domainName)
	{
		// This uses the same identity type as Find, so the given value is matched as a SAM account
		// name.
		return Find(IdentityType.SamAccountName, domainName);
	}

	static WindowsUser Find(IdentityType identityType, string value)
	{
		using var context = new PrincipalContext(ContextType.Domain);
		using var user = UserPrincipal.FindByIdentity(context, identityType, value);
		// Create runs before the principal is disposed, while its properties can still be read.
		return user == null ? null : Create(user);
	}

	internal static WindowsUser Create(UserPrincipal user)
	{
		return new WindowsUser(user.Sid.Value, user.Sid.Translate(typeof(NTAccount)).Value, user.SamAccountName, user.GivenName, user.Surname, user.EmailAddress);
	}
}
