using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.CyveTor.Server.Tests
{
	/// <summary>
	/// Starts the server as Program does, on 127.0.0.1 with a free port and a temporary data
	/// directory; Services is a container built as the program builds it, on the same data directory.
	/// </summary>
	public sealed class TestServer : IDisposable
	{
		public TestServer(string dataDir = null, params string[] args)
		{
			DataDir = dataDir ?? Directory.CreateTempSubdirectory("cyvetor-").FullName;
			var arguments = new ServerStartupArguments(["--urls", "http://127.0.0.1:0", "--data-dir", DataDir, .. args]);
			Settings = new GlobalAppSettings(arguments);
			ApplicationLog.Writer = new FileLoggerWriter(Settings.GetSnapshot().LogsDir());
			_controller = new WebHostController(Settings, ApplicationLog.Writer, () => TimeSpan.Zero);
			KeyMaterialSetup.LoadKey();
			KeyMaterialSetup.LoadIv();
			Url = _controller.Initialize<Startup>(arguments, null, true).TrimEnd('/');
			Services = AutofacConfiguratorFactory.Create(Settings, arguments).Configure();
			Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
		}

		public string DataDir { get; }
		public GlobalAppSettings Settings { get; }
		public string Url { get; }
		public IServiceProvider Services { get; }
		public HttpClient Client { get; }

		/// <summary>
		/// Adds a built-in user through the program's stores; an administrator when asked.
		/// </summary>
		public ServerUser AddUser(string userName, string password = "password", bool administrator = false)
		{
			var user = ServerUser.CreateNew(CyveTorAuthenticationModule.UserType, userName, userName, userName);
			user.Password = Services.GetRequiredService<PasswordHasher>().HashPassword(password);
			user = Services.GetRequiredService<IUserDatabase>().SaveAsync(user, default).Result;
			if (administrator)
			{
				Services.GetRequiredService<ServerRoleDatabase>().AddAdministratorAsync(user.UserId, default).Wait();
			}
			return user;
		}

		/// <summary>
		/// A client with the cookie of the user, signed in through the sign-in endpoint.
		/// </summary>
		public HttpClient SignIn(string userName, string password = "password")
		{
			var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };
			client.PostAsJsonAsync("ui-api/sign-in", new { userName, password }).Result.EnsureSuccessStatusCode();
			return client;
		}

		/// <summary>
		/// A lifetime scope of the program's container that runs as the user, with the user's
		/// server roles, as a request of that user does.
		/// </summary>
		public ILifetimeScope ScopeFor(ServerUser user)
		{
			var scope = Services.GetRequiredService<ILifetimeScope>().BeginLifetimeScope();
			var token = scope.Resolve<AuthorizationReader>().CreateAuthorizationTokenAsync(AuthorizationUser.Create(user), default).Result;
			scope.Resolve<IUserContextScopeFactory>().Create(new UserContext(user, token, null));
			return scope;
		}

		public void SetSetting(string path, object value)
		{
			using var updater = Settings.GetUpdaterForGlobalScopeAsync(default).Result;
			updater.Set(path, value);
			updater.CommitAsync(default).Wait();
		}

		/// <summary>
		/// Activities "day-of-March start end name [group]"; the first one's text names the device.
		/// </summary>
		public void AddTimeline(int userId, TimelineSchema schema, params string[] activities)
		{
			var items = activities.Select(a => a.Split(' ')).Select(a => new TimelineActivity(DateTime.Parse($"2025-03-{a[0]}T{a[1]}"), DateTime.Parse($"2025-03-{a[0]}T{a[2]}"), a[3], a.ElementAtOrDefault(4)));
			Services.GetRequiredService<ITimelineService>().SaveTimelineAsync(new Timeline { OwnerId = userId, Schema = schema, DeviceName = activities[0], Activities = items.ToArray() }, default).Wait();
		}

		public string ReadLog()
		{
			return string.Concat(Directory.GetFiles(Settings.GetSnapshot().LogsDir()).Select(File.ReadAllText));
		}

		public void Dispose()
		{
			Client.Dispose();
			_controller.Stop("test finished");
			_controller.Shutdown();
		}

		readonly WebHostController _controller;
	}

	/// <summary>
	/// The server as its own process, as a user starts it.
	/// </summary>
	public sealed class ServerProcess : IDisposable
	{
		public ServerProcess(string dataDir, params string[] args)
		{
			// The data directory is given relative to the directory of the start.
			var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(dataDir) };
			foreach (var arg in new[] { typeof(Program).Assembly.Location, "--urls", "http://127.0.0.1:0", "--data-dir", Path.GetFileName(dataDir) }.Concat(args))
			{
				info.ArgumentList.Add(arg);
			}
			_process = Process.Start(info);
		}

		public string ReadLine()
		{
			var line = _process.StandardOutput.ReadLineAsync();
			return line.Wait(TimeSpan.FromSeconds(60)) ? line.Result : throw new TimeoutException("No output from the server.");
		}

		public string SignalAndReadRest(string signal)
		{
			Process.Start("kill", ["-" + signal, _process.Id.ToString()]).WaitForExit();
			var rest = _process.StandardOutput.ReadToEndAsync();
			return rest.Wait(TimeSpan.FromSeconds(60)) ? rest.Result : throw new TimeoutException("The server did not stop.");
		}

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill();
			}
			_process.Dispose();
		}

		readonly Process _process;
	}
}
