/*
 * Lists the signed-in user's timelines with a delete and a merge permission on each row, deletes a
 * timeline, and merges a tags timeline into the user's server tag timeline. The row permissions
 * only shape the listing. The write paths assert EditTimelines themselves and hold a timeline lock
 * around each write. The service runs the merge: it loads the source timeline, finds the server
 * tag timeline of that timeline's owner, imports tags into it under its lock, then deletes the
 * source under the source's lock.
 */
using Autofac;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    /// <summary>
    /// The signed-in user's timelines; merging and deleting need EditTimelines.
    /// </summary>
    [Route("ui-api/my-timelines")]
    public class MyTimelinesController : Controller
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly MyTimelinesControllerService _myTimelinesControllerService;
        private readonly IUserAccessor _userAccessor;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesController(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TimelineLockService timelineLockService, MyTimelinesControllerService myTimelinesControllerService, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _timelineLockService = timelineLockService;
            _myTimelinesControllerService = myTimelinesControllerService;
            _userAccessor = userAccessor;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet]
        public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
        {
            var user = _userAccessor.User;
            // The permission is read once and applied to every row; Merge and Delete check it
            // again.
            var canEdit = _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines);
            // When this is null, CanMerge is false on every row.
            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            var timelines = await _timelineService.GetUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            return timelines.Select(timeline =>
            {
                // The server tag timeline is the merge target: it is neither merged nor deleted.
                var isServerTagTimeline = timeline.TimelineKey == serverTagTimeline?.TimelineKey;
                return new TimelineViewModel
                {
                    Username = user.Username,
                    TimelineKey = timeline.TimelineKey,
                    SchemaName = timeline.Schema.Type.Name,
                    DisplayName = user.DisplayName,
                    UpdatedUtcTime = timeline.UpdatedUtcTime,
                    CurrentChangeId = timeline.CurrentChangeId,
                    Version = timeline.Version,
                    DeviceDisplayName = timeline.GetDeviceDisplayName(),
                    CanDelete = canEdit && !isServerTagTimeline,
                    CanMerge = canEdit && serverTagTimeline != null && !isServerTagTimeline && timeline.Schema == TimelineSchema.Tags,
                };
            }).ToArray();
        }

        [Authorize]
        [HttpPost("merge")]
        public Task Merge(string timelineKey, CancellationToken cancellationToken)
        {
            // No permission check here; the service asserts EditTimelines before any lookup.
            return _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, cancellationToken);
        }

        [Authorize]
        [HttpDelete]
        public async Task Delete(string timelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
            // A 10 second timeout goes to the lock service, and the lock is released when the
            // using block disposes it after the delete; the deletion records the reason text and
            // the acting user's id.
            using (await _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                await _timelineService.DeleteTimelineAsync(timelineKey, "Deleted on My timelines", _userAccessor.User.UserId, cancellationToken).ConfigureAwait(false);
        }
    }

    public class MyTimelinesControllerService
    {
        private readonly ITimelineService _timelineService;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly TagImportService _tagImportService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public MyTimelinesControllerService(ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService, TagImportService tagImportService, TimelineLockService timelineLockService, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _timelineService = timelineService;
            _serverTagTimelineService = serverTagTimelineService;
            _tagImportService = tagImportService;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

            // The lookup uses the key alone, so the merge target comes from this timeline's
            // OwnerId and not from the signed-in user.
            var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey, CancellationToken.None).ConfigureAwait(false);
            if (sourceTimeline == null)
                throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId, cancellationToken).ConfigureAwait(false);
            if (serverTagTimeline == null)
                throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");

            // Stops a timeline from being imported into itself and then deleted.
            if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
                throw new OperationValidationException("Cannot merge same timeline!");

            // The two locks are taken one after the other, never together: the target is locked
            // for the import and released, then the source is locked for the delete. If the import
            // throws, the source stays in place.
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Merge, cancellationToken).ConfigureAwait(false);

            // Null goes where the controller's Delete passes the acting user's id.
            using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
                await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Registered once per lifetime scope, so every resolve of the service within one scope
            // gets the same instance.
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
