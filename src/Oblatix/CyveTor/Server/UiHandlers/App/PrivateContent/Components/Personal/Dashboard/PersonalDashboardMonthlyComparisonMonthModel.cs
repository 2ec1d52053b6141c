/*
 * Turns one month's personal report comparison data and an optional list of top categories into a
 * dashboard record. Scalar values are copied as they are, and nested report parts are rebuilt as
 * dashboard sub-models.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Shared.Time;
using System.Linq;





public record PersonalDashboardMonthlyComparisonMonthModel(TimeSpanSeconds Overtime, int? ProductivityPct, string? MostProductive, int ActivePct, PersonalDashboardMonthWorkplaceModel? Workplace, PersonalDashboardMonthStartEndViolationsModel StartEndViolations, int WorkTimeViolationDays, PersonalDashboardMonthWorkStatusModel WorkStatus, PersonalDashboardMonthTopCategoryModel[]? TopCategories)
{
	/// <summary>
	/// Expects data.StartEndViolations and data.WorkStatus to be non-null, because both are read
	/// without a null check; only Workplace and topCategories are allowed to be missing.
	/// </summary>
	public static PersonalDashboardMonthlyComparisonMonthModel Create(PersonalReportComparisonRange data, PersonalReportCategoriesComparisonCategory[]? topCategories)
	{
		// A null Workplace or topCategories gives a null property rather than an empty model. An
		// empty category array gives an empty array, and categories keep their input order.
		return new(
			data.Overtime,
			data.ProductivityPct,
			data.MostProductive,
			data.ActivePct,
			data.Workplace == null
				? null
				: new PersonalDashboardMonthWorkplaceModel(
						data.Workplace.OfficePct,
						data.Workplace.RemotePct
					),
			new PersonalDashboardMonthStartEndViolationsModel(
				data.StartEndViolations.StartTimeViolationDays,
				data.StartEndViolations.EndTimeViolationDays
			),
			data.WorkTimeViolationDays,

			new PersonalDashboardMonthWorkStatusModel(
				data.WorkStatus.AtWorkDays,
				data.WorkStatus.OnLeaveDays,
				data.WorkStatus.MissingDataDays
			),
			topCategories?.Select(
				a => new PersonalDashboardMonthTopCategoryModel(
					a.Name,
					a.Color,
					a.UsagePct
				)
			).ToArray()
		);
	}
}
