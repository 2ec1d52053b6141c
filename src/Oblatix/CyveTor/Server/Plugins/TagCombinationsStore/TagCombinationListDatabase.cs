using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore
{
	/// <summary>
	/// A named list of tag combinations (each one a set of tags).
	/// </summary>
	public record TagCombinationList(int Id, string Name, string[][] Combinations);

	public class TagCombinationListDatabase
	{
		public TagCombinationListDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<TagCombinationList>(appSettings, "tag-combination-lists");
		}

		/// <summary>
		/// The store holds the lists of the one tenant that the server keeps, so all of them go.
		/// </summary>
		public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(_ => true, cancellationToken);
		}

		readonly JsonDatabase<TagCombinationList> _database;
	}
}
