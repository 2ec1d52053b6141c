/*
 * Exercises the reporting of the server end to end. The constructor seeds two users, settings for
 * work time, productivity and categories, March 2025 timelines and annual leave, all through the
 * program's own services. Each test then reads figures over HTTP or straight from the report
 * readers. Send and Post call the ui-request endpoint with a fixed client time of noon on 12
 * March. Figures flattens chosen JSON paths into one space-separated string, so a single assertion
 * checks many values.
 */
using System.Net;
using System.Net.Http.Json;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Tests
{
	/// <summary>
	/// Ann works since Wed 5 March 2025 (8 h expected, 9:00 to 17:00); "today" is Wed 12 March.
	/// </summary>
	public sealed class ReportingTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own server and data
		/// directory, which Dispose stops.
		/// </summary>
		readonly TestServer _server = new();
		readonly ServerUser _ann, _bob;

		public ReportingTests()
		{
			_ann = _server.AddUser("ann");
			_bob = _server.AddUser("bob");
			_server.SetSetting("WorkTime", new { ExpectedHoursPerDay = 8, StartTime = "09:00", EndTime = "17:00" });
			_server.SetSetting("Productivity.Applications", new { code = "Productive", game = "Unproductive" });
			_server.SetSetting("Categories", new[] { new { Id = 1, Name = "Dev", Color = "red", Tags = new[] { "dev" } }, new { Id = 2, Name = "Meet", Color = "blue", Tags = new[] { "meet" } } });
			// Each activity reads "day start end name [group]". Ann's day 10 spans 09:00 to 18:00
			// with an hour's gap, which gives a day duration of 32400 s over 8 h of activity. Day
			// 6 has no data, which makes it her missing-data day.
			_server.AddTimeline(_ann.UserId, TimelineSchema.ComputerUsage, "05 09:00 17:00 Active", "07 09:00 18:00 Active", "10 09:00 12:00 Active Office", "10 13:00 18:00 Active Office", "11 09:30 16:00 Active Remote", "12 09:00 11:00 Active");
			// Productive code and unproductive game give 50 % today (1 h each) and 100 % on 11
			// March. In the month, 3 of 4 application hours are productive, hence 75.
			_server.AddTimeline(_ann.UserId, TimelineSchema.Applications, "11 09:30 11:30 w code", "12 09:00 10:00 w code", "12 10:00 11:00 w game");
			// Dev has 2 h and Meet 1 h, which gives the 67/33 split. The 3 h of tags, taken from
			// day 10's 32400 s, leave 21600 s untagged.
			_server.AddTimeline(_ann.UserId, TimelineSchema.Tags, "10 10:00 12:00 dev", "10 12:00 13:00 meet");
			_server.AddTimeline(_bob.UserId, TimelineSchema.ComputerUsage, "10 10:00 14:00 Active");
			// Bob's leave covers 12 March, so he counts as on leave in the team dashboard. Ann's
			// leave lies ahead of "today", and the expectations show it as upcoming.
			AddLeave(_ann, 14, 17);
			AddLeave(_bob, 12, 13);
		}

		public void Dispose() => _server.Dispose();

		void AddLeave(ServerUser user, int from, int to)
		{
			// Blocks on the async stores. The annual leave type is looked up so that the saved
			// leave refers to an existing type id.
			var type = _server.Services.GetRequiredService<LeaveTypeDatabase>().GetAnnualLeaveType(default).Result;
			_server.Services.GetRequiredService<LeaveDatabase>().SaveAsync(Leave.CreateNew(user.UserId, type.Id, new(2025, 3, from), new(2025, 3, to), LeaveApprovalStatus.ApprovalNotRequired, null), default).Wait();
		}

		static HttpResponseMessage Send(HttpClient client, string request, object body)
		{
			var message = new HttpRequestMessage(HttpMethod.Post, "ui-api/ui-request/" + request) { Content = JsonContent.Create(body) };
			// Pins "today" to 12 March at noon whatever the real date is; every expected figure
			// below depends on it.
			message.Headers.Add("X-Client-Time", "2025-03-12T12:00:00");
			return client.SendAsync(message).Result;
		}

		static JObject Post(HttpClient client, string request, object body)
		{
			var response = Send(client, request, body);
			// Fails on any status but 200 before parsing, so tests that expect other statuses call
			// Send instead.
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			return JObject.Parse(response.Content.ReadAsStringAsync().Result);
		}

		/// <summary>
		/// A missing token and a JSON null both render as "null", so the comparison string cannot
		/// tell them apart.
		/// </summary>
		static string Figures(JToken token, params string[] names) => string.Join(" ", names.Select(n => token.SelectToken(n) is { Type: not JTokenType.Null } t ? t.ToString() : "null"));

		[Fact]
		public void PersonalDashboardComputesTheUsersFigures()
		{
			var dashboard = Post(_server.SignIn("ann"), "GetPersonalDashboardRequest", new { date = "2025-03-12" });

			var today = dashboard["todayData"];
			// Today's 7200 s is 09:00 to 11:00. The weekly -1800 is day 10's +3600 (a 9 h span)
			// plus day 11's -5400 (6.5 h), with today left out. The monthly -27000 adds day 6's
			// missing -28800 and day 7's +3600 to those.
			Assert.Equal("7200 28800 50 100 -1800 -27000 Annual leave", Figures(today, "workTime.workTime", "workTime.expectedWorkTime", "productivity.productivityPctToday", "productivity.productivityPctPreviousWorkDay",
				"overtimeBalance.weeklyOvertimeBalance", "overtimeBalance.monthlyOvertimeBalance", "leave.name"));
			var month = dashboard["monthlyComparisonData"]["currentMonth"];
			// Office time is 8 h on day 10 against 6.5 h remote on day 11, which gives 55/45.
			// activePct 97 is 33.5 h active out of 34.5 h of spans. The at-work days are 5, 7, 10,
			// 11 and 12, and day 6 is missing.
			Assert.Equal("-27000 75 Between 09:00 and 10:00 97 55 45 1 2 1 5 0 1 Dev 67 Meet 33", Figures(month, "overtime", "productivityPct", "mostProductive", "activePct", "workplace.officePct", "workplace.remotePct",
				"startEndViolations.startTimeViolationDays", "startEndViolations.endTimeViolationDays", "workTimeViolationDays", "workStatus.atWorkDays", "workStatus.onLeaveDays", "workStatus.missingDataDays",
				"topCategories[0].name", "topCategories[0].usagePct", "topCategories[1].name", "topCategories[1].usagePct"));
			// February has no data, so the previous month gives nulls, not zeros, for percentages
			// and lists.
			Assert.Equal("null null null null", Figures(dashboard["monthlyComparisonData"]["previousMonth"], "productivityPct", "mostProductive", "workplace", "topCategories"));

			var untagged = dashboard["untaggedTimeData"]["days"].Single(d => (string)d["date"] == "2025-03-10");
			Assert.Equal("32400 21600", Figures(untagged, "computerUsageDayDuration", "untaggedTime"));
			var history = dashboard["workHistoryData"];
			// Day 1 is before Ann's first activity and day 6 has no data. Day 10 reaches 8 h, day
			// 11 falls short, day 14 is leave and day 20 lies after today.
			Assert.Equal(["NotInsideFirstActiveTime", "Unknown", "ExpectedWorktimeAchieved", "ExpectedWorktimeNotAchieved", "Leave", "NoStatus"],
				new[] { 1, 6, 10, 11, 14, 20 }.Select(d => (string)history["days"].Single(h => (string)h["date"] == $"2025-03-{d:00}")["type"]));
			// weeks[10] is the week of 10 March, ten weeks after the week that holds 1 January.
			Assert.Equal("2025-01-01 2025-03-31 2025-03-10 2025-03-16 False", Figures(history, "from", "to", "weeks[10].from", "weeks[10].to", "weeks[10].goalAchieved"));

			_server.AddUser("carl");
			// A user without timelines gets a dashboard in which every top-level section is null.
			Assert.All(Post(_server.SignIn("carl"), "GetPersonalDashboardRequest", new { date = "2025-03-12" }).Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
		}

		[Fact]
		public void TeamDashboardComputesTheTeamsFiguresForWhomTheCallerMayView()
		{
			// The administrator may view the team. Carl has no role, and at the end of the test he
			// gets an all-null dashboard.
			_server.AddUser("boss", administrator: true);
			_server.AddUser("carl");
			var team = _server.Services.GetRequiredService<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new(_ann.UserId), new(_bob.UserId)] }, default).Result;
			var request = new { currentPeriodFrom = "2025-03-01", currentPeriodTo = "2025-03-31", previousPeriodFrom = "2025-02-01", previousPeriodTo = "2025-02-28", teamId = team.Id, userIds = Array.Empty<string>() };

			var dashboard = Post(_server.SignIn("boss"), "GetTeamDashboardRequest", request);

			// Bob has no workplace group or applications, so the office/remote split and
			// productivity stay at Ann's 55/45 and 75.
			Assert.Equal("5 75 -70200 8 131400 3360 True 55 45 97", Figures(dashboard["periodicalComparisonData"]["currentPeriod"], "workDays", "productivityPct", "overtime", "expectedWorkDays", "workTime", "expectedWorkTime",
				"isWorkTimeExpected", "workplace.officePct", "workplace.remotePct", "activePct"));
			// February 2025 has 20 weekdays and no data, so work days and overtime are 0 and the
			// workplace split is null.
			Assert.Equal("0 0 20 null", Figures(dashboard["periodicalComparisonData"]["previousPeriod"], "workDays", "overtime", "expectedWorkDays", "workplace"));
			// Bob's 10:00 to 14:00 counts once as late and once as early. Ann is late once, on 11
			// March.
			Assert.Equal("ann 1 2 bob 1 1", Figures(dashboard, "startEndViolations[0].displayName", "startEndViolations[0].lateArrivals", "startEndViolations[0].earlyLeaves", "startEndViolations[1].displayName",
				"startEndViolations[1].lateArrivals", "startEndViolations[1].earlyLeaves"));
			Assert.Equal("bob 1 43200 ann 1 27000", Figures(dashboard, "workTimeViolations[0].displayName", "workTimeViolations[0].violations", "workTimeViolations[0].difference", "workTimeViolations[1].displayName",
				"workTimeViolations[1].violations", "workTimeViolations[1].difference"));
			// Only Bob's leave covers 12 March, so he is the single user on leave.
			Assert.Equal("Annual leave", (string)dashboard["usersOnLeave"].Single()["leaveName"]);
			Assert.StartsWith("bob - returns on ", (string)dashboard["usersOnLeave"][0]["description"]);
			Assert.Equal("ann 1 bob 1", Figures(dashboard, "usersMissingData[0].displayName", "usersMissingData[0].days", "usersMissingData[1].displayName", "usersMissingData[1].days"));
			// totalTime is written as hours and minutes: 2:00 for Dev's 2 h and 1:00 for Meet's 1
			// h.
			Assert.Equal("Dev 67 2:00 Meet 33 1:00", Figures(dashboard, "top3Categories[0].name", "top3Categories[0].usagePct", "top3Categories[0].totalTime", "top3Categories[1].name", "top3Categories[1].usagePct", "top3Categories[1].totalTime"));
			// Ann's leave from 14 March is the only leave still ahead.
			Assert.Equal("ann Annual leave", Figures(dashboard["upcomingLeaves"].Single(), "displayName", "leaveName"));

			Assert.All(Post(_server.SignIn("carl"), "GetTeamDashboardRequest", request).Properties(), p => Assert.Equal(JTokenType.Null, p.Value.Type));
		}

		[Fact]
		public void DaySummaryFollowsWorkTimeSettingsAndLeave()
		{
			// Makes Friday 7 March work-free and Sunday 9 March a work day, and gives Bob 4 h a
			// day from 10:00.
			_server.SetSetting("WorkTime.WorkFreeDays", new[] { new { Date = "2025-03-07", Name = "Holiday" } });
			_server.SetSetting("WorkTime.AdditionalWorkDays", new[] { new { Date = "2025-03-09", Name = "Sunday shift" } });
			_server.SetSetting("WorkTime.CustomWorkTime", new[] { new { UserId = _bob.UserId, ExpectedHoursPerDay = 4, StartTime = "10:00" } });
			// Resolves the reader as Ann, with her server roles, outside any HTTP request.
			var reader = _server.ScopeFor(_ann).Resolve<DayWorkSummaryReader>();
			// Grouped by user, days maps each user id to that user's summaries for 4 to 14 March.
			var days = reader.GetAsync(DayWorkSummaryQuery.GroupByUser(new(2025, 3, 4), new(2025, 3, 14)) with { Filter = new TimelineFilter([_ann.UserId, _bob.UserId]) }).Result;

			string Day(int user, int day) => days[user].Single(d => d.Date.Day == day) is var d
				? $"{d.ShouldBeAtWork} {d.ExpectedWorkTime.Seconds} {d.Overtime.Seconds} {d.ArrivedLate} {d.LeftEarly} {d.WorkTimeViolation} {d.IsWeekend} {d.IsWorkFreeDay} {d.LeaveType?.Name}"
				: null;
			// 4 March is before Ann's first activity, so nothing is expected of her that day.
			Assert.Equal("False 0 0 False False False False False ", Day(_ann.UserId, 4));
			// Day 11: 6.5 h against 8 h gives -5400, and 09:30 to 16:00 breaks the start, the end
			// and the duration.
			Assert.Equal("True 28800 -5400 True True True False False ", Day(_ann.UserId, 11));
			// On the work-free day, all 9 h of the 09:00 to 18:00 span count as overtime.
			Assert.Equal("False 0 32400 False False False False True ", Day(_ann.UserId, 7));
			Assert.Equal("False 0 0 False False False True False ", Day(_ann.UserId, 8));
			// The added Sunday is still a weekend but expects 8 h. Without data, it loses all
			// 28800 s.
			Assert.Equal("True 28800 -28800 False False False True False ", Day(_ann.UserId, 9));
			// A leave day expects nothing, even on a weekday.
			Assert.Equal("False 0 0 False False False False False Annual leave", Day(_ann.UserId, 14));
			// Bob's custom 4 h are met by 10:00 to 14:00, so there is no overtime and no late
			// arrival.
			Assert.Equal("True 14400 0 False False False False False ", Day(_bob.UserId, 10));
			Assert.Equal("False 0 0 False False False False False Annual leave", Day(_bob.UserId, 12));
		}

		[Fact]
		public void PersonalReportJudgesSpecialDaysAndShowsTheHourIn12HourFormat()
		{
			// A Saturday hour of work, judged together with the Sunday made a work day and the
			// 12-hour display.
			_server.AddTimeline(_ann.UserId, TimelineSchema.ComputerUsage, "08 10:00 11:00 Active");
			_server.SetSetting("WorkTime.AdditionalWorkDays", new[] { new { Date = "2025-03-09", Name = "Sunday shift" } });
			_server.SetSetting("Display.HourFormat", "H12");
			var today = new DateOnly(2025, 3, 12);
			var report = _server.ScopeFor(_ann).Resolve<PersonalReportReader>().GetAsync(_ann.UserId, today, Interval.Create(new DateOnly(2025, 3, 10), today), Interval.Create(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9)), Interval.Create(new DateOnly(2025, 1, 1), new DateOnly(2025, 3, 31)), default).Result;

			// Weekend work counts as achieved, while the added work day without data is Unknown.
			var types = report.GetWorkHistoryForTheLast3Months().Days.Where(d => d.Date.Day is 8 or 9 && d.Date.Month == 3).Select(d => d.Type);
			Assert.Equal([PersonalReportWorkHistoryType.ExpectedWorktimeAchieved, PersonalReportWorkHistoryType.Unknown], types);
			var comparison = report.GetComparisonData();
			// The same 09:00 to 10:00 hour as on the dashboard, now in 12-hour form.
			Assert.Equal("Between 9AM and 10AM", comparison.CurrentComparisonRange.MostProductive);
			// In the week of 3 to 9 March, days 6 and 9 miss 28800 each and days 7 and 8 add 3600
			// each, which gives -50400. That week has no application data, so productivity is
			// null.
			Assert.Equal((null, -50400, 2), (comparison.PreviousComparisonRange.ProductivityPct, comparison.PreviousComparisonRange.Overtime.Seconds, comparison.PreviousComparisonRange.WorkStatus.MissingDataDays));
			// Work time of 9 + 6.5 + 2 h is 63000 s, against 3 × 8 h = 86400 s expected, a
			// difference of -23400 s.
			Assert.Equal(new PersonalReportWorkTimeViolations(new(63000), new(86400), new(-23400)), report.GetWorkTimeViolations());
			Assert.Equal([new DateOnly(2025, 3, 11)], report.GetStartEndViolations().LateArrivalDays);
		}

		[Fact]
		public async Task TeamReportKeepsTheThreeWorstAndFindsTheNextLeave()
		{
			var today = new DateOnly(2025, 3, 12);
			// Work, active and span time all equal workHours, against 8 h expected from 09:00 to
			// 17:00. A start after 9 marks a late arrival.
			DayWorkSummary Day(int user, int day, int workHours, int start = 9, LeaveType leave = null) => new()
			{
				UserId = user, Date = new(2025, 3, day), WorkTime = new(workHours * 3600), ActiveTime = new(workHours * 3600), DayDuration = new(workHours * 3600),
				ExpectedWorkDayTime = new(8 * 3600), Start = new TimeOnly(start, 0), End = new TimeOnly(17, 0), ExpectedStart = new TimeOnly(9, 0), ExpectedEnd = new TimeOnly(17, 0),
				IsAfterFirstActivityTime = true, LeaveType = leave,
			};
			var type = new LeaveType(1, "Leave", null, "green");
			// Days with 0 hours and no leave are the missing-data candidates, and 12 March is
			// today.
			var summaries = new Dictionary<int, DayWorkSummary[]>
			{
				[1] = [Day(1, 10, 1, 10), Day(1, 11, 1, 10), Day(1, 12, 0, leave: type), Day(1, 25, 0, leave: type)],
				[2] = [Day(2, 10, 2, 11), Day(2, 11, 0), Day(2, 12, 0)],
				[3] = [Day(3, 10, 5, 12), Day(3, 11, 8), Day(3, 14, 0, leave: type)],
				[4] = [Day(4, 10, 7, 13), Day(4, 11, 8, 10), Day(4, 21, 0, leave: type)],
			};
			Leave Leave(int user, int from, int to) => new(user, user, 1, new(2025, 3, from), new(2025, 3, to), LeaveApprovalStatus.Approved, null, null);
			// Display names are u1 to u4, and the leaves match the leave days in the summaries.
			// Nulls fill the inputs this test does not use.
			var report = new TeamReport(Interval.Create(new DateOnly(2025, 3, 10), today), Interval.Create(new DateOnly(2025, 3, 3), new DateOnly(2025, 3, 9)), today, summaries, null, null,
				summaries.Keys.ToDictionary(k => k, k => "u" + k), [Leave(1, 12, 12), Leave(1, 25, 26), Leave(3, 14, 14), Leave(4, 21, 21)],
				await _server.Services.GetRequiredService<TranslationCache>().GetTranslationAsync(), null, null, null, _server.Settings.GetSnapshot());

			var summary = report.GetTeamReportSummary();
			// u4 is only 1 h short and drops out as the fourth. u2's expected 14 h is its 6 h
			// short on day 10 plus the 8 h of its empty day 11.
			Assert.Equal(["u1 2 14", "u2 1 14", "u3 1 3"], summary.WorkTimeViolations.Select(v => $"{v.DisplayName} {v.Violations} {v.Difference.Seconds / 3600}"));
			// u1 and u4 are late twice each, and u2 and u3 once each; only three rows are kept.
			Assert.Equal(["u1 2", "u4 2", "u2 1"], summary.StartEndViolations.Select(v => $"{v.DisplayName} {v.LateArrivals}"));
			Assert.Equal(["u2 1"], summary.MissingData.Select(m => $"{m.DisplayName} {m.Days}"));
			// u1's 25 March and u3's 14 March are expected, while u1's leave on 12 March is
			// current.
			Assert.Equal(["u1 Leave", "u3 Leave"], summary.UpcomingLeaves.Select(l => $"{l.DisplayName} {l.LeaveName}"));
			Assert.Equal("u1 - returns on " + $"{new DateOnly(2025, 3, 12):D}", summary.UsersOnLeave.Single().Description);
			var current = report.GetComparison().CurrentPeriod;
			Assert.Equal((2, 3, -32 * 3600, 96 * 3600), (current.WorkDays, current.ExpectedWorkDays, current.Overtime.Seconds, current.WorkTime.Seconds + current.ExpectedWorkTime.Minutes * 60));
		}

		[Fact]
		public void EndpointNeedsTheCookieAKnownRequestAndABodyThatReads()
		{
			// The shared client carries no sign-in cookie, so the answer is 401.
			Assert.Equal(HttpStatusCode.Unauthorized, Send(_server.Client, "GetTeamDashboardRequest", new { }).StatusCode);
			var ann = _server.SignIn("ann");
			Assert.Equal(HttpStatusCode.NotFound, Send(ann, "NoSuchRequest", new { }).StatusCode);
			// A date that does not parse yields 400, not a server error.
			Assert.Equal(HttpStatusCode.BadRequest, Send(ann, "GetPersonalDashboardRequest", new { date = "March" }).StatusCode);
		}
	}
}
