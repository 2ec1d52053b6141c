/*
 * Runs the server as a Windows service by forwarding service start and stop to WebHostController.
 * Start runs on a worker task so the service manager gets a quick answer; errors from start and
 * stop are only logged, and a failure while logging is ignored.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Host.WindowsService;
using Oblatix.CyveTor.Shared.Logging;

namespace Server.Shell
{
	[SupportedOSPlatform("windows")]
	public class WebHostService : ServiceBase
	{
		public WebHostService([NotNull] WebHostController webHostController)
		{
			_webHostController = webHostController;
			ServiceName = WindowsServiceHelper.ServiceName;
		}
		protected override void OnStart(string[] args)
		{
			// Errors in this task are logged but never reach the service manager, so the service
			// still reports started.
			Task.Run(() =>
			{
				try
				{
					_webHostController.Start(_cancellationTokenSource.Token);
				}
				catch (Exception exception)
				{
					LogError(exception);
				}
			});
		}
		protected override void OnStop()
		{
			try
			{
				// Cancelling first makes a Start that has not begun yet throw at its token check
				// instead of initializing after the stop.
				_cancellationTokenSource.Cancel();
				_webHostController.Stop("Windows service stop command received");
			}
			catch (Exception exception)
			{
				LogError(exception);
			}
		}
		/// <summary>
		/// Swallows logging failures so an error handler can never throw.
		/// </summary>
		void LogError([NotNull] Exception exception)
		{
			try
			{
				ApplicationLog.WriteError(exception);
			}
			catch (Exception)
			{
			}
		}
		[NotNull]
		readonly WebHostController _webHostController;
		[NotNull]
		readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
	}
}
