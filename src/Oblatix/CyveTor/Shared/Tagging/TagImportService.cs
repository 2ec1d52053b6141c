using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Tagging
{
	public enum TagMode
	{
		/// <summary>
		/// The target keeps its tags and gains those of the source that it lacks.
		/// </summary>
		Merge
	}

	/// <summary>
	/// Copies the tags (the activities) of one timeline into another.
	/// </summary>
	public class TagImportService
	{
		public TagImportService([NotNull] ITimelineService timelineService)
		{
			_timelineService = timelineService;
		}

		/// <summary>
		/// To be called under the target's lock: the target is read again, so that changes saved
		/// since the caller read it are kept.
		/// </summary>
		public async Task ImportFromTimelineAsync([NotNull] Timeline target, [NotNull] Timeline source, TagMode tagMode, CancellationToken cancellationToken)
		{
			var current = await _timelineService.GetTimelineAsync(target.TimelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new NotFoundException($"Timeline {target.TimelineKey} not found!");
			current.Activities = current.Activities.Union(source.Activities).OrderBy(a => a.Start).ToArray();
			await _timelineService.SaveTimelineAsync(current, cancellationToken).ConfigureAwait(false);
		}

		readonly ITimelineService _timelineService;
	}
}
