/*
 * Exercises UserService end to end against a TestServer: creating, locking, unlocking and password
 * resets of users identified by an email, lookup and creation of users from Windows sign-in data,
 * email, mail error and primary team changes, deactivation, hard deletion and the background
 * sweeps. Each test gets a fresh server holding one administrator, and the private constructor
 * builds extra servers from command-line style arguments for multitenant and Windows setups.
 * Results are checked through the user database, the JSON stores, the settings files, the data
 * directory and HTTP sign-in calls.
 */
using System.Net;
using System.Net.Http.Json;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Notifications;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using static Oblatix.CyveTor.Server.Users.ServerUserOperation;

namespace Oblatix.CyveTor.Server.Tests
{
	public sealed class UsersTests : IDisposable
	{
		readonly TestServer _server;
		readonly ServerUser _admin;
		readonly UserService _users;

		/// <summary>
		/// Public parameterless constructor that the test runner uses; it passes no server
		/// arguments.
		/// </summary>
		public UsersTests() : this([])
		{
		}

		/// <summary>
		/// Lets a test build a second, separately configured server, which that test disposes
		/// through its own using declaration.
		/// </summary>
		UsersTests(string[] args)
		{
			_server = new TestServer(null, args);
			_admin = _server.AddUser("admin", administrator: true);
			_users = _server.ScopeFor(_admin).Resolve<UserService>();
		}

		public void Dispose() => _server.Dispose();

		IUserDatabase Db => _server.Services.GetRequiredService<IUserDatabase>();

		/// <summary>
		/// Includes users marked as deleted, so deactivated users stay visible, and returns null
		/// once a user is removed entirely.
		/// </summary>
		ServerUser Stored(int userId) => Db.GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }).Result.SingleOrDefault();

		/// <summary>
		/// Stores the empty licence key; the tests below expect new users to stay unarchived after
		/// this call and to be archived before it.
		/// </summary>
		void Trial() => _server.Services.GetRequiredService<LicenseWriter>().StoreLicenseKeyAsync(LicenseKey.Empty, default).Wait();

		/// <summary>
		/// Builds a sign-in source whose name and key are both the given name; with no password,
		/// the token and cookie are null as well.
		/// </summary>
		CyveTorUser Source(string name, string password = null, string lockSecret = null, string resetSecret = null) => (CyveTorUser)_users.CreateUserSource(name, name, password, password == null ? null : "token", password == null ? null : "cookie", lockSecret, resetSecret);

		T[] Read<T>(string store) => new JsonDatabase<T>(_server.Settings, store).ReadAsync(default).Result;

		/// <summary>
		/// Appends the items to the named JSON store; the lambda's return value of 0 is discarded.
		/// </summary>
		void Seed<T>(string store, params T[] items) => new JsonDatabase<T>(_server.Settings, store).UpdateAsync(list => { list.AddRange(items); return 0; }, default).Wait();

		/// <summary>
		/// Posts to the UI sign-in endpoint and returns only the status code, so tests can assert
		/// OK or Unauthorized.
		/// </summary>
		HttpStatusCode SignIn(string userName, string password) => _server.Client.PostAsJsonAsync("ui-api/sign-in", new { userName, password }).Result.StatusCode;

		[Fact]
		public async Task CreateUserStoresItLockedAndArchivesPastTheLicenceSeats()
		{
			// Without the call that stores the licence, a new user is stored locked, with its lock
			// secret encrypted, no password and the archived flag set.
			var user = await _users.CreateUserAsync(Source("ann@example.com", lockSecret: "lock"), default);
			Assert.Equal(("CyveTor", "ann@example.com", "lock", null), (user.UserType, user.UserKey, TripleDesCipher.Decrypt(user.LockSecret), user.Password));
			Assert.True(user.Archived);

			Trial();
			var created = new List<ServerUser>();
			// The loop runs up to the licence sequence value, and the test expects every user but
			// the last to stay unarchived; with a value of 5, for instance, four are active and
			// the fifth is archived.
			for (var i = 1; i <= LicenseInfo.Default.Options.Sequence; i++)
			{
				created.Add(await _users.CreateUserAsync(Source(i + "@example.com", lockSecret: "lock"), default));
			}
			Assert.Equal(LicenseInfo.Default.Options.Sequence - 1, created.Count(u => !u.Archived));
			Assert.True(created[^1].Archived);

			// Rejects, in turn, a source without a lock secret, an empty name and a name that is
			// not an email address.
			foreach (var invalid in new[] { Source("bob@example.com"), Source("", lockSecret: "lock"), Source("bob", lockSecret: "lock") })
			{
				await Assert.ThrowsAsync<ArgumentException>(() => _users.CreateUserAsync(invalid, default));
			}
		}

		[Fact]
		public async Task UnlockWithTheLockSecretLetsTheUserSignIn()
		{
			Trial();
			await _users.CreateUserAsync(Source("ann@example.com", lockSecret: "lock"), default);
			// A locked user has no password, so signing in fails until the user is unlocked.
			Assert.Equal(HttpStatusCode.Unauthorized, SignIn("ann@example.com", "secret"));

			// A wrong lock secret yields null rather than an exception, while a source with no
			// password throws.
			Assert.Null(await _users.UnlockUserAsync(Source("ann@example.com", "secret", "wrong"), default));
			await Assert.ThrowsAsync<ArgumentException>(() => _users.UnlockUserAsync(Source("ann@example.com", lockSecret: "lock"), default));
			// Unlocking clears the lock secret and stores the encrypted token from the source.
			var user = await _users.UnlockUserAsync(Source("ann@example.com", "secret", "lock"), default);
			Assert.Null(user.LockSecret);
			Assert.Equal("token", TripleDesCipher.Decrypt(user.Token));
			Assert.Equal(HttpStatusCode.OK, SignIn("ann@example.com", "secret"));
		}

		[Fact]
		public async Task LockForgetAndResetThePassword()
		{
			Trial();
			await _users.CreateUserAsync(Source("ann@example.com", lockSecret: "lock"), default);
			// A password cannot be forgotten while the user is still locked; this returns null.
			Assert.Null(await _users.ForgetPasswordAsync(Source("ann@example.com", resetSecret: "reset"), default));
			await _users.UnlockUserAsync(Source("ann@example.com", "first", "lock"), default);

			var forgotten = await _users.ForgetPasswordAsync(Source("ann@example.com", resetSecret: "reset"), default);
			Assert.Equal("reset", TripleDesCipher.Decrypt(forgotten.PasswordResetSecret));
			Assert.NotNull(forgotten.PasswordResetDate);
			// A wrong reset secret returns null, and the reset secret is cleared after one use, so
			// using it a second time also returns null.
			Assert.Null(await _users.ResetPasswordAsync(Source("ann@example.com", "second", resetSecret: "wrong"), default));
			var reset = await _users.ResetPasswordAsync(Source("ann@example.com", "second", resetSecret: "reset"), default);
			Assert.Null(reset.PasswordResetSecret);
			Assert.Null(await _users.ResetPasswordAsync(Source("ann@example.com", "third", resetSecret: "reset"), default));
			Assert.Equal(HttpStatusCode.OK, SignIn("ann@example.com", "second"));

			// The hard reset needs no reset secret and replaces the password directly.
			await _users.ResetPasswordHardAsync(Source("ann@example.com", "hard"), default);
			Assert.Equal(HttpStatusCode.OK, SignIn("ann@example.com", "hard"));

			// Locking again stores the new encrypted lock secret and removes the password, which
			// blocks sign-in; locking an unknown user returns null.
			var locked = await _users.LockUserAsync(Source("ann@example.com", lockSecret: "again"), default);
			Assert.Equal(("again", null), (TripleDesCipher.Decrypt(locked.LockSecret), locked.Password));
			Assert.Equal(HttpStatusCode.Unauthorized, SignIn("ann@example.com", "hard"));
			Assert.Null(await _users.LockUserAsync(Source("nobody@example.com", lockSecret: "x"), default));
		}

		[Fact]
		public async Task AUserTypeAndKeyNameOneUserNotMarkedAsDeleted()
		{
			Trial();
			await _users.CreateUserAsync(Source("ann@example.com", lockSecret: "lock"), default);
			// A second create with the same key fails validation even though the first user is
			// locked; unlocking and locking then still succeed for the existing user.
			await Assert.ThrowsAsync<OperationValidationException>(() => _users.CreateUserAsync(Source("ann@example.com", lockSecret: "other"), default));
			Assert.NotNull(await _users.UnlockUserAsync(Source("ann@example.com", "secret", "lock"), default));
			Assert.NotNull(await _users.LockUserAsync(Source("ann@example.com", lockSecret: "again"), default));

			var bob = await _users.CreateUserAsync(Source("bob@example.com", lockSecret: "lock"), default);
			// Changing an email to a key another user holds fails and leaves the stored key
			// unchanged.
			await Assert.ThrowsAsync<OperationValidationException>(() => _users.ChangeUserEmailAsync(bob.UserId, "ann@example.com", default));
			Assert.Equal("bob@example.com", Stored(bob.UserId).UserKey);
			// Once bob is deactivated, his key is free, so creating bob again gives a new user
			// that is not deleted.
			await _users.DeactivateUserAsync(bob, default);
			Assert.False((await _users.CreateUserAsync(Source("bob@example.com", lockSecret: "lock"), default)).Deleted);
		}

		[Fact]
		public async Task ExpiredPasswordResetsAreRemoved()
		{
			// The reset dated two days back is expected to be removed and the one from 23 hours
			// back kept, which puts the expiry limit somewhere between those two ages.
			var old = _server.AddUser("old").ForgetPassword("secret", DateTime.Now.AddDays(-2));
			var recent = _server.AddUser("recent").ForgetPassword("secret", DateTime.Now.AddHours(-23));
			await Db.SaveAsync(old, default);
			await Db.SaveAsync(recent, default);

			await _users.RemoveAllExpiredPasswordResetsAsync(default);
			Assert.Equal((null, null), (Stored(old.UserId).PasswordResetSecret, Stored(old.UserId).PasswordResetDate));
			Assert.Equal("secret", Stored(recent.UserId).PasswordResetSecret);
		}

		[Fact]
		public async Task GetOrCreateFindsOrCreatesBySignInSourceWithTheSeatCheck()
		{
			// A Windows user is keyed by its first argument, so the lookup before creation finds
			// nothing.
			var anna = new WindowsUser("S-1", @"CORP\anna", "anna", "Anna", "Novak", null);
			Assert.Null(await _users.GetAsync(anna, default));

			var created = await _users.GetOrCreateUserAsync(anna, default);
			// The new user is stored as not existing before, with type Windows, the security id as
			// key, a name joined from first name and surname, and archived because no licence is
			// stored yet.
			Assert.Equal((false, "Windows", "S-1", "Anna Novak", true), (created.Existed, created.User.UserType, created.User.UserKey, created.User.Name, created.User.Archived));
			// A later call with a changed username finds the same user by key and updates the
			// stored username.
			var renamed = await _users.GetOrCreateUserAsync(anna with { Username = "anna.novak" }, default);
			Assert.Equal((true, created.User.UserId, "anna.novak"), (renamed.Existed, renamed.User.UserId, renamed.User.Username));
			Assert.Equal("anna.novak", (await _users.GetAsync(anna, default)).Username);
			// A CyveTor source that is not stored is not created here; the call throws instead.
			await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(Source("ann@example.com"), default));

			Trial();
			// After the licence is stored, the batch returns the existing user and one new user
			// with the next id, and the new one is not archived.
			var batch = await _users.GetOrCreateUsersAsync([anna, new WindowsUser("S-2", @"CORP\ben", "ben", "Ben", null, null)], default);
			Assert.Equal([created.User.UserId, created.User.UserId + 1], batch.Select(u => u.UserId));
			Assert.False(batch[1].Archived);
		}

		[Fact]
		public async Task EmailMailErrorPrimaryTeamAndDeactivate()
		{
			Trial();
			var ann = await _users.CreateUserAsync(Source("ann@example.com", lockSecret: "lock"), default);
			// The new email replaces both the username and the user key.
			await _users.ChangeUserEmailAsync(ann.UserId, "ann@new.example", default);
			Assert.Equal(("ann@new.example", "ann@new.example"), (Stored(ann.UserId).Username, Stored(ann.UserId).UserKey));
			// An unknown user id throws NotFoundException, while a Windows user throws
			// UserNotFoundException, since only CyveTor users have email keys.
			await Assert.ThrowsAsync<NotFoundException>(() => _users.ChangeUserEmailAsync(99, "x@example.com", default));
			var windows = await Db.SaveAsync(ServerUser.CreateNew("Windows", "S-1", "win", null), default);
			await Assert.ThrowsAsync<UserNotFoundException>(() => _users.ChangeUserEmailAsync(windows.UserId, "x@example.com", default));

			await _users.SetMailErrorAsync(ann.UserId, "mailbox full", default);
			Assert.Equal("mailbox full", Stored(ann.UserId).MailError);
			// Setting a mail error on a Windows user throws InvalidOperationException.
			await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(windows.UserId, "x", default));

			var team = await _server.Services.GetRequiredService<TeamDatabase>().SaveAsync(new Team { Name = "Dev" }, default);
			// Seeds a team-wide Coding assignment and an assignment of ann to team 99, which
			// setting the primary team must replace.
			Seed("assignments", new Assignment(null, team.Id, "Coding", "Productive"), new Assignment(ann.UserId, 99, "Chat", "Unproductive"));
			var member = await _users.SetPrimaryTeamAsync(ann.UserId, team.Id, default);
			Assert.Equal(("Dev", team.Id), (member.Team.Name, Stored(ann.UserId).TeamId));
			// The team-wide row stays, and ann gets a copy of it for the new team, while her
			// earlier team 99 row is gone.
			Assert.Equal([new Assignment(null, team.Id, "Coding", "Productive"), new Assignment(ann.UserId, team.Id, "Coding", "Productive")], Read<Assignment>("assignments"));

			var deactivated = await _users.DeactivateUserAsync(Stored(ann.UserId), default);
			// Deactivation marks the user deleted and prefixes the stored username with a marker
			// holding the user id.
			Assert.Equal((true, $"<DELETED:{ann.UserId}>ann@new.example"), (deactivated.Deleted, Stored(ann.UserId).Username));
		}

		[Fact]
		public async Task DeleteRemovesEveryReferenceToTheUser()
		{
			// Each step below places bob in a different store, alongside a record of the admin or
			// one with no user, so the checks can tell that only bob's data went away.
			var bob = _server.AddUser("bob");
			var roles = _server.Services.GetRequiredService<ServerRoleDatabase>();
			await roles.AddAdministratorAsync(bob.UserId, default);
			var timelines = _server.Services.GetRequiredService<ITimelineService>();
			await timelines.SaveTimelineAsync(new Timeline { OwnerId = bob.UserId, Schema = TimelineSchema.Tags, DeviceName = "PC" }, default);
			await timelines.SaveTimelineAsync(new Timeline { OwnerId = _admin.UserId, Schema = TimelineSchema.Tags, DeviceName = "PC" }, default);
			var day = new DateOnly(2025, 3, 3);
			await _server.Services.GetRequiredService<LeaveDatabase>().SaveAsync(Leave.CreateNew(bob.UserId, 1, day, day, LeaveApprovalStatus.Approved, null), default);
			var notifications = _server.Services.GetRequiredService<NotificationService>();
			await notifications.SendAsync(new Notification(0, bob.UserId, "LeaveCreated", null, null, DateTime.Now), default);
			Seed("annual-leaves", new AnnualLeave(1, bob.UserId, 20), new AnnualLeave(2, null, 25));
			Seed("assignments", new Assignment(bob.UserId, 1, "Coding", "Productive"), new Assignment(null, 1, "Coding", "Productive"));
			var teams = _server.Services.GetRequiredService<TeamDatabase>();
			await teams.SaveAsync(new Team { Name = "Dev", Members = [new(bob.UserId), new(_admin.UserId)] }, default);
			using (var global = await _server.Settings.GetUpdaterForGlobalScopeAsync(default))
			{
				global.SetWorkTimeCustomWorkTime([new CustomWorkTimeSettings { UserId = bob.UserId }, new CustomWorkTimeSettings { UserId = _admin.UserId }]);
				await global.CommitAsync(default);
			}
			using (var own = await _server.Settings.GetUpdaterAsync([SettingsScopes.User(bob.UserId)], null, default))
			{
				own.Set("Personal.Theme", "dark");
				await own.CommitAsync(default);
			}
			// Creates a screenshot folder named after bob's id in the data directory, so the test
			// can check that the delete removes it.
			var screenshots = Directory.CreateDirectory(Path.Combine(_server.DataDir, "screenshots", bob.UserId.ToString())).FullName;
			File.WriteAllText(Path.Combine(screenshots, "1.png"), "");

			// The hard delete removes the user row itself, so Stored returns null rather than a
			// user marked as deleted.
			await _users.DeleteAsync(bob.UserId, default);
			Assert.Null(Stored(bob.UserId));
			// Bob is gone from the role, timelines, leaves, notifications, annual leaves,
			// assignments, team members, global custom work times, his settings file and the
			// screenshot folder, while the other entries remain.
			Assert.Equal([_admin.UserId], (await roles.GetAllAsync(default)).Single().UserIds);
			Assert.Equal([_admin.UserId], (await timelines.GetTimelinesAsync(default)).Select(t => t.OwnerId));
			Assert.Empty(await _server.Services.GetRequiredService<LeaveDatabase>().GetAllAsync(default));
			Assert.Empty(await notifications.GetForUserAsync(bob.UserId, default));
			Assert.Equal([2], Read<AnnualLeave>("annual-leaves").Select(a => a.Id));
			Assert.Equal([new Assignment(null, 1, "Coding", "Productive")], Read<Assignment>("assignments"));
			Assert.Equal([_admin.UserId], (await teams.GetAllAsync(default)).Single().Members.Select(m => m.UserId));
			using (var global = await _server.Settings.GetUpdaterForGlobalScopeAsync(default))
			{
				Assert.Equal([_admin.UserId], global.GetWorkTimeCustomWorkTime().Select(w => w.UserId));
			}
			Assert.False(File.Exists(Path.Combine(_server.DataDir, "settings", SettingsScopes.User(bob.UserId) + ".json")));
			Assert.False(Directory.Exists(screenshots));
		}

		[Fact]
		public async Task MultitenantDeleteClearsTheTenantsStores()
		{
			// A server with multitenancy enabled; deleting its only added user is expected to
			// empty the tag combination lists and assignments, including rows not tied to that
			// user.
			using var tenant = new UsersTests(["--Multitenancy:Enabled", "true"]);
			var bob = tenant._server.AddUser("bob");
			tenant.Seed("tag-combination-lists", new TagCombinationList(1, "List", [["a", "b"]]));
			tenant.Seed("assignments", new Assignment(null, 1, "Coding", "Productive"));
			await tenant._users.DeleteAsync(bob.UserId, default);
			Assert.Empty(tenant.Read<TagCombinationList>("tag-combination-lists"));
			Assert.Empty(tenant.Read<Assignment>("assignments"));
		}

		[Fact]
		public async Task SweepsRemoveMarkedUsersAndReferencesToGoneUsers()
		{
			// Stores a user marked as deleted who owns a timeline; the sweep of deletion marks
			// removes both.
			var marked = await Db.SaveAsync(_server.AddUser("marked").Delete(), default);
			await _server.Services.GetRequiredService<ITimelineService>().SaveTimelineAsync(new Timeline { OwnerId = marked.UserId, Schema = TimelineSchema.Tags }, default);
			await _users.RemoveAllDeletionMarksAsync(default);
			Assert.Null(Stored(marked.UserId));
			Assert.Empty(await _server.Services.GetRequiredService<ITimelineService>().GetTimelinesAsync(default));

			// An id for which no user exists, planted as a team member, a leave approver, a custom
			// work time entry and a settings scope.
			const int gone = 99;
			var teams = _server.Services.GetRequiredService<TeamDatabase>();
			await teams.SaveAsync(new Team { Name = "Dev", Members = [new(gone), new(_admin.UserId)] }, default);
			var day = new DateOnly(2025, 3, 3);
			var leaves = _server.Services.GetRequiredService<LeaveDatabase>();
			await leaves.SaveAsync(Leave.CreateNew(_admin.UserId, 1, day, day, LeaveApprovalStatus.ApprovalRequested, gone), default);
			await leaves.SaveAsync(Leave.CreateNew(_admin.UserId, 1, day.AddDays(1), day.AddDays(1), LeaveApprovalStatus.Approved, _admin.UserId), default);
			// Writes the same two work time entries to the global scope, to the scope of the
			// missing user and to the admin's scope.
			foreach (var scope in new[] { SettingsScopes.Global, SettingsScopes.User(gone), SettingsScopes.User(_admin.UserId) })
			{
				using var updater = await _server.Settings.GetUpdaterAsync([scope], null, default);
				updater.SetWorkTimeCustomWorkTime([new CustomWorkTimeSettings { UserId = gone }, new CustomWorkTimeSettings { UserId = _admin.UserId }]);
				await updater.CommitAsync(default);
			}

			// The sweep drops the missing id from team members and global work times, clears it as
			// the leave approver while the leave stays, and removes that user's settings file.
			await _users.RemoveAllDeletedUserReferencesAsync(default);
			Assert.Equal([_admin.UserId], (await teams.GetAllAsync(default)).Single().Members.Select(m => m.UserId));
			Assert.Equal(new int?[] { null, _admin.UserId }, (await leaves.GetAllAsync(default)).Select(l => l.ApproverId));
			using (var global = await _server.Settings.GetUpdaterForGlobalScopeAsync(default))
			{
				Assert.Equal([_admin.UserId], global.GetWorkTimeCustomWorkTime().Select(w => w.UserId));
			}
			// Only the global settings file and the admin's file remain in the settings directory.
			Assert.Equal(["global.json", SettingsScopes.User(_admin.UserId) + ".json"], Directory.GetFiles(Path.Combine(_server.DataDir, "settings")).Select(Path.GetFileName).Order());
		}

		[Fact]
		public async Task AllowedOperationsFollowTheAuthenticationTheCurrentUserAndTheLicence()
		{
			var ann = await Db.SaveAsync(ServerUser.CreateNew("CyveTor", "ann", "ann", null), default);
			var locked = ann.Lock("secret");
			// The admin may delete another user but not himself.
			Assert.True(await _users.CanUserPerformOperationAsync(_admin.UserId, ann, Delete, default));
			Assert.False(await _users.CanUserPerformOperationAsync(_admin.UserId, _admin, Delete, default));
			// Unlocking a locked user is allowed only once the licence has been stored.
			Assert.False(await _users.CheckAllowedOperationsAsync(locked, _admin.UserId, Unlock, default));
			Trial();
			Assert.True(await _users.CheckAllowedOperationsAsync(locked, _admin.UserId, Unlock, default));
			// The batch and per-user methods must give the same operations for each user, in any
			// order.
			var batch = await _users.GetAllowedOperationBatch([_admin, locked], _admin.UserId, default);
			var twin = await _users.GetAllowedOperationsAsync([_admin, locked], _admin.UserId, default);
			Assert.All(batch, pair => Assert.Equal(pair.Value.Order(), twin[pair.Key].Order()));
			// For himself, the admin gets only email change, password reset and primary team, with
			// no lock, deactivate or delete.
			Assert.Equal([ChangeEmail, ResetPassword, SetPrimaryTeam], batch[_admin.UserId].Order());
			Assert.Contains(Unlock, batch[locked.UserId]);

			var builder = new UserAllowedOperationsBuilder("CyveTor", _admin.UserId, false);
			// For a CyveTor user, a locked one loses Lock, and one marked as deleted gets no
			// operations at all.
			Assert.Equal([ChangeEmail, ServerUserOperation.Lock, ResetPassword, SetPrimaryTeam, Deactivate, Delete], builder.Build(ann).Order());
			Assert.Equal([ChangeEmail, ResetPassword, SetPrimaryTeam, Deactivate, Delete], builder.Build(locked).Order());
			Assert.Empty(builder.Build(ann.Delete()));
			var windows = ServerUser.CreateNew("Windows", "S-1", "win", null);
			// A Windows user gets only primary team, deactivate and delete.
			Assert.Equal([SetPrimaryTeam, Deactivate, Delete], new UserAllowedOperationsBuilder("Windows", _admin.UserId, true).Build(windows).Order());
		}

		[Fact]
		public async Task DirectoryJobsRenameDuplicatesAndUpdateNames()
		{
			var file = Path.GetTempFileName();
			// The directory file gives S-1 and S-2 the same email, gives S-3 an empty first name,
			// and puts S-1 and S-2 in one group.
			File.WriteAllText(file, """
				{"users": [
					{"securityId": "S-1", "windowsDomainName": "CORP\\anna", "username": "anna", "name": "Anna", "surname": "Novak", "email": "anna@corp.example"},
					{"securityId": "S-2", "windowsDomainName": "CORP\\ann", "username": "ann", "name": "Ann", "surname": "Lee", "email": "anna@corp.example"},
					{"securityId": "S-3", "windowsDomainName": "CORP\\kim", "username": "kim", "name": "", "surname": "Kim"}],
				 "groups": [{"id": "G-1", "memberIds": ["S-1", "S-2"]}]}
				""");
			// A server using Windows authentication that reads the directory file above.
			using var windows = new UsersTests(["--AuthenticationType", "Windows", "--directory-file", file]);
			ServerUser Add(string key, string username, string domainName)
			{
				var user = ServerUser.CreateNew("Windows", key, username, null);
				user.WindowsDomainName = domainName;
				return windows.Db.SaveAsync(user, default).Result;
			}
			// The name clash between "ANNA" and "anna" is resolved by suffixing the user whose key
			// is not in the directory, while S-1 keeps its name.
			var other = Add("S-9", "ANNA", null);
			var anna = Add("S-1", "anna", null);
			await windows._users.RenameDuplicateUsernames(default);
			Assert.Equal(("ANNA_old", "anna"), (windows.Stored(other.UserId).Username, windows.Stored(anna.UserId).Username));

			// Removes the S-1 user, so the next S-1 user added is the only stored user with that
			// key.
			await windows.Db.DeleteAsync(anna.UserId, default);
			var nameless = Add("S-3", "dup", @"CORP\kim");
			var first = Add("S-1", "dup", @"CORP\anna");
			var second = Add("S-2", "DUP", @"CORP\ann");
			// The usernames "dup" and "DUP" clash, so each user is renamed from directory data:
			// the surname alone when the first name is empty, or else the first initial and the
			// surname.
			await windows._users.RenameDuplicateUsernamesAsync(default);
			Assert.Equal(("Kim", "ANovak", "ALee"), (windows.Stored(nameless.UserId).Username, windows.Stored(first.UserId).Username, windows.Stored(second.UserId).Username));

			// Updating from the directory restores the directory username and sets the full name
			// from first name and surname.
			await windows._users.UpdateNameFromActiveDirectory(windows.Stored(first.UserId), default);
			Assert.Equal(("anna", "Anna Novak"), (windows.Stored(first.UserId).Username, windows.Stored(first.UserId).Name));
			// The batch update also copies first name, last name and email for the second user.
			await windows._users.UpdateNamesFromActiveDirectoryAsync([windows.Stored(first.UserId), windows.Stored(second.UserId)], default);
			Assert.Equal(("Ann", "Lee", "anna@corp.example"), (windows.Stored(second.UserId).FirstName, windows.Stored(second.UserId).LastName, windows.Stored(second.UserId).Email));
		}
	}
}
