/*
 * Registers the reporting services with Autofac when the module loads. The translation cache, the
 * workplace summary reader and the two source-data services are shared across the whole container.
 * The client and tenant accessors, the timeline filter factory and the other report readers get
 * one instance per lifetime scope. Every closed IRequestHandler<,> implementation in the main
 * assembly is also registered.
 */
using Autofac;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Server.Reporting
{
	/// <summary>
	/// The report data, the reports, the translations and the UI requests' handlers.
	/// </summary>
	public class ReportingModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<TranslationCache>().SingleInstance();
			builder.RegisterType<ClientContextAccessor>().As<IClientContextAccessor>().InstancePerLifetimeScope();
			builder.RegisterType<TenantAccessor>().As<ITenantAccessor>().InstancePerLifetimeScope();
			builder.RegisterType<ControllerTimelineFilterFactory>().InstancePerLifetimeScope();
			builder.RegisterType<DayWorkSummaryReader>().InstancePerLifetimeScope();
			builder.RegisterType<DayWorkplaceSummaryReader>().SingleInstance();
			builder.RegisterType<ProductivitySourceDataService>().SingleInstance();
			builder.RegisterType<CategoriesSourceDataService>().SingleInstance();
			builder.RegisterType<PersonalReportSettingsReader>().InstancePerLifetimeScope();
			builder.RegisterType<PersonalReportReader>().InstancePerLifetimeScope();
			builder.RegisterType<TeamReportReader>().InstancePerLifetimeScope();
			// The assembly scan picks up a new handler class in MainAssembly.Current without its
			// own line here. Each handler then lives per lifetime scope, like the readers above.
			builder.RegisterAssemblyTypes(MainAssembly.Current).AsClosedTypesOf(typeof(IRequestHandler<,>)).InstancePerLifetimeScope();
		}
	}
}
