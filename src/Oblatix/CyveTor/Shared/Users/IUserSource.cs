using System.Net.Mail;

namespace Oblatix.CyveTor.Shared.Users
{
	/// <summary>
	/// Where a user signs in from: the authentication type (UserType) and the user's key there.
	/// </summary>
	public interface IUserSource
	{
		[NotNull]
		string UserType { get; }

		[NotNull]
		string UserKey { get; }

		[CanBeNull]
		string Username { get; }

		[CanBeNull]
		string WindowsDomainName { get; }

		/// <summary>
		/// The team that an import names (a team's ExternalId or CustomImportId).
		/// </summary>
		[CanBeNull]
		string TeamExternalId { get; }

		[ItemNotNull]
		Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
	}

	public record UserDetails([CanBeNull] string Name);

	/// <summary>
	/// A built-in account as its administration passes it in, the secrets in plain text; its key
	/// is the username, an e-mail address.
	/// </summary>
	public class CyveTorUser(string username, string displayName, string password, string token, string cookieSecret, string lockSecret, string passwordResetSecret) : IUserSource
	{
		public string UserType => "CyveTor";
		public string UserKey => Username;
		public string Username { get; } = username;
		public string DisplayName { get; } = displayName;
		public string Password { get; } = password;
		public string Token { get; } = token;
		public string CookieSecret { get; } = cookieSecret;
		public string LockSecret { get; } = lockSecret;
		public string PasswordResetSecret { get; } = passwordResetSecret;

		/// <summary>
		/// When the password reset was asked for: now, where a reset secret is given.
		/// </summary>
		public DateTime? PasswordResetDate { get; set; } = passwordResetSecret == null ? null : DateTime.Now;

		public string WindowsDomainName => null;
		public string TeamExternalId => null;

		public bool ValidateEmail()
		{
			return MailAddress.TryCreate(Username, out var address) && address.Address == Username;
		}

		public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			return Task.FromResult(new UserDetails(DisplayName));
		}
	}

	public static class UserTypeAndKey
	{
		/// <summary>
		/// One string for a user's type and key, e.g. "Windows:S-1-5-21-1-2-3-1001".
		/// </summary>
		[NotNull]
		public static string Format([NotNull] string userType, [NotNull] string userKey)
		{
			return userType + ":" + userKey;
		}
	}
}
