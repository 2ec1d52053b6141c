/*
 * Builds the view model for a daily personal report mail that compares the current range with the
 * previous one. It translates the section titles, converts each range through
 * PersonalReportComparisonMailModel.Create and derives three flags telling whether the current
 * value exceeds the previous one.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportMailComparisonModel(
    string OvertimeTitle,
    string ProductivityTitle,
    string MostProductiveTitle,
    string ActiveTitle,
    string WorkplaceTitle,
    PersonalReportComparisonMailModel? Today,
    PersonalReportComparisonMailModel? PreviousWorkDay,
    bool IsProductivityDefined,
    bool IsWorkplaceDefined,
    bool IsCurrentOvertimeBetter,
    bool IsCurrentProductivityBetter,
    bool IsCurrentActiveTimeBetter)
{
    /// <summary>
    /// The workplace and productivity flags are passed through unchanged. Only the three comparison
    /// flags are computed here.
    /// </summary>
    public static PersonalReportMailComparisonModel Create(
        PersonalReportComparison dayComparison,
        bool isWorkplaceDefined,
        bool isProductivityDefined,
        ITranslation translation)
    {
        var overtimeTitle = translation.Translate("summaryReportMail.overtime");
        var productivityTitle = translation.Translate("summaryReportMail.productive");
        var mostProductiveTitle = translation.Translate("summaryReportMail.mostProductive");
        var activeTitle = translation.Translate("summaryReportMail.active");
        var workplaceTitle = translation.Translate("summaryReportMail.workplace");

        // Both ranges go through the same translation instance, so both days use one language.
        var todayReportModel =
            PersonalReportComparisonMailModel.Create(dayComparison.CurrentComparisonRange, translation);
        var previousDayReportModel =
            PersonalReportComparisonMailModel.Create(dayComparison.PreviousComparisonRange, translation);

        return new PersonalReportMailComparisonModel(
            overtimeTitle,
            productivityTitle,
            mostProductiveTitle,
            activeTitle,
            workplaceTitle,
            todayReportModel,
            previousDayReportModel,
            isProductivityDefined,
            isWorkplaceDefined,
            dayComparison.CurrentComparisonRange?.Overtime > dayComparison.PreviousComparisonRange?.Overtime,
            dayComparison.CurrentComparisonRange?.ProductivityPct >
            dayComparison.PreviousComparisonRange?.ProductivityPct,
            dayComparison.CurrentComparisonRange?.ActivePct > dayComparison.PreviousComparisonRange?.ActivePct);
    }
}
