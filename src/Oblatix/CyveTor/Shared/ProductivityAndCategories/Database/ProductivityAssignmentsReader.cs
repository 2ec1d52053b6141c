using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database
{
	/// <summary>
	/// IsProductivityDefined: some application is productive or unproductive.
	/// </summary>
	public record ProductivityAssignments(bool IsProductivityDefined);

	/// <summary>
	/// Reads the applications' productivity ("Productivity.Applications") that the reports use.
	/// </summary>
	public class ProductivityAssignmentsReader([NotNull] GlobalAppSettings appSettings)
	{
		[ItemNotNull]
		public Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken)
		{
			var applications = appSettings.GetSnapshot().GetProductivityApplications();
			return Task.FromResult(new ProductivityAssignments(applications.Values.Any(p => p != ProductivityType.Neutral)));
		}
	}
}
