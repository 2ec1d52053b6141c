using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ServerTagging
{
	/// <summary>
	/// A user's server tag timeline: the user's tags timeline without a device.
	/// </summary>
	public class ServerTagTimelineService
	{
		public ServerTagTimelineService([NotNull] ITimelineService timelineService)
		{
			_timelineService = timelineService;
		}

		[ItemCanBeNull]
		public Task<Timeline> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
		{
			return _timelineService.GetTimelineAsync(TimelineStructure.CreateKey(ownerId, TimelineSchema.Tags, null), cancellationToken);
		}

		readonly ITimelineService _timelineService;
	}
}
