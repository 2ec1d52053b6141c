/*
 * Tests the my-timelines endpoints and the timeline error messages. Each test starts its own
 * server and gives a user the EditTimelines operation through the server-roles store. It then
 * saves timelines through ITimelineService and lists, merges or deletes them over HTTP as that
 * user. A tag timeline without a device name is the user's server tag timeline, and merges use it
 * as their target.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.Tests
{
	public class TimelinesTests
	{
		/// <summary>
		/// The base day for the one-hour tag activities built by Tag.
		/// </summary>
		static readonly DateTime Day = new(2024, 3, 4);

		[Fact]
		public void MyTimelinesListsTheUsersTimelinesWithTheirActions()
		{
			using var server = new TestServer();
			var editor = AddEditor(server, "editor");
			var serverTags = Add(server, editor.UserId, TimelineSchema.Tags, null);
			var tags = Add(server, editor.UserId, TimelineSchema.Tags, "PC1");
			var usage = Add(server, editor.UserId, TimelineSchema.ComputerUsage, "PC1");
			Add(server, server.AddUser("other").UserId, TimelineSchema.Tags, "PC2");

			var rows = JArray.Parse(server.SignIn("editor").GetStringAsync("ui-api/my-timelines").Result).ToDictionary(r => (string)r["timelineKey"]);
			// Only the caller's own three timelines are listed, in this order.
			Assert.Equal([serverTags, tags, usage], rows.Keys);
			// The null device shows as Server. The merge target can itself be neither merged nor
			// deleted.
			Assert.Equal(("editor", "Server", "Tags", false, false), Row(rows[serverTags]));
			Assert.Equal(("editor", "PC1", "Tags", true, true), Row(rows[tags]));
			// Only tag timelines can be merged; usage timelines can still be deleted.
			Assert.Equal(("editor", "PC1", "ComputerUsage", false, true), Row(rows[usage]));
			// A newly saved timeline is at change 1.
			Assert.Equal(1, (int)rows[tags]["currentChangeId"]);

			var other = JArray.Parse(server.SignIn("other").GetStringAsync("ui-api/my-timelines").Result);
			// Without EditTimelines, "other" sees its timeline with both actions off.
			Assert.Equal(("other", "PC2", "Tags", false, false), Row(Assert.Single(other)));
		}

		[Fact]
		public void MergeAddsTheSourceTagsToTheServerTagTimelineAndDeletesTheSource()
		{
			using var server = new TestServer();
			var editor = AddEditor(server, "editor");
			var target = Add(server, editor.UserId, TimelineSchema.Tags, null, Tag(8, "Kept"), Tag(9, "Both"));
			var source = Add(server, editor.UserId, TimelineSchema.Tags, "PC1", Tag(9, "Both"), Tag(10, "Added"));
			var client = server.SignIn("editor");

			Assert.Equal(HttpStatusCode.OK, Merge(client, source));
			var timelines = server.Services.GetRequiredService<ITimelineService>();
			Assert.Null(timelines.GetTimelineAsync(source, default).Result);
			var merged = timelines.GetTimelineAsync(target, default).Result;
			// The shared 9:00 "Both" tag appears once, after the target's own tags.
			Assert.Equal(["Kept", "Both", "Added"], merged.Activities.Select(a => a.Name));
			// The merge is one more change on the target, so it is at change 2.
			Assert.Equal(2, merged.CurrentChangeId);

			// Merging the target into itself is refused.
			Assert.Equal(HttpStatusCode.BadRequest, Merge(client, target));
			// The source was deleted by the merge, so it is no longer found.
			Assert.Equal(HttpStatusCode.NotFound, Merge(client, source));
			var withoutTarget = AddEditor(server, "second");
			// "second" has no server tag timeline to merge into.
			Assert.Equal(HttpStatusCode.BadRequest, Merge(client, Add(server, withoutTarget.UserId, TimelineSchema.Tags, "PC2")));
			server.AddUser("user");
			// A user without the operation is refused even for a key that does not exist.
			Assert.Equal(HttpStatusCode.Forbidden, Merge(server.SignIn("user"), "unknown"));
		}

		[Fact]
		public void DeleteRemovesTheTimeline()
		{
			using var server = new TestServer();
			var editor = AddEditor(server, "editor");
			var key = Add(server, editor.UserId, TimelineSchema.Applications, "PC1");
			server.AddUser("user");
			var url = "ui-api/my-timelines?timelineKey=" + Uri.EscapeDataString(key);

			Assert.Equal(HttpStatusCode.Forbidden, server.SignIn("user").DeleteAsync(url).Result.StatusCode);
			var client = server.SignIn("editor");
			Assert.Equal(HttpStatusCode.OK, client.DeleteAsync(url).Result.StatusCode);
			// After the deletion, the list is empty.
			Assert.Equal("[]", client.GetStringAsync("ui-api/my-timelines").Result);
			Assert.Equal(HttpStatusCode.NotFound, client.DeleteAsync(url).Result.StatusCode);
		}

		[Fact]
		public void ErrorMessageNamesTheTimelineOrTheKeyAlone()
		{
			using var server = new TestServer();
			var key = Add(server, AddEditor(server, "editor").UserId, TimelineSchema.Tags, "PC1");
			var errorHelper = server.Services.GetRequiredService<ErrorHelper>();

			// A known key is expanded into owner, device and schema; an unknown key is echoed
			// alone.
			Assert.StartsWith($"Error on timeline {key}, editor, PC1, Tags. System.Exception: failed", errorHelper.CreateTimelineErrorMessageAsync(new Exception("failed"), key, default).Result);
			Assert.StartsWith("Error on timeline 9/Tags/PC1. System.Exception", errorHelper.CreateTimelineErrorMessageAsync(new Exception("failed"), "9/Tags/PC1", default).Result);
		}

		static Shared.Users.ServerUser AddEditor(TestServer server, string userName)
		{
			var user = server.AddUser(userName);
			// A role id of 10 plus the user id gives each editor a separate role.
			new JsonDatabase<ServerRole>(server.Settings, "server-roles").SaveAsync(new ServerRole { Id = 10 + user.UserId, Name = userName, Operations = [Operation.EditTimelines], UserIds = [user.UserId] }, r => r.Id, (r, id) => r, default).Wait();
			return user;
		}

		static string Add(TestServer server, int ownerId, TimelineSchema schema, string deviceName, params TimelineActivity[] activities)
		{
			var timeline = new Timeline { OwnerId = ownerId, Schema = schema, DeviceName = deviceName, Activities = activities };
			return server.Services.GetRequiredService<ITimelineService>().SaveTimelineAsync(timeline, default).Result.TimelineKey;
		}

		static TimelineActivity Tag(int hour, string name) => new(Day.AddHours(hour), Day.AddHours(hour + 1), name, null);

		static HttpStatusCode Merge(HttpClient client, string key) => client.PostAsync("ui-api/my-timelines/merge?timelineKey=" + Uri.EscapeDataString(key), null).Result.StatusCode;

		/// <summary>
		/// Reduces a listed row to owner, device, schema and the two action flags, so one tuple
		/// comparison checks them all.
		/// </summary>
		static (string, string, string, bool, bool) Row(JToken row) => ((string)row["displayName"], (string)row["deviceDisplayName"], (string)row["schemaName"], (bool)row["canMerge"], (bool)row["canDelete"]);
	}
}
