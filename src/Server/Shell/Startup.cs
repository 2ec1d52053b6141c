/*
 * Sets up the ASP.NET Core services and request pipeline: controllers with an API exception
 * filter, the authentication module, data protection whose keys are kept by a file-based XML
 * repository, and Application Insights with its sampling settings bound from configuration. The
 * pipeline serves static files only when FileServer.RootDir exists. It then routes, authenticates
 * and authorizes before the controllers and the authentication module's endpoints run.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.AppInsights;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Server.Shell
{
	public class Startup
	{
		public Startup([NotNull] IConfiguration configuration)
		{
			_configuration = configuration;
		}

		public void ConfigureServices([NotNull] IServiceCollection services)
		{
			services.AddControllers(options => options.Filters.Add<ApiExceptionFilter>());
			CyveTorAuthenticationModule.ConfigureServices(services);
			services.AddDataProtection();
			// The key repository is built from the container when the options are resolved, so the
			// settings snapshot and logger factory it takes must already be registered as
			// services.
			services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(provider => new ConfigureOptions<KeyManagementOptions>(options =>
				options.XmlRepository = new FileXmlKeyRepository(provider.GetRequiredService<IGlobalAppSettingsSnapshot>(), provider.GetRequiredService<ILoggerFactory>())));

			// Adaptive sampling is off: ConfigureAppInsights sets up the sampling.
			services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions { EnableAdaptiveSampling = false, ConnectionString = _configuration["ApplicationInsights:ConnectionString"] });
			services.Configure<AppInsightsSamplingSettings>(_configuration.GetSection(nameof(AppInsightsSamplingSettings)));
		}

		public void Configure([NotNull] IApplicationBuilder app)
		{
			app.ConfigureAppInsights();
			if (Directory.Exists(FileServer.RootDir))
			{
				app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootDir) });
			}
			app.UseRouting();
			// Authentication has to come after routing and before authorization, so that
			// authorization sees the signed-in user and the chosen endpoint's requirements.
			app.UseAuthentication();
			app.UseAuthorization();
			app.UseEndpoints(endpoints =>
			{
				endpoints.MapControllers();
				CyveTorAuthenticationModule.MapEndpoints(endpoints);
			});
		}

		[NotNull]
		readonly IConfiguration _configuration;
	}
}
