/*
 * Keeps the leave types in a JSON store named "leave-types" and makes sure an annual leave type
 * exists, creating it when it is first asked for.
 */
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence
{
	public record LeaveType(int Id, string Name, string NameTranslationKey, string Color);

	public class LeaveTypeDatabase
	{
		/// <summary>
		/// Marks the one annual leave type.
		/// </summary>
		const string AnnualLeaveTranslationKey = "leaveTypes.annualLeave";

		public LeaveTypeDatabase([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<LeaveType>(appSettings, "leave-types");
		}

		/// <summary>
		/// The annual leave type, added to the store when it has none.
		/// </summary>
		[ItemNotNull]
		public Task<LeaveType> GetAnnualLeaveType(CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(types =>
			{
				// The annual type is found by its translation key, not by its name or id.
				var annualLeaveType = types.FirstOrDefault(t => t.NameTranslationKey == AnnualLeaveTranslationKey);
				if (annualLeaveType == null)
				{
					// The type is created inside the same UpdateAsync callback that looked for it.
					// Its id comes from JsonDatabase.NextId over the types already present.
					types.Add(annualLeaveType = new LeaveType(JsonDatabase<LeaveType>.NextId(types, t => t.Id), "Annual leave", AnnualLeaveTranslationKey, "#4caf50"));
				}
				return annualLeaveType;
			}, cancellationToken);
		}

		[ItemNotNull]
		public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
		{
			// The predicate matches every type, so the store is emptied; a later
			// GetAnnualLeaveType adds the annual type again.
			return _database.DeleteAsync(_ => true, cancellationToken);
		}

		readonly JsonDatabase<LeaveType> _database;
	}
}
