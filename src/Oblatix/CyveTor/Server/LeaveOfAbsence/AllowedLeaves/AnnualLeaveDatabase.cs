using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves
{
	/// <summary>
	/// The leave days a year allowed to a user, or to everyone where UserId is null.
	/// </summary>
	public record AnnualLeave(int Id, int? UserId, int Days);

	public class AnnualLeaveDatabase
	{
		public AnnualLeaveDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<AnnualLeave>(appSettings, "annual-leaves");
		}

		[ItemNotNull]
		public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		public Task DeleteAsync(int id, CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(a => a.Id == id, cancellationToken);
		}

		readonly JsonDatabase<AnnualLeave> _database;
	}
}
