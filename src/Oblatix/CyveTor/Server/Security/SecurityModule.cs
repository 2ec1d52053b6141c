/*
 * Registers the security services with Autofac: the HTTP context accessor, user and role stores,
 * authorization reader, password hasher and licence services as single instances, and
 * RequestUserContext per lifetime scope.
 */
using Autofac;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// Users, server roles and the request's user context.
	/// </summary>
	public class SecurityModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
			builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
			builder.RegisterType<ServerRoleDatabase>().SingleInstance();
			builder.RegisterType<AuthorizationReader>().SingleInstance();
			builder.RegisterType<PasswordHasher>().SingleInstance();
			// One instance per scope serves all three interfaces, so a context pushed through
			// IUserContextScopeFactory is what IUserAccessor and IAuthorizationTokenAccessor see
			// in that scope.
			builder.RegisterType<RequestUserContext>().As<IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory>().InstancePerLifetimeScope();
			builder.RegisterType<LicenseInfoProvider>().SingleInstance();
			builder.RegisterType<LicenseWriter>().SingleInstance();
		}
	}
}
