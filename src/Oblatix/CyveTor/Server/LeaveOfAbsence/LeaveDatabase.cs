using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence
{
	/// <summary>
	/// A leave of one user over whole days, From and To included. The timestamp changes on every save.
	/// </summary>
	public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly From, DateOnly To, LeaveApprovalStatus ApprovalStatus, int? ApproverId, RandomSequence Timestamp)
	{
		[NotNull]
		public static Leave CreateNew(int userId, int leaveTypeId, DateOnly from, DateOnly to, LeaveApprovalStatus approvalStatus, int? approverId)
		{
			return new Leave(0, userId, leaveTypeId, from, to, approvalStatus, approverId, null);
		}
	}

	public class LeaveDatabase
	{
		public LeaveDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<Leave>(appSettings, "leaves");
		}

		[ItemCanBeNull]
		public async Task<Leave> GetAsync(int leaveId, CancellationToken cancellationToken)
		{
			return (await GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(l => l.Id == leaveId);
		}

		[ItemNotNull]
		public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		/// <summary>
		/// Saves the leave with a new timestamp; a new leave (id 0) gets the next free id.
		/// </summary>
		[ItemNotNull]
		public Task<Leave> SaveAsync([NotNull] Leave leave, CancellationToken cancellationToken)
		{
			return _database.SaveAsync(leave with { Timestamp = RandomSequence.New() }, l => l.Id, (l, id) => l with { Id = id }, cancellationToken);
		}

		public Task DeleteAsync(int leaveId, CancellationToken cancellationToken)
		{
			return _database.DeleteAsync(l => l.Id == leaveId, cancellationToken);
		}

		readonly JsonDatabase<Leave> _database;
	}
}
