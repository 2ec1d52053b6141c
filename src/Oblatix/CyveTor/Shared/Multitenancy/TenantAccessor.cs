using Oblatix.CyveTor.Server.Security;

namespace Oblatix.CyveTor.Shared.Multitenancy
{
	/// <summary>
	/// The request's tenant; with multitenancy each user is a tenant of its own.
	/// </summary>
	public interface ITenantAccessor
	{
		[NotNull]
		Tenant Tenant { get; }
	}

	public record Tenant(int? UserId);

	public class TenantAccessor([NotNull] IUserAccessor userAccessor) : ITenantAccessor
	{
		public Tenant Tenant => new(userAccessor.HasValue ? userAccessor.User.UserId : null);
	}
}
