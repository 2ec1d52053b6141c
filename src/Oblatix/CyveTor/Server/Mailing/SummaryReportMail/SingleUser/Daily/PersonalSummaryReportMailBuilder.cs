/*
 * Assembles the model for one user's periodic summary report mail. Get loads the user, a settings
 * snapshot and the productivity assignments, then lets MailPeriod fix the current and previous
 * periods. It reads the personal report over both periods and builds the section models from that
 * one report. Labels come from the supplied translation, and the subject, title and subtitle come
 * from GetMailingPeriodTranslation. Deep links come from GetUrls, which points each one at the
 * current period.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public class PersonalSummaryReportMailBuilder
{
    private readonly Shared.AppSettings.GlobalAppSettings _appSettings;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly IUserDatabase _userDatabase;
    private readonly string _dateFormat;
    private readonly PersonalReportReader _personalReportReader;

    /// <summary>
    /// The dependencies are stored as given. The date format for link query values is fixed here to
    /// year-month-day with dashes, for example 2024-03-05.
    /// </summary>
    public PersonalSummaryReportMailBuilder(Shared.AppSettings.GlobalAppSettings appSettings, ProductivityAssignmentsReader productivityAssignmentsReader, IUserDatabase userDatabase, PersonalReportReader personalReportReader)
    {
        _appSettings = appSettings;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _userDatabase = userDatabase;
        _personalReportReader = personalReportReader;
        _dateFormat = "yyyy-MM-dd";
    }

    /// <summary>
    /// Returns null when the user does not exist or no personal report can be read for the periods;
    /// callers get no mail model in either case.
    /// </summary>
    public async Task<PersonalSummaryReportMailModel?> Get(DateOnly currentDate, int userId, MailReportPeriod period, bool forceCurrentPeriod, Translation translation, CancellationToken cancellationToken)
    {
        // The user is looked up first, so an unknown id returns null before settings, assignments
        // or the report are read.
        ServerUser? user = await _userDatabase.GetUserAsync(userId, cancellationToken).ConfigureAwait(false);
        if (user == null) return null;

        // This one snapshot supplies the first day of week, the workplace flag and the decimal
        // separator for the whole build. The links read their own snapshots in GetUrl.
        var snapshot = _appSettings.GetSnapshot();
        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // MailPeriod works out the current and previous periods from currentDate, the configured
        // first day of the week and forceCurrentPeriod; the same first day of week is used again
        // below for the weekly subtitle so both agree.
        var mailPeriod = new MailPeriod(period, currentDate, snapshot.GetGeneralFirstDayOfWeek(), forceCurrentPeriod);
        // The query spans from the start of the previous period to eight days past the end of the
        // current one, so one read covers both compared periods and the days just after the
        // current one, such as leave starting right after it.
        var databaseInterval = new Interval<DateOnly>(mailPeriod.Previous.Start, mailPeriod.Current.End.AddDays(8));
        // The reader is given the current date, both compared periods and the wider query
        // interval, so it can keep the comparison ranges separate from the extra trailing days.
        var personalReport = await _personalReportReader.GetAsync(userId, currentDate, mailPeriod.Current, mailPeriod.Previous, databaseInterval, cancellationToken).ConfigureAwait(false);
        // If the referenced report is not available, we cannot calculate the comparison
        if (personalReport == null)
            return null;

        // The comparison data feeds two sections: the comparison model, and the work status model
        // through its current and previous ranges.
        var comparisonData = personalReport.GetComparisonData();

        // Leave is included only for the periods ReportMailLeaveHelper allows; otherwise
        // upcomingLeave stays null.
        var upcomingLeave = ReportMailLeaveHelper.IncludeLeaveInReport(mailPeriod.ReportPeriod) ? PersonalReportMailLeaveModel.Create(personalReport.GetUpcomingUserLeave()) : null;
        // Whether workplaces are enabled and whether any productivity is defined are passed in
        // with the data. The comparison model gets both flags.
        var mailComparison = PersonalReportMailComparisonModel.Create(comparisonData, snapshot.GetWorkplaceEnabled(), productivityAssignments.IsProductivityDefined, translation);
        var boundaryTimesViolations = PersonalReportStartEndViolationsModel.Create(personalReport.GetStartEndViolations(), translation);
        var categoriesComparison = personalReport.GetCategoriesComparison();
        var personalReportWorkStatus = PersonalReportWorkStatusModel.Create(comparisonData.CurrentComparisonRange.WorkStatus, comparisonData.PreviousComparisonRange.WorkStatus);
        // Work time violations are formatted with the decimal separator configured in the
        // settings, not with a culture default.
        var workTimeViolations = PersonalReportWorkTimeViolationsModel.Create(personalReport.GetWorkTimeViolations(), snapshot.GetDisplayDecimalSeparator());
        // Categories stay null when the report has no category comparison.
        var categories = categoriesComparison == null ? null : PersonalReportReportMailCategoriesModel.Create(categoriesComparison);
        // The same first day of week used for MailPeriod is passed again here, so the weekly
        // subtitle uses the same week boundaries.
        var mailingPeriodTranslation = GetMailingPeriodTranslation(mailPeriod, currentDate, snapshot.GetGeneralFirstDayOfWeek(), translation);

        // The arguments are positional and all strings. Swapping two lines still compiles but
        // shows the wrong labels, so the order must match the model's constructor. The period
        // texts are the only entries not looked up by key here.
        var personalRangeReportMailTranslations = new PersonalReportMailTranslationsModel(
            translation.Translate("myDashboard.overtimeBalance"),
            translation.Translate("weekly"),
            translation.Translate("monthly"),
            mailingPeriodTranslation.CurrentPeriodText,
            mailingPeriodTranslation.PreviousPeriodText,
            translation.Translate("summaryReportMail.leave"),
            translation.Translate("summaryReportMail.noUpcomingLeave"),
            translation.Translate("summaryReportMail.noCategories"),
            translation.Translate("summaryReportMail.top3Categories"),
            translation.Translate("summaryReportMail.startEndViolations"),
            translation.Translate("summaryReportMail.workTimeViolations"),
            translation.Translate("summaryReportMail.workStatus"),
            translation.Translate("summaryReportMail.actualWorkTime"),
            translation.Translate("summaryReportMail.expectedWorkTime"),
            translation.Translate("summaryReportMail.difference"),
            translation.Translate("summaryReportMail.lateArrivalTitle"),
            translation.Translate("summaryReportMail.earlyLeaveTitle"),
            translation.Translate("summaryReportMail.missingData"),
            translation.Translate("summaryReportMail.atWork"),
            translation.Translate("emailMessage.totalWorkHours")
        );

        // The display name, links, labels and section models are bundled here. Upcoming leave and
        // categories may be null.
        var personalReportMailData = new PersonalReportMailDataModel(
            user.DisplayName,
            GetUrls(mailPeriod.Current, userId),
            personalRangeReportMailTranslations,
            upcomingLeave,
            mailComparison,
            boundaryTimesViolations,
            workTimeViolations,
            personalReportWorkStatus,
            categories);

        // The requested period is passed through unchanged, while the texts above are chosen from
        // mailPeriod.ReportPeriod.
        return new PersonalSummaryReportMailModel(
            mailingPeriodTranslation.Subject,
            mailingPeriodTranslation.Title,
            mailingPeriodTranslation.Subtitle,
            period,
            personalReportMailData,
            translation);
    }

    /// <summary>
    /// Every link targets the current period of the mail, never the previous one.
    /// </summary>
    private PersonalReportMailUrlsModel GetUrls(Interval<DateOnly> currentInterval, int userId)
    {
        // Each of the nine links is built from the same interval and user id through GetUrl. They
        // differ only in page route.
        string? leaveUrl = GetLeaveUrl(currentInterval, userId);
        string? startEndUrl = GetStartEndUrl(currentInterval, userId);
        string? overtimeUrl = GetOvertimeUrl(currentInterval, userId);

        string? attendanceUrl = GetAttendanceUrl(currentInterval, userId);
        string? workplacesUrl = GetWorkplacesUrl(currentInterval, userId);
        string? productivityUrl = GetProductivityUrl(currentInterval, userId);
        string? activeTimeUrl = GetActiveTimeUrl(currentInterval, userId);
        string? categoriesUrl = GetCategoriesUrl(currentInterval, userId);
        string? totalHoursUrl = GetTotalHoursUrl(currentInterval, userId);

        // All parameters are nullable strings, so the argument order is what ties each link to its
        // section.
        return new PersonalReportMailUrlsModel(leaveUrl, startEndUrl, overtimeUrl, attendanceUrl, workplacesUrl, productivityUrl, activeTimeUrl, categoriesUrl, totalHoursUrl);
    }

    /// <summary>
    /// Builds an absolute link of the form base + "/private" + route, followed by the period and
    /// the user filter as query values. Every route passed in starts with "/", so the path gets
    /// exactly one slash at each join.
    /// </summary>
    private string GetUrl(string pageRoute, Interval<DateOnly> currentInterval, int userId)
    {
        // The settings snapshot is read for every link, so each URL uses the server address
        // current at that moment.
        string baseUrl = _appSettings.GetSnapshot().GetActualServerUrl().TrimEnd('/');
        // Trailing slashes are trimmed from the server URL first. For example, a server URL ending
        // in "/", route "/teams/overtime" and user 42 give
        // ".../private/teams/overtime?groupBy=2&from=<start>&to=<end>&userIds=42". Both dates use
        // _dateFormat.
        return $"{baseUrl}/private{pageRoute}?groupBy=2&from={currentInterval.Start.ToString(_dateFormat)}&to={currentInterval.End.ToString(_dateFormat)}&userIds={userId}";
    }

    private string GetWorkplacesUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/workplaces", currentInterval, userId);
    }

    private string GetAttendanceUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/attendance", currentInterval, userId);
    }

    private string GetProductivityUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/productivity", currentInterval, userId);
    }

    private string GetCategoriesUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/categories", currentInterval, userId);
    }
    
    private string GetOvertimeUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/overtime", currentInterval, userId);
    }
    
    private string GetStartEndUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/startEnd", currentInterval, userId);
    }

    private string GetLeaveUrl(Interval<DateOnly> currentInterval, int userId)
    {
        // The leave link is the only one whose route lies under "/leave" rather than "/teams".
        return GetUrl("/leave/leave", currentInterval, userId);
    }
    
    private string GetActiveTimeUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/active-time", currentInterval, userId);
    }
    
    private string GetTotalHoursUrl(Interval<DateOnly> currentInterval, int userId)
    {
        return GetUrl("/teams/totalHours", currentInterval, userId);
    }

    /// <summary>
    /// Holds the period-dependent texts. Subject, Title and Subtitle go to the mail model, and the
    /// two period texts go into the translations model.
    /// </summary>
    private record MailPeriodTranslations(string Subject, string Title, string Subtitle, string CurrentPeriodText, string PreviousPeriodText);

    /// <summary>
    /// Builds subject, title, subtitle and the labels for the two compared periods. Only Weekly,
    /// Monthly and Annual are handled; any other value throws ArgumentOutOfRangeException.
    /// </summary>
    private static MailPeriodTranslations GetMailingPeriodTranslation(MailPeriod mailPeriod, DateOnly date, DayOfWeek firstDayOfWeek, ITranslation translation)
    {
        // The text set is chosen from the period resolved by MailPeriod. The subtitle is computed
        // from the date passed in, which Get supplies as currentDate.
        return mailPeriod.ReportPeriod switch
        {
            MailReportPeriod.Weekly => new MailPeriodTranslations(
                Subject: translation.Translate("emailMessage.weeklyReport"),    
                Title: translation.Translate("emailMessage.weeklyReportFor"),
                Subtitle: date.WeekStart(firstDayOfWeek).ToString("O") + " - " + date.WeekEnd(firstDayOfWeek).ToString("O") + " ",
                CurrentPeriodText: translation.Translate("emailMessage.thisWeek"),
                PreviousPeriodText: translation.Translate("emailMessage.previousWeek")
            ),

            MailReportPeriod.Monthly => new MailPeriodTranslations(
                Subject: translation.Translate("emailMessage.monthlyReport"),
                Title: translation.Translate("emailMessage.monthlyReportFor"),
                Subtitle: date.ToString("Y"),
                CurrentPeriodText: translation.Translate("emailMessage.thisMonth"),
                PreviousPeriodText: translation.Translate("emailMessage.previousMonth")
            ),

            MailReportPeriod.Annual => new MailPeriodTranslations(
                Subject: translation.Translate("emailMessage.annualReport"),
                Title: translation.Translate("emailMessage.annualReportFor"),
                Subtitle: date.ToString("yyyy"),
                CurrentPeriodText: translation.Translate("emailMessage.thisYear"),
                PreviousPeriodText: translation.Translate("emailMessage.previousYear")
            ),
            _ => throw new ArgumentOutOfRangeException(nameof(mailPeriod))
        };
    }
}
