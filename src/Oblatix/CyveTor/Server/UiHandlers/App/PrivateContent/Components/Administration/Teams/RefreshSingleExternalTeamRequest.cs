/*
 * Declares a mediator request tagged with Admin UI access, carrying one team id and answered with
 * Unit.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.Admin)]
public record RefreshSingleExternalTeamRequest(int TeamId) : IRequest<Unit>;
