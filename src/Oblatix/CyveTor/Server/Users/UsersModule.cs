/*
 * Registers user administration with Autofac. UserService is registered per lifetime scope, under
 * itself and under IUserService. The team, leave, tag-combination and screenshot stores and the
 * helpers are single instances, and the directory finder is chosen by the operating system.
 */
using Autofac;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.Users;

/// <summary>
/// User administration, teams and the stores that a user's deletion clears.
/// </summary>
public class UsersModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		// Both registrations resolve to the same instance within a scope.
		builder.RegisterType<UserService>().AsSelf().As<IUserService>().InstancePerLifetimeScope();
		builder.RegisterType<TeamDatabase>().SingleInstance();
		builder.RegisterType<AnnualLeaveDatabase>().SingleInstance();
		builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
		builder.RegisterType<AssignmentUpdaterFactory>().SingleInstance();
		builder.RegisterType<ScreenshotsDiagnosticsService>().SingleInstance();
		builder.RegisterType<TokenGenerator>().SingleInstance();
		builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
		// The check runs once, when the container is built. On Windows the domain finder serves
		// IWindowsUserFinder; elsewhere one shared DirectoryStandIn serves both IWindowsUserFinder
		// and IActiveDirectoryApi.
		if (OperatingSystem.IsWindows())
		{
			builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
		}
		else
		{
			builder.RegisterType<DirectoryStandIn>().As<IWindowsUserFinder, ActiveDirectory.IActiveDirectoryApi>().SingleInstance();
		}
	}
}
