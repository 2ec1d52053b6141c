/*
 * Checks how the server starts and runs. Real processes are launched through dotnet and stopped by
 * a Unix signal. The in-process TestServer is used to check data-protection keys and Application
 * Insights sampling. The two static ciphers are tested directly. ReadUntil scans ServerProcess
 * output line by line. The cipher tests reload the shared static key and IV, which the other tests
 * rely on.
 */
using System.Xml.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.AppInsights;

namespace Oblatix.CyveTor.Server.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartServesAndStopsOnSignal()
		{
			// The data directory is a child of a fresh temp directory, and ServerProcess passes it
			// relative to that parent.
			var dataDir = Path.Combine(Directory.CreateTempSubdirectory("cyvetor-").FullName, "data");
			// Two starts on one directory, stopped by INT and then by TERM, check both signals.
			// The single key file at the end shows that the first key is reused.
			for (var start = 0; start < 2; start++)
			{
				using var server = new ServerProcess(dataDir);
				Assert.Matches(@"^CyveTor Server [\d.]+ started\.$", ReadUntil(server, "CyveTor Server"));
				var url = ReadUntil(server, "Listening on ").Substring("Listening on ".Length);
				using (var client = new HttpClient())
				{
					// The root path has no handler, so a 404 shows that the listener answers.
					Assert.Equal(System.Net.HttpStatusCode.NotFound, client.GetAsync(url + "/").Result.StatusCode);
				}
				Assert.Contains(" stopped.", server.SignalAndReadRest(start == 0 ? "INT" : "TERM"));
			}
			var log = string.Concat(Directory.GetFiles(Path.Combine(dataDir, "logs")).Select(File.ReadAllText));
			Assert.Contains("Interactive: ", log);
			Assert.Contains("Host environment type: Console", log);
			Assert.Contains("Application stopped.", log);
			Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "keys")));
		}

		[Fact]
		public void JsonConsoleOptionWritesOneJsonObjectALine()
		{
			using var server = new ServerProcess(Directory.CreateTempSubdirectory("cyvetor-").FullName, "--json-console");
			// Skips any lines that come before the first JSON object.
			var line = ReadUntil(server, "{");
			Assert.Equal("Info", (string)JObject.Parse(line)["entryType"]);
			Assert.StartsWith("Listening on http://127.0.0.1:", (string)JObject.Parse(line)["entry"]);
			var stopped = server.SignalAndReadRest("TERM").Trim();
			Assert.EndsWith("stopped.", (string)JObject.Parse(stopped)["entry"]);
		}

		[Fact]
		public void DataProtectionKeyIsStoredEncryptedAndReadBack()
		{
			string dataDir;
			using (var server = new TestServer())
			{
				dataDir = server.DataDir;
			}
			var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "keys")));
			Assert.StartsWith("key-", Path.GetFileName(keyFile));
			// The key file must not hold the key XML as plain text.
			Assert.DoesNotContain("<key", File.ReadAllText(keyFile));

			using (new TestServer(dataDir))
			{
			}
			// A second start reads the existing key instead of adding one.
			Assert.Equal(keyFile, Assert.Single(Directory.GetFiles(Path.Combine(dataDir, "keys"))));

			// Three bytes cannot be read as a key, so the next start logs the failure and the file
			// is gone from the keys directory.
			File.WriteAllBytes(keyFile, [1, 2, 3]);
			using (var server = new TestServer(dataDir))
			{
				Assert.Contains("Key load failed", server.ReadLog());
			}
			Assert.DoesNotContain(keyFile, Directory.GetFiles(Path.Combine(dataDir, "keys")));
		}

		[Fact]
		public void SamplingSettingsSwitchSamplingOn()
		{
			// Command-line switches fill the sampling section; without them, no sampling is
			// logged.
			using (var server = new TestServer(null, "--AppInsightsSamplingSettings:Percentage", "50", "--AppInsightsSamplingSettings:ExcludedCategories:0", "Microsoft.AspNetCore"))
			{
				Assert.Contains("Sampling enabled: {\"Percentage\":50.0,\"ExcludedTypes\":null,\"ExcludedCategories\":[\"Microsoft.AspNetCore\"]", server.ReadLog());
			}
			using (var server = new TestServer())
			{
				Assert.DoesNotContain("Sampling enabled", server.ReadLog());
			}
		}

		[Fact]
		public void SamplingProcessorPinsExcludedCategoriesAndSeverities()
		{
			var next = new CollectingProcessor();
			// The lower-case, longer category still matches "Microsoft.AspNetCore", so matching
			// ignores case and accepts prefixes. Excluded categories and severities from Error up
			// keep a sampling percentage of 100.
			var processor = new ExtendedSamplingTelemetryProcessor(next, ["Microsoft.AspNetCore"], SeverityLevel.Error);
			var category = new EventTelemetry("e");
			category.Properties["CategoryName"] = "microsoft.aspnetcore.hosting";
			var otherCategory = new EventTelemetry("e");
			otherCategory.Properties["CategoryName"] = "Oblatix";
			var critical = new TraceTelemetry("t", SeverityLevel.Critical);
			var warning = new TraceTelemetry("t", SeverityLevel.Warning);

			foreach (var item in new ITelemetry[] { category, otherCategory, critical, warning })
			{
				processor.Process(item);
			}

			// Every item reaches the next processor; sampling only sets their percentages here.
			Assert.Equal(4, next.Items.Count);
			Assert.Equal(100, ((ISupportSampling)category).SamplingPercentage);
			Assert.Equal(100, ((ISupportSampling)critical).SamplingPercentage);
			Assert.NotEqual(100, ((ISupportSampling)otherCategory).SamplingPercentage);
			Assert.NotEqual(100, ((ISupportSampling)warning).SamplingPercentage);
		}

		[Fact]
		public void XmlCipherRoundTripsAndRefusesAnotherKey()
		{
			KeyMaterialSetup.LoadKey();
			KeyMaterialSetup.LoadIv();
			var element = new XElement("key", new XAttribute("id", "1"), "secret");
			var encrypted = XmlCipher.Encrypt(element);

			Assert.Equal(element.ToString(), XmlCipher.Decrypt(encrypted).ToString());
			try
			{
				// Another key must fail to decrypt. The finally block restores the shared key for
				// the other tests.
				XmlCipher.SetKey(new byte[32]);
				Assert.ThrowsAny<Exception>(() => XmlCipher.Decrypt(encrypted));
			}
			finally
			{
				KeyMaterialSetup.LoadKey();
			}
		}

		[Fact]
		public void TripleDesCipherNeedsItsKeyThenRoundTrips()
		{
			// Clears the private static key by reflection to reach the state before any key is
			// loaded.
			var keyField = typeof(TripleDesCipher).GetField("_key", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			keyField.SetValue(null, null);
			Assert.Throws<InvalidOperationException>(() => TripleDesCipher.Encrypt("secret"));

			KeyMaterialSetup.LoadKey();
			KeyMaterialSetup.LoadIv();
			var encrypted = TripleDesCipher.Encrypt("secret");
			Assert.NotEqual("secret", encrypted);
			Assert.Equal("secret", TripleDesCipher.Decrypt(encrypted));
		}

		static string ReadUntil(ServerProcess server, string prefix)
		{
			string line;
			// A null line means the process closed its output. The loop then ends with
			// EndOfStreamException instead of spinning.
			while (!(line = server.ReadLine() ?? throw new EndOfStreamException()).StartsWith(prefix))
			{
			}
			return line;
		}

		/// <summary>
		/// Records every item the sampling processor forwards.
		/// </summary>
		class CollectingProcessor : ITelemetryProcessor
		{
			public List<ITelemetry> Items { get; } = [];

			public void Process(ITelemetry item) => Items.Add(item);
		}
	}
}
