/*
 * Replaces an external team's member list with the users of its directory group. The handler loads
 * the team, checks that it has an external id, reads the group's members, finds or creates a
 * server user for each, and saves the team with the new members.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

/// <summary>
/// Makes the members of an external team the members of its directory group, finding or creating
/// each user (with the licence's seat check).
/// </summary>
public class RefreshSingleExternalTeamRequestHandler(TeamDatabase teamDatabase, IActiveDirectoryApi activeDirectoryApi, UserService userService) : IRequestHandler<RefreshSingleExternalTeamRequest, Unit>
{
	public async Task<Unit> Handle(RefreshSingleExternalTeamRequest request, CancellationToken cancellationToken)
	{
		// SingleOrDefault throws if two teams share the id; no matching team gives
		// NotFoundException.
		var team = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).SingleOrDefault(t => t.Id == request.TeamId)
			?? throw new NotFoundException($"Team {request.TeamId} not found.");
		if (string.IsNullOrEmpty(team.ExternalId))
		{
			throw new OperationValidationException($"Team {team.Id} is not an external team.");
		}

		// A null member list from the directory means the group was not found.
		var members = activeDirectoryApi.GetGroupMembers(team.ExternalId)
			?? throw new OperationValidationException($"Directory group {team.ExternalId} not found.");
		var users = await userService.GetOrCreateUsersAsync(members, cancellationToken).ConfigureAwait(false);
		// The members are replaced, not merged, so earlier members who are not in the group drop
		// out.
		await teamDatabase.SaveAsync(team with { Members = users.Select(u => new TeamMember(u.UserId)).ToArray() }, cancellationToken).ConfigureAwait(false);
		return Unit.Value;
	}
}
