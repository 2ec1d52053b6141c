using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

/// <summary>
/// Hours of one productivity type in each hour of the day (0 to 23).
/// </summary>
public record ProductivityByHourSeries(string Name, decimal[] TotalHours);

/// <summary>
/// A series for each productivity type; the hour labels are the hours shifted by the day start.
/// </summary>
public record ProductivityByHourModel(ProductivityByHourSeries[] ChartData, int[] DisplayHours)
{
	public static ProductivityByHourModel Create(ProductivityTypeName[] productivityTypeNames, UserHourGroupTime<ProductivityType>[] times, TimeSpan dayStartShift)
	{
		return new ProductivityByHourModel(
			productivityTypeNames.Select(n => new ProductivityByHourSeries(
				n.Name,
				Enumerable.Range(0, 24).Select(hour => times.Where(t => t.Group == n.ProductivityType && t.Hour == hour).Sum(t => (int)t.TotalTime) / 3600m).ToArray())).ToArray(),
			Enumerable.Range(0, 24).Select(hour => (hour + dayStartShift.Hours) % 24).ToArray());
	}
}
