/*
 * Keeps every timeline in one JSON store named "timelines". Each read loads the whole set and
 * filters it in memory. Each save runs inside the store's update, where the key, the update time
 * and the change counter are set on the passed object before it is added or put in place of the
 * stored one.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Helpers.JsonDatabase;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Timelines
{
	/// <summary>
	/// The timelines with their activities.
	/// </summary>
	public interface ITimelineService
	{
		[ItemCanBeNull]
		Task<Timeline> GetTimelineAsync([NotNull] string timelineKey, CancellationToken cancellationToken);

		[ItemNotNull]
		Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

		/// <summary>
		/// The user's timelines, each with its activities.
		/// </summary>
		[ItemNotNull]
		Task<Timeline[]> GetUserTimelinesAsync(int ownerId, CancellationToken cancellationToken);

		/// <summary>
		/// Adds the timeline, or replaces the one with the same key; a timeline without a key gets
		/// the key of its owner, schema and device.
		/// </summary>
		[ItemNotNull]
		Task<Timeline> SaveTimelineAsync([NotNull] Timeline timeline, CancellationToken cancellationToken);

		/// <summary>
		/// Throws NotFoundException for an unknown key.
		/// </summary>
		Task DeleteTimelineAsync([NotNull] string timelineKey, [NotNull] string reason, int? deletedByUserId, CancellationToken cancellationToken);
	}

	public class TimelineService : ITimelineService
	{
		public TimelineService([NotNull] GlobalAppSettings appSettings)
		{
			_database = new JsonDatabase<Timeline>(appSettings, "timelines");
		}

		public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
		{
			// SingleOrDefault gives null for an unknown key and throws if two stored timelines
			// share one.
			return (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.TimelineKey == timelineKey);
		}

		public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
		{
			return _database.ReadAsync(cancellationToken);
		}

		/// <summary>
		/// Filters all timelines by owner in memory; an owner with none gets an empty array.
		/// </summary>
		public async Task<Timeline[]> GetUserTimelinesAsync(int ownerId, CancellationToken cancellationToken)
		{
			return (await GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.OwnerId == ownerId).ToArray();
		}

		public Task<Timeline> SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
		{
			return _database.UpdateAsync(timelines =>
			{
				// Set only when missing, e.g. owner 7, schema Applications and device PC1 give
				// "7/Applications/PC1"; a null device leaves the key ending in "/".
				timeline.TimelineKey ??= TimelineStructure.CreateKey(timeline.OwnerId, timeline.Schema, timeline.DeviceName);
				var index = timelines.FindIndex(t => t.TimelineKey == timeline.TimelineKey);
				timeline.UpdatedUtcTime = DateTime.UtcNow;
				// A new key starts at 1 and a replacement continues the stored count, e.g. 4
				// becomes 5; the change id the caller sent is not used.
				timeline.CurrentChangeId = index < 0 ? 1 : timelines[index].CurrentChangeId + 1;
				if (index < 0)
				{
					timelines.Add(timeline);
				}
				else
				{
					timelines[index] = timeline;
				}
				return timeline;
			}, cancellationToken);
		}

		public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
		{
			// DeleteAsync's result is taken as the number removed, so zero means the key was
			// unknown.
			if (await _database.DeleteAsync(t => t.TimelineKey == timelineKey, cancellationToken).ConfigureAwait(false) == 0)
			{
				throw new NotFoundException($"Timeline {timelineKey} not found!");
			}
			// A null deletedByUserId is logged as "-".
			ApplicationLog.WriteInfo("Timeline {0} deleted ({1}) by user {2}.", timelineKey, reason, deletedByUserId?.ToString() ?? "-");
		}

		readonly JsonDatabase<Timeline> _database;
	}
}
