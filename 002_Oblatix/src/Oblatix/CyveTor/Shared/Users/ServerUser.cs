using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.Users
{
	/// <summary>
	/// A user as the server stores it. The copy methods return a changed copy and leave this one
	/// as it is.
	/// </summary>
	public class ServerUser
	{
		public int UserId { get; set; }

		[JsonIgnore]
		public int Id => UserId;

		public string UserType { get; set; }
		public string UserKey { get; set; }
		public string Username { get; set; }
		public string Name { get; set; }

		[JsonIgnore]
		public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;

		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Email { get; set; }
		public string WindowsDomainName { get; set; }

		/// <summary>
		/// Set while a built-in account is locked (encrypted); such an account can't sign in.
		/// </summary>
		public string LockSecret { get; set; }

		/// <summary>
		/// The password's hash (PasswordHasher).
		/// </summary>
		public string Password { get; set; }

		public string Token { get; set; }
		public string CookieSecret { get; set; }
		public string PasswordResetSecret { get; set; }
		public DateTime? PasswordResetDate { get; set; }
		public string MailError { get; set; }
		public int? TeamId { get; set; }
		public bool Archived { get; set; }
		public bool Deleted { get; set; }

		[NotNull]
		public static ServerUser CreateNew([NotNull] string userType, [NotNull] string userKey, [NotNull] string username, [CanBeNull] string name)
		{
			return new ServerUser { UserType = userType, UserKey = userKey, Username = username, Name = name };
		}

		[NotNull]
		public ServerUser Update([NotNull] string username, [CanBeNull] string name, [NotNull] string userKey)
		{
			return With(u =>
			{
				u.Username = username;
				u.Name = name;
				u.UserKey = userKey;
			});
		}

		[NotNull]
		public ServerUser Archive()
		{
			return With(u => u.Archived = true);
		}

		[NotNull]
		public ServerUser Delete()
		{
			return With(u => u.Deleted = true);
		}

		[NotNull]
		protected ServerUser With([NotNull] Action<ServerUser> change)
		{
			var copy = (ServerUser)MemberwiseClone();
			change(copy);
			return copy;
		}
	}
}
