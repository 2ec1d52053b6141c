/*
 * Checks the personal summary mail in three parts: the builder's weekly and annual mail for a user
 * with settings, timelines and a leave; the period arithmetic of MailPeriod; and the comparison
 * model's texts and "better" flags. xUnit makes a new instance for each test, so each test gets
 * its own server, which is disposed after it. The translation comes from the server's cache and is
 * passed to the builder and the model.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Tests
{
	public sealed class MailingTests : IDisposable
	{
		readonly TestServer _server = new();

		public void Dispose() => _server.Dispose();

		Translation Translation => _server.Services.GetRequiredService<TranslationCache>().GetTranslationAsync().Result;

		[Fact]
		public async Task BuilderMakesTheWeeklyAndAnnualMailOfAUserWithData()
		{
			var ann = _server.AddUser("ann").UserId;
			var carl = _server.AddUser("carl").UserId;
			// Eight expected hours a day with office hours from nine to five. The application code
			// counts as productive, the tag dev maps to category Dev, and workplaces are enabled.
			_server.SetSetting("WorkTime", new { ExpectedHoursPerDay = 8, StartTime = "09:00", EndTime = "17:00" });
			_server.SetSetting("Productivity.Applications", new { code = "Productive" });
			_server.SetSetting("Categories", new[] { new { Id = 1, Name = "Dev", Color = "red", Tags = new[] { "dev" } } });
			_server.SetSetting("Workplaces.Enabled", true);
			_server.SetSetting("General.ServerUrl", "https://cyvetor.example/");
			_server.AddTimeline(ann, TimelineSchema.ComputerUsage, "05 09:00 17:00 Active Office", "10 09:00 18:00 Active Remote", "11 09:30 16:00 Active Office");
			_server.AddTimeline(ann, TimelineSchema.Applications, "10 09:00 11:00 w code");
			_server.AddTimeline(ann, TimelineSchema.Tags, "10 10:00 12:00 dev");
			var type = await _server.Services.GetRequiredService<LeaveTypeDatabase>().GetAnnualLeaveType(default);
			await _server.Services.GetRequiredService<LeaveDatabase>().SaveAsync(Leave.CreateNew(ann, type.Id, new(2025, 3, 18), new(2025, 3, 19), LeaveApprovalStatus.ApprovalNotRequired, null), default);
			var builder = _server.Services.GetRequiredService<PersonalSummaryReportMailBuilder>();
			var sunday = new DateOnly(2025, 3, 16);

			// A Sunday that ends the week makes the current period the whole Monday-to-Sunday week
			// ending on it.
			var mail = await builder.Get(sunday, ann, MailReportPeriod.Weekly, false, Translation, default);

			Assert.Equal(("Your weekly report", "Weekly report for", "2025-03-10 - 2025-03-16 ", "ann"), (mail.Subject, mail.Title, mail.Subtitle, mail.UserRangeData.UserName));
			var data = mail.UserRangeData;
			var comparison = data.Comparison;
			// Remote share worked through: 9h remote out of 15.5h active is 58%.
			Assert.Equal(new PersonalReportComparisonMailModel("-24.5h", "100%", "Between 09:00 and 10:00", "100%", "58% (remote)"), comparison.Today);
			Assert.Equal(new PersonalReportComparisonMailModel("-16h", "-", "-", "100%", "0% (remote)"), comparison.PreviousWorkDay);
			Assert.Equal((true, true, false, false, false), (comparison.IsProductivityDefined, comparison.IsWorkplaceDefined, comparison.IsCurrentOvertimeBetter, comparison.IsCurrentProductivityBetter, comparison.IsCurrentActiveTimeBetter));
			Assert.Equal(new PersonalReportStartEndViolationsModel("2025-03-11", "2025-03-11"), data.StartEndViolations);
			// Only two activity rows fall inside the week, 9h and 6.5h, which make 15.5h. Five
			// workdays of 8h make 40h, giving -24.5h.
			Assert.Equal(new PersonalReportWorkTimeViolationsModel("15.5h", "40h", "-24.5h"), data.WorkTimeViolations);
			Assert.Equal(new PersonalReportWorkStatusSingle(2, 0, 3), data.WorkStatus.Current);
			Assert.Equal(["Dev 100"], data.Categories.Current.Select(c => $"{c.Name} {c.UsagePct}"));
			Assert.Empty(data.Categories.Previous);
			// The leave after the week is shown as upcoming, with its dates in the long date
			// format.
			Assert.Equal((true, "Annual leave", $"{new DateOnly(2025, 3, 18):D} - {new DateOnly(2025, 3, 19):D}"), (data.UpcomingLeave.HasLeave, data.UpcomingLeave.Name, data.UpcomingLeave.Dates));
			// The overtime link spans the mail's current period and filters by the user's id.
			Assert.Equal("https://cyvetor.example/private/teams/overtime?groupBy=2&from=2025-03-10&to=2025-03-16&userIds=" + ann, data.Urls.OvertimeUrl);
			Assert.Equal(("This week", "Previous week"), (data.Translations.CurrentPeriod, data.Translations.PreviousPeriod));
			Assert.Equal(["chevron-left.png", "chevron-right.png", "logo.png"], mail.Attachments.Select(a => a.FileName));

			var midweek = await builder.Get(new DateOnly(2025, 3, 12), ann, MailReportPeriod.Weekly, false, Translation, default);
			// Midweek, the subtitle still names the whole week, but the link ends at the given
			// day.
			Assert.Equal(("2025-03-10 - 2025-03-16 ", "https://cyvetor.example/private/teams/overtime?groupBy=2&from=2025-03-10&to=2025-03-12&userIds=" + ann), (midweek.Subtitle, midweek.UserRangeData.Urls.OvertimeUrl));
			var annual = await builder.Get(new DateOnly(2025, 12, 31), ann, MailReportPeriod.Annual, false, Translation, default);
			// The annual mail's subtitle is just the year, and it has no upcoming leave.
			Assert.Equal(("Your annual report", "2025", null), (annual.Subject, annual.Subtitle, annual.UserRangeData.UpcomingLeave));
			// The builder returns null for an unknown user id and for carl, who has no data, even
			// when forced. An undefined period value throws ArgumentOutOfRangeException.
			Assert.Null(await builder.Get(sunday, 999, MailReportPeriod.Weekly, false, Translation, default));
			Assert.Null(await builder.Get(sunday, carl, MailReportPeriod.Monthly, true, Translation, default));
			await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => builder.Get(sunday, ann, (MailReportPeriod)3, false, Translation, default));
		}

		[Theory]
		[InlineData(MailReportPeriod.Weekly, "2025-06-04", false, "2025-06-02 2025-06-04 2025-05-26 2025-06-01")]
		[InlineData(MailReportPeriod.Weekly, "2025-06-04", true, "2025-06-01 2025-06-07 2025-05-25 2025-05-31", DayOfWeek.Sunday)]
		[InlineData(MailReportPeriod.Monthly, "2025-03-12", false, "2025-03-01 2025-03-12 2025-02-01 2025-02-28")]
		[InlineData(MailReportPeriod.Annual, "2025-03-12", true, "2025-01-01 2025-12-31 2024-01-01 2024-12-31")]
		public void MailPeriodIsTheDatesPeriodEndingAtTheDateUnlessForced(MailReportPeriod period, string date, bool force, string expected, DayOfWeek firstDay = DayOfWeek.Monday)
		{
			// Unless forced, the current period runs from its start up to the date, and the
			// previous one is the whole period before it. Forced takes the whole current period.
			// Weeks start on firstDay, so a Sunday start moves both weeks back by one day.
			var p = new MailPeriod(period, DateOnly.Parse(date), firstDay, force);

			Assert.Equal(expected, $"{p.Current.Start:O} {p.Current.End:O} {p.Previous.Start:O} {p.Previous.End:O}");
		}

		[Fact]
		public void ComparisonShowsDashesAndNoBetterFlagWithoutData()
		{
			// One hour of overtime, 80% productivity and 50% active time, with no start-hour or
			// remote data. The missing fields and the null previous range all show as dashes.
			var range = new PersonalReportComparisonRange(new(3600), 80, null, 50, null, new(0, 0), 0, new(1, 0, 0));

			var model = PersonalReportMailComparisonModel.Create(new PersonalReportComparison(range, null), false, false, Translation);

			Assert.Equal(new PersonalReportComparisonMailModel("1h", "80%", "-", "50%", "-"), model.Today);
			Assert.Equal(new PersonalReportComparisonMailModel("-", "-", "-", "-", "-"), model.PreviousWorkDay);
			Assert.Equal((false, false, false), (model.IsCurrentOvertimeBetter, model.IsCurrentProductivityBetter, model.IsCurrentActiveTimeBetter));
			// Against a previous range with zero overtime and 60% active time, only overtime
			// counts as better. Productivity is equal, and the current active time is lower.
			var better = PersonalReportMailComparisonModel.Create(new PersonalReportComparison(range, range with { Overtime = TimeSpanSeconds.Zero, ActivePct = 60 }), true, true, Translation);
			Assert.Equal((true, false, false), (better.IsCurrentOvertimeBetter, better.IsCurrentProductivityBetter, better.IsCurrentActiveTimeBetter));
		}
	}
}
