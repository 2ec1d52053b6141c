using Autofac;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Timelines.Locking;

namespace Oblatix.CyveTor.Shared.Timelines
{
	/// <summary>
	/// The timelines' store, their locks, the tag import and the server tag timelines.
	/// </summary>
	public class TimelinesModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
			builder.RegisterType<TimelineLockService>().SingleInstance();
			builder.RegisterType<TagImportService>().SingleInstance();
			builder.RegisterType<ServerTagTimelineService>().SingleInstance();
			builder.RegisterType<ErrorHelper>().SingleInstance();
		}
	}
}
