/*
 * Sits in the telemetry processor chain ahead of sampling. It sets SamplingPercentage to 100 on
 * sampling-capable items that are traces at or above a minimum severity, or that carry a
 * CategoryName starting with a configured prefix. It then hands every item, marked or not, to the
 * next processor.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Linq;


namespace Oblatix.CyveTor.Server.AppInsights
{
  public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
  {
    private readonly ITelemetryProcessor _next;
    private readonly string[] _excludedCategories;
    private readonly SeverityLevel? _excludedMinSeverityLevel;



    public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[] excludedCategories, SeverityLevel? excludedMinSeverityLevel)
    {
      _next = next ?? throw new ArgumentNullException(nameof(next));
      _excludedCategories = excludedCategories;
      _excludedMinSeverityLevel = excludedMinSeverityLevel;
    }



    public void Process(ITelemetry telemetry)
    {
      if (telemetry is ISupportSampling sample)
      {
        // Items that don't implement ISupportSampling are passed on untouched.
        if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
        {
          sample.SamplingPercentage = 100;
        }
      }

      // Forwarding happens in every case, so items this processor leaves alone still reach
      // sampling.
      _next.Process(telemetry);
    }



    private bool IsExcludedSeverityLevel(ITelemetry telemetry)
    {
      // Only TraceTelemetry is checked, and the enum order decides the comparison: with Error as
      // the minimum, Critical qualifies and Warning does not.
      if (_excludedMinSeverityLevel != null && telemetry is TraceTelemetry trace && trace.SeverityLevel >= _excludedMinSeverityLevel)
      {
        return true;
      }

      return false;
    }



    private bool IsExcludedCategory(ITelemetry telemetry)
    {
      // A null or empty list turns this check off.
      if (_excludedCategories?.Any() == true && telemetry is ISupportProperties properties)
      {
        if (properties.Properties.TryGetValue("CategoryName", out var categoryName))
        {
          if (!string.IsNullOrWhiteSpace(categoryName))
          {
            // The prefix test ignores case, so "microsoft.aspnetcore" matches
            // "Microsoft.AspNetCore.Diagnostics.ExceptionHandlerMiddleware".
            if (_excludedCategories.Any(it => categoryName.StartsWith(it, StringComparison.OrdinalIgnoreCase)))
            {
              return true;
            }
          }
        }
      }

      return false;
    }
  }
}
