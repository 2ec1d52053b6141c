/*
 * Keeps user records in step with other data. It clears references to deleted users, copies names
 * and e-mail addresses from the Windows directory, renames duplicate usernames, resolves users
 * from sources in parallel and changes a user's primary team. Dependencies come in through the
 * primary constructor and are kept in readonly fields. The licence provider and connection factory
 * are resolved from the service provider while the object is being built. The only state shared
 * between instances is the static keyed lock.
 */
using System.Data.Common;
using System.Runtime.Versioning;
using Autofac;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

#pragma warning disable IDE0060

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService(
	IUserDatabase userDatabase,
	ServerRoleDatabase serverRoleDatabase,
	TeamDatabase teamDatabase,
	LeaveService leaveService,
	LeaveTypeDatabase leaveTypeDatabase,
	IWindowsUserFinder windowsUserFinder,
	ITimelineService timelineService,
	PasswordHasher passwordHasher,
	ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
	GlobalAppSettings globalAppSettings,
	ILogger<UserService> logger,
	TokenGenerator tokenGenerator,
	IUserContextScopeFactory userContextScopeFactory,
	IMultitenancySettings multitenancySettings,
	NotificationService notificationService,
	IServiceProvider serviceProvider,
	TagCombinationListDatabase tagCombinationListDatabase,
	AnnualLeaveDatabase annualLeaveDatabase,
	AssignmentUpdaterFactory assignmentUpdaterFactory) : IUserService
{
	private readonly IUserDatabase _userDatabase = userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
	private readonly TeamDatabase _teamDatabase = teamDatabase;
	private readonly LeaveService _leaveService = leaveService;
	private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
	private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
	private readonly ITimelineService _timelineService = timelineService;
	private readonly PasswordHasher _passwordHasher = passwordHasher;
	private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
	private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
	private readonly Microsoft.Extensions.Logging.ILogger<UserService> _logger = logger;
	private readonly TokenGenerator _tokenGenerator = tokenGenerator;
	private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
	private readonly NotificationService _notificationService = notificationService;
	private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
	/// <summary>
	/// Static, so every instance of the service waits on the same lock, whatever container scope
	/// created it.
	/// </summary>
	private static readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
	/// <summary>
	/// Resolved while the object is built, so GetRequiredService throws and construction fails if
	/// LicenseInfoProvider is not registered.
	/// </summary>
	private readonly LicenseInfoProvider _licenseReader = serviceProvider.GetRequiredService<LicenseInfoProvider>();

	/// <summary>
	/// Connections of the configured SQL storage provider.
	/// </summary>
	private readonly Func<DbConnection> dbFactory = serviceProvider.GetRequiredService<StorageConfigurationStartupService>().CreateConnection;

	/// <summary>
	/// The Windows users whose names the directory update wrote, by id.
	/// </summary>
	private Dictionary<int, string> WindowsUsers { get; } = [];

	/// <summary>
	/// Held while a new user takes a licence seat, so that no two take the last one.
	/// </summary>
	private const string SeatLockKey = "licence seats";

	/// <summary>
	/// A constant: this implementation reports user editing as allowed in every case.
	/// </summary>
	public bool CanEditUsers => true;

	/// <summary>
	/// The four cleanup steps run one after another, each awaited before the next starts. The
	/// authorizer step is given no cancellation token, so cancellation can only take effect before
	/// or after it.
	/// </summary>
	public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
	{
		await _userDatabase.DeleteAllEntriesForCreatedByUserWhoWasDeleted(cancellationToken);
		await _teamDatabase.UpdateProjectsCreatedByDeletedUser(cancellationToken);
		await _leaveService.RemoveAllDeletedPeopleFromAuthorizers();
		await _userDatabase.DeleteAllReferencesToDeletedUser(cancellationToken);
	}

	[SupportedOSPlatform("windows")]
	public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var toUpdate = new List<ServerUser>();

		foreach (var user in users)
		{
			// Users the directory cannot find are skipped and left unchanged.
			var directoryUser = _windowsUserFinder.FindWindowsUserByDomainName(user.WindowsDomainName);
			if (directoryUser is null)
			{
				continue;
			}

			// Null directory values become "" before comparing, so a null surname against a stored
			// "" counts as equal and causes no write. Any one of the three differing overwrites
			// all three fields.
			if (user.FirstName != (directoryUser.Name ?? "") ||
				user.LastName != (directoryUser.Surname ?? "") ||
				user.Email != (directoryUser.Email ?? ""))
			{
				user.FirstName = directoryUser.Name ?? "";
				user.LastName = directoryUser.Surname ?? "";
				user.Email = directoryUser.Email ?? "";
				toUpdate.Add(user);
			}
		}

		// The call runs even when toUpdate is empty. Users it returns as not updated are only
		// logged, not retried.
		var notUpdated = await _userDatabase.AddOrUpdateAsync(toUpdate, cancellationToken);
		if (notUpdated.Any())
		{
			_logger.LogWarning("Failed to update names for following users: {Users}", notUpdated);
		}

		// Every changed user is checked, including any that the database reported as not updated.
		await HandleDuplicateEmails(toUpdate, cancellationToken);
	}

	/// <summary>
	/// Warns of each user whose e-mail address another user has too.
	/// </summary>
	private async Task HandleDuplicateEmails(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
		foreach (var user in users.Where(u => !string.IsNullOrEmpty(u.Email)))
		{
			var others = allUsers.Where(u => u.UserId != user.UserId && string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)).Select(u => u.UserId).ToArray();
			if (others.Length > 0)
			{
				_logger.LogWarning("User {UserId} has the e-mail address {Email} of users {UserIds}.", user.UserId, user.Email, others);
			}
		}
	}

	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		var duplicateParameters = await _userDatabase.GetDuplicateUsernameParametersAsync(cancellationToken);
		// With no duplicates the method returns without any directory lookups.
		if (!duplicateParameters.Any())
		{
			return;
		}

		foreach (var parameter in duplicateParameters)
		{
			// Parameters whose domain name is not found in the directory keep their current
			// username.
			var directoryUser = _windowsUserFinder.FindWindowsUserByDomainName(parameter.WindowsDomainName);
			if (directoryUser is null)
			{
				continue;
			}

			// New username is the first letter of the directory name plus the surname, e.g. "Anna"
			// and "Novak" give "ANovak". With a null or empty name only the surname is used.
			var newUsername = directoryUser.Name?[..Math.Min(1, directoryUser.Name.Length)] + directoryUser.Surname;

			// Each rename is a separate awaited write, done one at a time in the order the
			// parameters came back.
			await _userDatabase.UpdateUsernameAsync(parameter.UserId, newUsername, cancellationToken);
		}
	}

	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		// Users are resolved in parallel; duplicates of one user (type and key) are serialized by the
		// keyed lock inside GetOrCreateUserAsync.
		var tasks = userSources.Select(async userSource =>
		{
			return (await GetOrCreateUserAsync(userSource, cancellationToken)).User;
		});

		// Task.WhenAll keeps input order, so result i belongs to userSources[i]. If any resolution
		// fails, awaiting it throws and no array is returned.
		return await Task.WhenAll(tasks);
	}

	/// <summary>
	/// Returns null only when no user has that id. Otherwise it returns the user object, changed or
	/// not.
	/// </summary>
	public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
	{
		var user = await _userDatabase.GetUserAsync(userId, cancellationToken);

		if (user is null) return null;

		// Compares against the loaded Team's id. A user with no team and a null primaryTeamId
		// counts as unchanged, and nothing is written.
		if (user.Team?.Id == primaryTeamId)
		{
			// no change
			return user;
		}

		user.TeamId = primaryTeamId;

		if (user.TeamSettings is not null)
		{
			// The with expression builds a new settings value with only TeamId replaced. This
			// keeps it in line with user.TeamId. Settings that are null stay null.
			user.TeamSettings = user.TeamSettings with { TeamId = primaryTeamId };
		}

		// The list of users not updated that this call returns is ignored here.
		await _userDatabase.AddOrUpdateAsync([user], cancellationToken);

		// The assignment update is skipped, and the user returned, whenever user.Team is null
		// after the write.
		if (user.Team is not { } newTeam)
		{
			return user;
		}

		// Runs only after the database write has completed, and receives the same user object that
		// is returned.
		await _assignmentUpdaterFactory.UserChanged(user, newTeam);
		return user;
	}
}
