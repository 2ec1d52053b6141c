/*
 * Adds extended Application Insights sampling to the default telemetry sink when the bound
 * sampling settings hold a percentage from 0 to 100. An optional processor marks chosen log
 * categories and severities for full retention, and the standard sampling processor runs after it.
 * It reads services from ApplicationServices, so it must run after the service provider is built.
 */
using System.Linq;
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;


namespace Oblatix.CyveTor.Server.AppInsights
{
  public static class AppInsightsConfigurationExtensions
  {
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
      // some hack. We have to disable adaptive sampling in application settings and configure extended sampling here.

      var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;
      // A null Percentage fails this pattern, and so does a value such as 150, and then the chain
      // is left unchanged.
      if (settings.Percentage is >= 0 and <= 100)
      {
        var builder = app.ApplicationServices.GetService<TelemetryConfiguration>().DefaultTelemetrySink.TelemetryProcessorChainBuilder;

        // Added before sampling so it comes earlier in the chain and marks items before the
        // sampling processor gets them.
        if (settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
        {
          builder.Use(it => new ExtendedSamplingTelemetryProcessor(it, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
        }

        // ["Request","Exception"] becomes "Request,Exception", and null leaves no types excluded.
        var excludedTypes = settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes);

        // Build() installs the chain, and the processors added above take effect only then.
        builder.UseSampling(settings.Percentage.Value, excludedTypes: excludedTypes).Build();

        var log = app.ApplicationServices.GetService<ILoggerFactory>().CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

        log.LogInformation("Sampling enabled: " + settings.ToJson());
      }

      return app;
    }
  }
}
