/*
 * AutofacConfiguratorFactory.Create only wraps the settings and startup arguments in an
 * AutofacConfigurator. Configure builds the server's dependency container from a Microsoft service
 * collection with logging, the two registered instances, the web host and startup services, then
 * the feature modules. It returns the container as an IServiceProvider.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Authentication.CyveTor;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Web;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Screenshots;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server
{
	public static class AutofacConfiguratorFactory
	{
		[NotNull]
		public static AutofacConfigurator Create([NotNull] GlobalAppSettings appSettings, [NotNull] ServerStartupArguments arguments)
		{
			return new AutofacConfigurator(appSettings, arguments);
		}
	}

	/// <summary>
	/// Builds the program's one container from its modules.
	/// </summary>
	public class AutofacConfigurator
	{
		public AutofacConfigurator([NotNull] GlobalAppSettings appSettings, [NotNull] ServerStartupArguments arguments)
		{
			_appSettings = appSettings;
			_arguments = arguments;
		}

		[NotNull]
		public IServiceProvider Configure()
		{
			var services = new ServiceCollection();
			services.AddLogging();

			var builder = new ContainerBuilder();
			// Populate copies the logging registrations into Autofac, so loggers resolve next to
			// the Autofac registrations.
			builder.Populate(services);
			builder.RegisterInstance(_appSettings);
			builder.RegisterInstance(_arguments);
			// Not single-instance: each resolution takes a fresh snapshot of the current global
			// settings.
			builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
			builder.RegisterType<KestrelWebHost>().As<IWebHost>().SingleInstance();
			builder.RegisterType<StartupServiceController>().SingleInstance();
			// Registered as itself too, so it resolves directly as well as among the
			// IStartupService registrations.
			builder.RegisterType<StorageConfigurationStartupService>().AsSelf().As<IStartupService>().SingleInstance();
			builder.RegisterType<ScreenshotStorageConfigurationService>().SingleInstance();
			// Another IStartupService, picked up together with the storage configuration service
			// when all startup services are resolved.
			builder.RegisterType<FirstAdministratorStartupService>().As<IStartupService>().SingleInstance();
			builder.RegisterModule<SingletonRegistrationModule>();
			builder.RegisterModule<SecurityModule>();
			builder.RegisterModule<LeaveOfAbsence.LeaveModule>();
			builder.RegisterModule<Controllers.WebSite.Admin.Settings.MyTimelines.MyTimelinesModule>();
			builder.RegisterModule<Shared.Timelines.TimelinesModule>();
			builder.RegisterModule<Users.UsersModule>();
			builder.RegisterActiveDirectory();
			builder.RegisterModule<Reporting.ReportingModule>();
			builder.RegisterModule<Mailing.MailingModule>();
			// A new ContainerBuilder is made on every call, so each Configure call yields a
			// separate container with its own singletons.
			return new AutofacServiceProvider(builder.Build());
		}

		readonly GlobalAppSettings _appSettings;
		readonly ServerStartupArguments _arguments;
	}
}
