/*
 * Formats one optional personal report comparison range into the five display strings of a daily
 * summary mail, using a dash wherever a value is missing.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

using System;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.TranslationServices;

public record PersonalReportComparisonMailModel(string Overtime, string ProductivityPercentage, string MostProductive, string ActivePercentage,
                                               string RemotePercentage)
{
   /// <summary>
   /// A null range yields dashes in all five fields; otherwise each field is formatted on its own.
   /// </summary>
   public static PersonalReportComparisonMailModel Create(PersonalReportComparisonRange? day, ITranslation translation)
   {
      if (day == null)
      {
         return new PersonalReportComparisonMailModel("-", "-", "-", "-", "-");
      }


      // Overtime is shown in hours rounded to two decimals, so 1.51 hours becomes "1.51h".
      string? overtime = Math.Round(day.Overtime.TotalHours, 2) + "h";
      // A missing productivity value shows as a dash.
      string? productivityPercentage = day.ProductivityPct != null ? day.ProductivityPct + "%" : "-";
      string mostProductive = day.MostProductive ?? "-";
      string? activePercentage = day.ActivePct + "%";
      // Remote share is followed by the translated remote label in parentheses; no workplace data
      // gives a dash.
      var remotePercentage = day.Workplace != null ? day.Workplace?.RemotePct + "% (" + translation.Translate("summaryReportMail.remote") + ")" : "-";
      return new PersonalReportComparisonMailModel(overtime, productivityPercentage, mostProductive, activePercentage, remotePercentage);
   }
}
