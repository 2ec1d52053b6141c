using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Teams;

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
		public int Id { get => UserId; set => UserId = value; }

		public string UserType { get; set; }
		public string UserKey { get; set; }
		public string Username { get; set; }
		public string Name { get; set; }

		[JsonIgnore]
		public string DisplayName { get => string.IsNullOrEmpty(Name) ? Username : Name; set => Name = value; }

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

		/// <summary>
		/// The team of TeamId, as the users' store reads it.
		/// </summary>
		[JsonIgnore]
		public Team Team { get; set; }

		public TeamSettings TeamSettings { get; set; }
		public string Position { get; set; }
		public decimal? CostRate { get; set; }
		public byte[] Picture { get; set; }
		public bool IsGroup { get; set; }
		public bool Archived { get; set; }
		public bool Deleted { get; set; }

		[NotNull]
		public static ServerUser CreateNew([NotNull] string userType, [NotNull] string userKey, [NotNull] string username, [CanBeNull] string name)
		{
			return new ServerUser { UserType = userType, UserKey = userKey, Username = username, Name = name };
		}

		[NotNull]
		public static ServerUser CreateNew([NotNull] string userType, [NotNull] string userKey, [NotNull] string username, [CanBeNull] string name, [CanBeNull] string firstName, [CanBeNull] string lastName, [CanBeNull] string email, [CanBeNull] string lockSecret, decimal? costRate, [CanBeNull] byte[] picture)
		{
			var user = CreateNew(userType, userKey, username, name);
			user.FirstName = firstName;
			user.LastName = lastName;
			user.Email = email;
			user.LockSecret = lockSecret;
			user.CostRate = costRate;
			user.Picture = picture;
			return user;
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

		/// <summary>
		/// Locks a built-in account: it keeps no password until it is unlocked with the lock secret.
		/// </summary>
		[NotNull]
		public ServerUser Lock([NotNull] string lockSecret)
		{
			return With(u =>
			{
				u.LockSecret = lockSecret;
				u.Password = null;
			});
		}

		[NotNull]
		public ServerUser Unlock([NotNull] string password, [NotNull] string token, [NotNull] string cookieSecret)
		{
			return ResetPassword(password, token, cookieSecret).With(u => u.LockSecret = null);
		}

		/// <summary>
		/// Marks the user as deleted, with "&lt;DELETED:id&gt;" before the names, which frees the
		/// username.
		/// </summary>
		[NotNull]
		public ServerUser Deactivate()
		{
			var prefix = "<DELETED:" + UserId + ">";
			return With(u =>
			{
				u.Deleted = true;
				u.Username = prefix + Username;
				u.Name = Name == null ? null : prefix + Name;
			});
		}

		[NotNull]
		public ServerUser ForgetPassword([NotNull] string passwordResetSecret, DateTime passwordResetDate)
		{
			return With(u =>
			{
				u.PasswordResetSecret = passwordResetSecret;
				u.PasswordResetDate = passwordResetDate;
			});
		}

		/// <summary>
		/// Sets the password, token and cookie secret, and ends a password reset.
		/// </summary>
		[NotNull]
		public ServerUser ResetPassword([NotNull] string password, [NotNull] string token, [NotNull] string cookieSecret)
		{
			return RemoveResetPassword().With(u =>
			{
				u.Password = password;
				u.Token = token;
				u.CookieSecret = cookieSecret;
			});
		}

		[NotNull]
		public ServerUser ResetPasswordHard([NotNull] string password, [NotNull] string token, [NotNull] string cookieSecret)
		{
			return ResetPassword(password, token, cookieSecret);
		}

		[NotNull]
		public ServerUser RemoveResetPassword()
		{
			return With(u =>
			{
				u.PasswordResetSecret = null;
				u.PasswordResetDate = null;
			});
		}

		[NotNull]
		public ServerUser SetMailError([CanBeNull] string mailError)
		{
			return With(u => u.MailError = mailError);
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
