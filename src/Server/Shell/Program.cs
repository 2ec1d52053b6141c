/*
 * Starts the server process. It parses the startup arguments, sets up console output, settings and
 * file logging, builds the web host controller, and loads key material before any hosting begins.
 * Under a Windows service host, the service runner takes over the controller and Main returns.
 * Otherwise Main initializes the web host, then blocks until Ctrl+C or SIGTERM supplies a stop
 * reason, and finally stops and shuts down the controller in that order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Oblatix.CyveTor.Shared.Logging;

namespace Server.Shell
{
	public static class Program
	{
		public static void Main([NotNull] string[] args)
		{
			var appTime = Stopwatch.StartNew();
			var arguments = new ServerStartupArguments(args);
			if (arguments.JsonConsole)
			{
				ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
			}
			var appSettings = new GlobalAppSettings(arguments);
			var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
			ApplicationLog.Writer = fileLoggerWriter;
			var webHostController = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);
			KeyMaterialSetup.LoadKey();
			KeyMaterialSetup.LoadIv();

			if (OperatingSystem.IsWindows() && HostEnvironment.Type == HostEnvironmentType.WindowsService)
			{
				ServiceBase.Run(new WebHostService(webHostController));
				return;
			}

			var stopReason = new TaskCompletionSource<string>();
			// Setting Cancel to true keeps the runtime from ending the process at once, so the
			// blocked wait below can finish with an orderly stop. TrySetResult lets only the first
			// signal set the reason.
			using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopReason.TrySetResult("Ctrl+C"); });
			using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopReason.TrySetResult("SIGTERM"); });

			var url = webHostController.Initialize<Startup>(arguments, null, true);
			ConsoleWriter.Info("Listening on " + url);

			webHostController.Stop(stopReason.Task.GetAwaiter().GetResult());
			webHostController.Shutdown();
		}
	}
}
