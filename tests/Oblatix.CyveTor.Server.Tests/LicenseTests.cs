/*
 * Checks the licence API and types. It covers signing in as the administrator given on the command
 * line, storing a trial or a name and key, the check endpoint, and the rights needed to see or
 * store a licence. It also checks LicenseKey's text round trip and how LicenseInfoProvider pairs a
 * stored key with the service store's answer. On this server a stored name and key gets no
 * validation, so the key is written but reading the licence answers NoContent.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Server.Tests
{
	public class LicenseTests
	{
		[Fact]
		public void FirstAdministratorSignsInWithThePasswordOnly()
		{
			using var server = new TestServer(null, "--admin-user", "admin", "--admin-password", "secret1");
			var wrong = server.Client.PostAsJsonAsync("ui-api/sign-in", new { userName = "admin", password = "wrong" }).Result;
			Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
			// A failed sign-in sets no cookie. The right password with an unknown user also fails,
			// and the licence endpoint needs a signed-in user.
			Assert.False(wrong.Headers.Contains("Set-Cookie"));
			Assert.Equal(HttpStatusCode.Unauthorized, server.Client.PostAsJsonAsync("ui-api/sign-in", new { userName = "nobody", password = "secret1" }).Result.StatusCode);
			Assert.Equal(HttpStatusCode.Unauthorized, server.Client.GetAsync("ui-api/license").Result.StatusCode);

			var admin = server.SignIn("admin", "secret1");
			Assert.Equal(HttpStatusCode.OK, admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" }).Result.StatusCode);
		}

		[Fact]
		public void StoredTrialIsShownAndRefusedKeyIsNot()
		{
			using var server = new TestServer();
			server.AddUser("admin", administrator: true);
			var admin = server.SignIn("admin");
			// NoContent means there is no licence to show, since nothing is stored yet.
			Assert.Equal(HttpStatusCode.NoContent, admin.GetAsync("ui-api/license").Result.StatusCode);

			admin.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" }).Result.EnsureSuccessStatusCode();
			var trial = JObject.Parse(admin.GetStringAsync("ui-api/license").Result);
			Assert.Equal("trial", (string)trial["licenseType"]);
			Assert.Equal(LicenseInfo.Default.Options.Sequence, (int?)trial["quantity"]);

			admin.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "name", licenseKey = "key" }).Result.EnsureSuccessStatusCode();
			// The name and key are stored as one "name/key" string in settings/global.json under
			// the data directory.
			Assert.Contains("\"License\": \"name/key\"", File.ReadAllText(Path.Combine(server.DataDir, "settings", "global.json")));
			Assert.Equal(HttpStatusCode.NoContent, admin.GetAsync("ui-api/license").Result.StatusCode);
		}

		[Fact]
		public void CheckReportsTheRefusedKeyAsInvalid()
		{
			using var server = new TestServer();
			server.AddUser("admin", administrator: true);
			// The name in the query has spaces around it (%20). The refused key still comes back
			// with the error text "Invalid".
			var check = JObject.Parse(server.SignIn("admin").GetStringAsync("ui-api/license/check?licenseName=%20name%20&licenseKey=key").Result);
			Assert.Equal("Invalid", (string)check["errorMessage"]);
		}

		[Fact]
		public void UserWithoutEditSettingsGetsNothingAndMayNotStore()
		{
			using var server = new TestServer();
			server.AddUser("user");
			var user = server.SignIn("user");
			Assert.Equal(HttpStatusCode.NoContent, user.GetAsync("ui-api/license").Result.StatusCode);
			var check = JObject.Parse(user.GetStringAsync("ui-api/license/check?licenseName=a&licenseKey=b").Result);
			// Without the right, the check answers an object whose properties are all null, and
			// storing is forbidden without writing any settings file.
			Assert.All(check.Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
			Assert.Equal(HttpStatusCode.Forbidden, user.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" }).Result.StatusCode);
			Assert.False(File.Exists(Path.Combine(server.DataDir, "settings", "global.json")));
		}

		[Fact]
		public void LicenseKeyParsesWhatItSerializes()
		{
			Assert.Null(LicenseKey.Parse(null));
			Assert.Null(LicenseKey.Parse("  "));
			Assert.Equal(LicenseType.None, LicenseKey.Parse("Free key").Kind);
			Assert.Equal("Free key", LicenseKey.Empty.Serialize());
			// Create trims both parts before joining them with a slash, and an empty key
			// serializes to an empty string. Empty serializes to "Free key", which parses back to
			// kind None. Null or blank text parses to null.
			var key = LicenseKey.Create(" name ", " key ");
			Assert.Equal("name/key", key.Serialize());
			Assert.Equal(key, LicenseKey.Parse(key.Serialize()));
			Assert.Equal("", LicenseKey.Create("name", "").Serialize());
		}

		[Fact]
		public void ProviderGivesTheServiceAnswerForAStoredKey()
		{
			using var server = new TestServer();
			new LicenseWriter(server.Settings).StoreLicenseKeyAsync(LicenseKey.Create("name", "key"), default).Wait();
			var validation = new LicenseValidation(true, null, 5, "hash");
			// AcceptingStore returns the validation only for "name" and "key", so equality here
			// shows the provider splits the stored string into those two parts.
			Assert.Equal(new LicenseInfo(LicenseKey.Create("name", "key"), validation), new LicenseInfoProvider(server.Settings, new AcceptingStore(validation)).GetLicense());
		}

		class AcceptingStore(LicenseValidation validation) : IServiceStore
		{
			public LicenseValidation GetLicense(string key, string secret) => key == "name" && secret == "key" ? validation : null;
		}
	}
}
