using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.StartupServices
{
	/// <summary>
	/// A service that runs from the start of the server to its stop.
	/// </summary>
	public interface IStartupService
	{
		Task StartAsync(CancellationToken cancellationToken);

		Task StopAsync(CancellationToken cancellationToken);
	}

	public class StartupServiceController
	{
		public StartupServiceController([NotNull] IEnumerable<IStartupService> services)
		{
			_services = services.ToArray();
		}

		public async Task StartAllServicesAsync(CancellationToken cancellationToken)
		{
			foreach (var service in _services)
			{
				await service.StartAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Stops the services in reverse order; one that fails or passes the timeout is logged and
		/// the rest still stop.
		/// </summary>
		public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			foreach (var service in _services.Reverse())
			{
				try
				{
					await service.StopAsync(cancellationToken).WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
				}
				catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
				{
					ApplicationLog.WriteError(ex);
				}
			}
		}

		readonly IStartupService[] _services;
	}
}
