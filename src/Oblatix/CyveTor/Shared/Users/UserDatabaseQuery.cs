/*
 * Builds user filters as immutable records: All is the base, the With methods return changed
 * copies, and Matches tests one stored user against every set criterion.
 */
namespace Oblatix.CyveTor.Shared.Users
{
	/// <summary>
	/// Which users to read: by default all of them, archived ones included, those marked as deleted
	/// left out.
	/// </summary>
	public record UserDatabaseQuery(int[] UserIds, string UserType, string UserKey, bool IncludeArchived, bool IncludeMarkedAsDeleted)
	{
		[NotNull]
		public static UserDatabaseQuery All { get; } = new(null, null, null, true, false);

		[NotNull]
		public UserDatabaseQuery WithUserIds(params int[] userIds)
		{
			return this with { UserIds = userIds };
		}

		[NotNull]
		public UserDatabaseQuery WithUserId(int userId)
		{
			return WithUserIds(userId);
		}

		[NotNull]
		public UserDatabaseQuery WithUserTypeAndKey([NotNull] string userType, [NotNull] string userKey)
		{
			return this with { UserType = userType, UserKey = userKey };
		}

		public bool Matches([NotNull] ServerUser user)
		{
			// A null id list or type skips that check, and the type check needs the key to match
			// too. All matches archived user 7 but not a deleted one; an empty id list matches
			// nobody.
			return (UserIds == null || UserIds.Contains(user.UserId))
				&& (UserType == null || (user.UserType == UserType && user.UserKey == UserKey))
				&& (IncludeArchived || !user.Archived)
				&& (IncludeMarkedAsDeleted || !user.Deleted);
		}
	}
}
