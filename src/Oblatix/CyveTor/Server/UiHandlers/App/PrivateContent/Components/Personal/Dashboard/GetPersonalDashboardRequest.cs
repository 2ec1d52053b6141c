/*
 * Data-access UI request asking the mediator for the personal dashboard as of a given date.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

[UiRequest(UiRequestAccess.Data)]
public record GetPersonalDashboardRequest(DateOnly Date) : IRequest<GetPersonalDashboardResponse>;
