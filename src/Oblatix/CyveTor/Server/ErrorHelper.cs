/*
 * Builds the text of an error message about a timeline, adding its owner, device and schema type
 * when they can be looked up. The lookup reads the timeline first and then the owner user. Any
 * failure in the lookup is logged and turns into the short message, so building the message does
 * not throw over a lookup problem.
 */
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
		/// <summary>
		/// Returns key, owner display name, device name and schema type name, or null when the
		/// timeline is missing or any lookup step throws. SingleOrDefault throws if more than one
		/// user matches, which the catch turns into null.
		/// </summary>
		[ItemNotNull]
		async Task<Tuple<string, string, string, string>> GetTimelineDescriptionAsync([NotNull] string timelineKey, CancellationToken cancellationToken)
		{
			try
			{
				var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				if (timeline == null)
				{
					return null;
				}

				var users = await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false);
				var user = users.SingleOrDefault();
				// A missing owner gives an empty name rather than failing the whole description.
				return Tuple.Create(timelineKey, user == null ? "" : user.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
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
			var description = await GetTimelineDescriptionAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			// Null from the lookup, whether the timeline is missing or the lookup failed, falls
			// back to the key alone plus the exception text.
			if (description == null)
			{
				return $"Error on timeline {timelineKey}. {ex}";
			}
			else
			{
				return $"Error on timeline {description.Item1}, {description.Item2}, {description.Item3}, {description.Item4}. {ex}";
			}
		}

		readonly ITimelineService _timelineService;
		readonly IUserDatabase _userDatabase;
	}
}
