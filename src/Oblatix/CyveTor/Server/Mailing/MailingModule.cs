/*
 * Registers the summary mail services with Autofac: one ProductivityAssignmentsReader shared by
 * the container, and one PersonalSummaryReportMailBuilder per lifetime scope.
 */
using Autofac;
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The summary report mails' models.
/// </summary>
public class MailingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ProductivityAssignmentsReader>().SingleInstance();
		builder.RegisterType<PersonalSummaryReportMailBuilder>().InstancePerLifetimeScope();
	}
}
