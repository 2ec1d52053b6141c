/*
 * Builds and runs an ASP.NET Core host on Kestrel. Its services resolve from a child scope of the
 * given Autofac scope, and its configuration and logging come from the program's settings and file
 * logger. Initialize must run before Start. Start blocks until the host has started, then replaces
 * Url with the address the server actually bound. Stop and Dispose do nothing when Initialize
 * never ran.
 */
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Web
{
	/// <summary>
	/// ASP.NET Core on Kestrel; its services live in a child scope of the program's container.
	/// </summary>
	public class KestrelWebHost : IWebHost, IDisposable
	{
		public KestrelWebHost([NotNull] ILifetimeScope lifetimeScope, [NotNull] GlobalAppSettings appSettings)
		{
			_lifetimeScope = lifetimeScope;
			_appSettings = appSettings;
			// Takes the "urls" setting, else a loopback default; the same value is later passed to
			// UseUrls.
			Url = appSettings.Configuration["urls"] ?? "http://127.0.0.1:5000";
		}

		public string Url { get; private set; }

		public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
		{
			_host = new HostBuilder()
				.UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_lifetimeScope))
				.ConfigureAppConfiguration(configuration => configuration.AddConfiguration(_appSettings.Configuration))
				.ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
				.ConfigureWebHost(web => web
					.UseKestrel()
					.UseUrls(Url)
					.UseStartup<TStartup>()
					.ConfigureServices(services =>
					{
						var mvc = services.AddControllers().AddApplicationPart(MainAssembly.Current);
						// With a null array, only the main assembly's controllers are added.
						foreach (var assembly in additionalControllerAssemblies ?? [])
						{
							mvc.AddApplicationPart(assembly);
						}
					}))
				.Build();
		}

		public bool Start()
		{
			_host.StartAsync().GetAwaiter().GetResult();
			// If the server reports no address, the configured Url is kept.
			Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? Url;
			return true;
		}

		public void Stop(string reason)
		{
			ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
			_host?.StopAsync().GetAwaiter().GetResult();
		}

		public void Dispose()
		{
			_host?.Dispose();
		}

		readonly ILifetimeScope _lifetimeScope;
		readonly GlobalAppSettings _appSettings;
		IHost _host;
	}
}
