/*
 * Registers the leave components with Autofac; every one of them except LeaveService is a single
 * instance shared by the whole container.
 */
using Autofac;
using Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;
using Oblatix.CyveTor.Server.Notifications;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence
{
	/// <summary>
	/// Leave, leave types and the notifications about them.
	/// </summary>
	public class LeaveModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<LeaveDatabase>().SingleInstance();
			builder.RegisterType<LeaveTypeDatabase>().SingleInstance();
			builder.RegisterType<NotificationService>().SingleInstance();
			builder.RegisterType<LeaveNotificationSender>().SingleInstance();
			// A new LeaveService per lifetime scope, shared by every resolve within that scope.
			builder.RegisterType<LeaveService>().InstancePerLifetimeScope();
		}
	}
}
