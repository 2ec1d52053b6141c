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
		public void RefreshMakesTheGroupsUsersTheTeamsMembers()
		{
			using var server = StartWithDirectory();
			var admin = server.AddUser("admin", administrator: true);
			new LicenseWriter(server.Settings).StoreLicenseKeyAsync(LicenseKey.Empty, default).Wait();
			var teams = server.Services.GetRequiredService<TeamDatabase>();
			var team = teams.SaveAsync(new Team { Name = "Sales", ExternalId = "Sales", Members = [new TeamMember(admin.UserId)] }, default).Result;

			var response = server.SignIn("admin").PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result;

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			var users = server.Services.GetRequiredService<IUserDatabase>().GetAsync(UserDatabaseQuery.All, default).Result;
			var members = teams.GetAllAsync(default).Result.Single().Members.Select(m => users.Single(u => u.UserId == m.UserId)).ToArray();
			Assert.Equal(["S-1", "S-2"], members.Select(u => u.UserKey).Order());
			Assert.All(members, u => Assert.Equal("Windows", u.UserType));
			Assert.All(members, u => Assert.False(u.Archived));
		}

		[Fact]
		public void RefreshRefusesOtherTeamsAndUsers()
		{
			using var server = StartWithDirectory();
			server.AddUser("admin", administrator: true);
			server.AddUser("user");
			var team = server.Services.GetRequiredService<TeamDatabase>().SaveAsync(new Team { Name = "Local" }, default).Result;
			var admin = server.SignIn("admin");

			Assert.Equal(HttpStatusCode.BadRequest, admin.PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result.StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, admin.PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = 99 }).Result.StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, server.SignIn("user").PostAsJsonAsync("ui-api/ui-request/RefreshSingleExternalTeamRequest", new { teamId = team.Id }).Result.StatusCode);
		}

		static TestServer StartWithDirectory()
		{
			var directoryFile = Path.GetTempFileName();
			File.WriteAllText(directoryFile, """
				{"users": [{"securityId": "S-1", "windowsDomainName": "CORP\\ann", "username": "ann", "name": "Ann", "surname": "Lee"},
				           {"securityId": "S-2", "windowsDomainName": "CORP\\bob", "username": "bob", "name": "Bob", "surname": "Ray"},
				           {"securityId": "S-3", "windowsDomainName": "CORP\\cid", "username": "cid"}],
				 "groups": [{"id": "Sales", "memberIds": ["S-1", "S-2"]}]}
				""");
			return new TestServer(null, "--directory-file", directoryFile);
		}
	}
}
