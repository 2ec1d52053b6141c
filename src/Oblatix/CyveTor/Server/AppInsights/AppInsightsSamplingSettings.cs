/*
 * Bound options for ConfigureAppInsights, holding the sampling rate, the types excluded from it,
 * and the categories and severity kept in full.
 */
using Microsoft.ApplicationInsights.DataContracts;


namespace Oblatix.CyveTor.Server.AppInsights
{
  public class AppInsightsSamplingSettings
  {
    /// <summary>
    /// Null or outside 0 to 100 skips all sampling setup.
    /// </summary>
    public double? Percentage { get; set; }
    public string[] ExcludedTypes { get; set; }



    /// <summary>
    ///  Example: "Microsoft.AspNetCore.Diagnostics.ExceptionHandlerMiddleware"
    /// </summary>
    public string[] ExcludedCategories { get; set; }



    /// <summary>
    /// Example: SeverityLevel.Error
    /// </summary>
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
  }
}
