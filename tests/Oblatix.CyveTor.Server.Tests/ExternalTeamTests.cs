/*
 * Checks the request that refreshes one external team from a directory. Each server starts with a
 * temporary directory file holding seven users, S-1 to S-7, in a group whose id equals the team's
 * external id. As administrator, a refresh must turn the group's users into Windows users who are
 * the team's members, with no more of them unarchived than the licence allows. The request must be
 * refused for a local team, an unknown team id and a caller without administrator rights.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Tests
{
	public class ExternalTeamTests
	{
		[Fact]
		public void RefreshMakesTheGroupsUsersTheTeamsMembersWithinTheSeats()
		{
			using var server = StartWithDirectory();
			var admin = server.AddUser("admin", administrator: true);
			// Stores LicenseKey.Empty, so the licence in force is the default one, whose
			// Options.Sequence bounds the unarchived members checked below.
			new LicenseWriter(server.Settings).StoreLicenseKeyAsync(LicenseKey.Empty, default).Wait();
			var teams = server.Services.GetRequiredService<TeamDatabase>();
			var team = teams.SaveAsync(new Team { Name = "Sales", ExternalId = "Sales", Members = [new TeamMember(admin.UserId)] }, default).Result;

			var response = server.SignIn("admin").PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result;

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			var users = server.Services.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, default).Result;
			var members = teams.GetAllAsync(default).Result.Single().Members.Select(m => users.Single(u => u.UserId == m.UserId)).ToArray();
			// The administrator's starting membership is gone: the members, sorted by key, are
			// exactly the seven group users.
			Assert.Equal(Enumerable.Range(1, 7).Select(i => "S-" + i), members.Select(u => u.UserKey).Order());
			Assert.All(members, u => Assert.Equal("Windows", u.UserType));
			// The trial's seats: the administrator and five of the group.
			Assert.Equal(LicenseInfo.Default.Options.Sequence - 1, members.Count(u => !u.Archived));
		}

		[Fact]
		public void RefreshRefusesOtherTeamsAndUsers()
		{
			using var server = StartWithDirectory();
			server.AddUser("admin", administrator: true);
			server.AddUser("user");
			var team = server.Services.GetRequiredService<TeamDatabase>().SaveAsync(new Team { Name = "Local" }, default).Result;
			var admin = server.SignIn("admin");

			// BadRequest is for a team with no external id, NotFound for an id no team has, and
			// Forbidden for a signed-in user without administrator rights.
			Assert.Equal(HttpStatusCode.BadRequest, admin.PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result.StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, admin.PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = 99 }).Result.StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, server.SignIn("user").PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result.StatusCode);
		}

		static TestServer StartWithDirectory()
		{
			var directoryFile = Path.GetTempFileName();
			var ids = Enumerable.Range(1, 7).Select(i => "S-" + i).ToArray();
			File.WriteAllText(directoryFile, Newtonsoft.Json.JsonConvert.SerializeObject(new
			{
				users = ids.Select(id => new { securityId = id, windowsDomainName = "CORP\\" + id, username = id }),
				groups = new[] { new { id = "Sales", memberIds = ids } },
			}));
			return new TestServer(null, "--directory-file", directoryFile);
		}
	}
}
