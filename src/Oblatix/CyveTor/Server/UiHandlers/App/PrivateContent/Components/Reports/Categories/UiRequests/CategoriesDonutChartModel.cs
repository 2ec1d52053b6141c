using System.Globalization;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoryModel(int Id, string Name, string Color)
{
	public static CategoryModel Create(ReportCategory category) => new(category.Id, category.Name, category.Color);
}

public record CategoriesDonutChartValue(int Id, string Name, string Color, decimal Percent, string TooltipValue);

/// <summary>
/// The categories' shares of the categorized time, in the given order.
/// </summary>
public record CategoriesDonutChartModel(CategoriesDonutChartValue[] Values)
{
	/// <summary>
	/// Null when the categories have no time. The tooltip is the category's time as hours and
	/// minutes ("7:30") or as decimal hours with the decimal separator ("7.5").
	/// </summary>
	public static CategoriesDonutChartModel? Create(UserHourGroupTime<int>[] times, IReadOnlyList<CategoryModel> categories, int[] order, ITranslation translation, string decimalSeparator, TimeSpanFormat timeSpanFormat)
	{
		var seconds = categories.ToDictionary(c => c.Id, c => times.Where(t => t.Group == c.Id).Sum(t => (long)t.TotalTime));
		var total = seconds.Values.Sum();
		if (total == 0)
			return null;

		return new CategoriesDonutChartModel(order.Select(id => categories.First(c => c.Id == id)).Select(c => new CategoriesDonutChartValue(
			c.Id,
			c.Name,
			c.Color,
			seconds[c.Id] * 100m / total,
			timeSpanFormat == TimeSpanFormat.Decimal
				? (seconds[c.Id] / 3600m).ToString("0.##", CultureInfo.InvariantCulture).Replace(".", decimalSeparator)
				: $"{seconds[c.Id] / 3600}:{seconds[c.Id] / 60 % 60:00}")).ToArray());
	}
}
