/*
 * Sets up cookie authentication for built-in CyveTor accounts and maps a sign-in endpoint that
 * checks a user name and password against the user database before issuing the cookie. A startup
 * service creates a first administrator from configuration when the user database is empty.
 * ConfigureServices belongs in service registration and MapEndpoints in routing. The sign-in
 * handler receives the request body, the HttpContext and the database and hasher as parameters.
 * Sign-in and startup share PasswordHasher, so a hash stored at startup verifies at sign-in.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Authentication.CyveTor
{
	/// <summary>
	/// Built-in accounts ("CyveTor" authentication): cookie authentication and the sign-in
	/// endpoint.
	/// </summary>
	public class CyveTorAuthenticationModule
	{
		public const string UserType = "CyveTor";

		public static void ConfigureServices([NotNull] IServiceCollection services)
		{
			services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
			{
				options.Cookie.Name = "CyveTor";
				// Overriding the redirect events makes a request without a valid cookie get 401,
				// and a forbidden one 403, instead of a redirect to a login page.
				options.Events.OnRedirectToLogin = context => SetStatusCode(context.Response, StatusCodes.Status401Unauthorized);
				options.Events.OnRedirectToAccessDenied = context => SetStatusCode(context.Response, StatusCodes.Status403Forbidden);
			});
			services.AddAuthorization();
		}

		public static void MapEndpoints([NotNull] IEndpointRouteBuilder endpoints)
		{
			endpoints.MapPost("ui-api/sign-in", SignInAsync);
		}

		static async Task<IResult> SignInAsync(SignInRequest request, HttpContext context, IUserDatabase userDatabase, PasswordHasher passwordHasher)
		{
			// Only users of type CyveTor that are not archived are considered; names compare
			// case-insensitively, so "Admin" and "admin" find the same first match.
			var user = (await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, context.RequestAborted).ConfigureAwait(false))
				.FirstOrDefault(u => u.UserType == UserType && string.Equals(u.Username, request.UserName, StringComparison.OrdinalIgnoreCase));
			// A locked account has no password until it is unlocked.
			if (user == null || request.Password == null || !passwordHasher.VerifyPassword(user.Password, request.Password))
			{
				// An unknown user, a missing password and a wrong password all get the same 401.
				return Results.Unauthorized();
			}
			// The user id becomes the NameIdentifier claim and the user name the Name claim, under
			// the cookie scheme.
			var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], CookieAuthenticationDefaults.AuthenticationScheme);
			await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity)).ConfigureAwait(false);
			return Results.Ok();
		}

		static Task SetStatusCode(HttpResponse response, int statusCode)
		{
			response.StatusCode = statusCode;
			return Task.CompletedTask;
		}

		public record SignInRequest(string UserName, string Password);
	}

	/// <summary>
	/// On a data directory without users, creates the first administrator from the command line
	/// (--admin-user, --admin-password).
	/// </summary>
	public class FirstAdministratorStartupService : IStartupService
	{
		public FirstAdministratorStartupService([NotNull] GlobalAppSettings appSettings, [NotNull] IUserDatabase userDatabase, [NotNull] ServerRoleDatabase serverRoleDatabase, [NotNull] PasswordHasher passwordHasher)
		{
			_appSettings = appSettings;
			_userDatabase = userDatabase;
			_serverRoleDatabase = serverRoleDatabase;
			_passwordHasher = passwordHasher;
		}

		public async Task StartAsync(CancellationToken cancellationToken)
		{
			var userName = _appSettings.Configuration["AdminUser"];
			var password = _appSettings.Configuration["AdminPassword"];
			// Runs only when both settings are set and the database holds no user at all, counting
			// those marked as deleted, so a later restart never adds a second administrator.
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)
				|| (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false)).Length > 0)
			{
				return;
			}
			// The user name serves as all three name arguments of CreateNew.
			var administrator = ServerUser.CreateNew(CyveTorAuthenticationModule.UserType, userName, userName, userName);
			// Only the hash goes on the user, not the configured plain password.
			administrator.Password = _passwordHasher.HashPassword(password);
			// The user returned by SaveAsync, not the unsaved one, supplies the UserId handed to
			// AddAdministratorAsync.
			administrator = await _userDatabase.SaveAsync(administrator, cancellationToken).ConfigureAwait(false);
			await _serverRoleDatabase.AddAdministratorAsync(administrator.UserId, cancellationToken).ConfigureAwait(false);
			ApplicationLog.WriteInfo("First administrator created: " + userName);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		readonly GlobalAppSettings _appSettings;
		readonly IUserDatabase _userDatabase;
		readonly ServerRoleDatabase _serverRoleDatabase;
		readonly PasswordHasher _passwordHasher;
	}
}
