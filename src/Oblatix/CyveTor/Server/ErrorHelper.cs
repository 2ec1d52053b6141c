using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server
{
	public class ErrorHelper
	{
		public ErrorHelper([NotNull] ITimelineService timelineService, [NotNull] IUserDatabase userDatabase)
		{
			_timelineService = timelineService;
			_userDatabase = userDatabase;
		}
		[ItemNotNull]
		async Task<Tuple<string, string, string, string>> CreateTimelineAsync([NotNull] string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				var t = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				if (t == null)
				{
					return null;
				}

				var u = await _userDatabase.GetUsersAsync(cancellationToken, t.OwnerId).ConfigureAwait(false);
				var user = u.SingleOrDefault();
				return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, t.GetDeviceDisplayName(), t.Schema.Type.Name);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				return null;
			}
		}

		[ItemNotNull]
		public async Task<string> CreateTimelineErrorMessageAsync([NotNull] Exception ex, string timelineKey, CancellationToken cancellationToken)
		{
			var timeline = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (timeline == null)
			{
				return $"Error on timeline {timelineKey}. {ex}";
			}
			else
			{
				return $"Error on timeline {timeline.Item1}, {timeline.Item2}, {timeline.Item3}, {timeline.Item4}. {ex}";
			}
		}

		readonly ITimelineService _timelineService;
		readonly IUserDatabase _userDatabase;
	}
}
