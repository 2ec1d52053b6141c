/*
 * Starts and stops the server. Initialize prepares the working directory, settings and folders,
 * builds the service container, runs the startup services and then sets up the web host and starts
 * it when asked. Stop runs in reverse: web host stop, dispose, startup services, then profiler,
 * each step logged and isolated so one failure does not skip the rest. Initialize may run only
 * once, since the container it stores is its guard.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Oblatix.CyveTor;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Logging.LogEntries;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell
{
	public class WebHostController
	{
		public WebHostController([NotNull] GlobalAppSettings appSettings, [NotNull] FileLoggerWriter fileLoggerWriter, [NotNull] Func<TimeSpan> getAppTime)
		{
			_appSettings = appSettings;
			_fileLoggerWriter = fileLoggerWriter;
			_getAppTime = getAppTime;
		}
		public void Stop([NotNull] string reason)
		{
			try
			{
				using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
				{
					ExecuteAndLogError(() =>
					{
						// Without a web host there is nothing to stop, so only the reason is
						// logged.
						if (_webHost == null)
						{
							ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
							return;
						}

						_webHost.Stop(reason);
					});

					ExecuteAndLogError(() =>
					{
						// Clearing _webHost only after Dispose means a host that is not
						// IDisposable stays referenced.
						if (_webHost is IDisposable webHostDisposable)
						{
							webHostDisposable.Dispose();
							_webHost = null;
						}
					});

					ExecuteAndLogError(() =>
					{
						// The services get one minute to stop, and the wait itself is cut off
						// after three minutes; a cut-off throws OperationCanceledException, which
						// ExecuteAndLogError logs.
						var cancellationTokenSource = new CancellationTokenSource();
						cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
						_startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
					});
				}
				// The profiler stops outside the profiling task scope so that task closes first.
				ExecuteAndLogError(() =>
				{
					ProfilerController.Stop(_getAppTime);
				});
			}
			finally
			{
				// Printed even when a step above throws out of the try.
				ConsoleWriter.Info("CyveTor Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
			}
		}
		/// <summary>
		/// Catches and logs any exception from action so the next step of Stop still runs.
		/// </summary>
		private void ExecuteAndLogError([InstantHandle][NotNull] Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
		/// <summary>
		/// Returns the web host's URL when start is true and Start reports success, otherwise null.
		/// </summary>
		public string Initialize<TStartup>([NotNull] ServerStartupArguments startupArguments, [CanBeNull] Assembly[] additionalControllerAssemblies, bool start) where TStartup: class
		{
			// _serviceProvider is set only once the container is built, so a failure before that
			// point lets Initialize be called again.
			if (_serviceProvider != null)
			{
				throw new InvalidOperationException("Already initialized.");
			}
			// Relative paths resolve against the main assembly's folder, not the folder the
			// process was launched from.
			Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				WindowsServiceHelper.Initialize(_appSettings);
			}
			FileServer.Initialize(_appSettings);
			var appSettingsSnapshot = _appSettings.GetSnapshot();
			EnsureDirectoryExists(appSettingsSnapshot.DataDir());
			EnsureDirectoryExists(appSettingsSnapshot.LogsDir());
			try
			{
				Console.WriteLine("CyveTor Server " + SystemInfo.Current.ApplicationVersionString + " started.");
				// Default provider names are set before the container is configured, which reads
				// them.
				StorageConfigurationStartupService.DefaultProviderName = "SQLite";
				ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

				_serviceProvider = AutofacConfiguratorFactory
					.Create(_appSettings, startupArguments)
					.Configure();
				_startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
				// Startup services run to completion synchronously before the web host is
				// requested.
				_startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
				
				_webHost = _serviceProvider.GetRequiredService<IWebHost>();
				_webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
				return start && _webHost.Start() ? _webHost.Url : null;
			}
			finally
			{
				// Runs whether setup succeeded or threw, so these details reach the log either
				// way.
				ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
				ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

				// The empty property pattern matches only a non-null date.
				if (appSettingsSnapshot.MinActivityDate() is { } minActivityDate)
				{
					ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
				}
			}
		}
		/// <summary>
		/// The Windows service's start: the command line's initialize-and-start.
		/// </summary>
		public void Start(CancellationToken cancellationToken)
		{
			// The token is checked only here and is not passed into Initialize.
			cancellationToken.ThrowIfCancellationRequested();
			Initialize<Startup>(new ServerStartupArguments(Environment.GetCommandLineArgs().Skip(1).ToArray()), null, true);
		}
		/// <summary>
		/// Only writes the stop entry to the log; it stops nothing.
		/// </summary>
		public void Shutdown()
		{
			ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
		}
		/// <summary>
		/// Directory.Exists returns false for null, so a null path reaches CreateDirectory, which
		/// throws.
		/// </summary>
		static void EnsureDirectoryExists([CanBeNull] string path)
		{
			if (!Directory.Exists(path))
			{
				Console.WriteLine("Creating directory: {0}", path);
				Directory.CreateDirectory(path);
			}
		}
		[NotNull]
		readonly GlobalAppSettings _appSettings;
		[NotNull]
		readonly FileLoggerWriter _fileLoggerWriter;
		[NotNull]
		readonly Func<TimeSpan> _getAppTime;
		/// <summary>
		/// Stays null until Initialize has built the container.
		/// </summary>
		[CanBeNull]
		IServiceProvider _serviceProvider;
		[CanBeNull]
		IWebHost _webHost;
		[CanBeNull]
		StartupServiceController _startupServiceController;
	}
}
