using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security
{
	/// <summary>
	/// The signed-in user of the request.
	/// </summary>
	public interface IUserAccessor
	{
		bool HasValue { get; }

		[NotNull]
		ServerUser User { get; }
	}

	public interface IAuthorizationTokenAccessor
	{
		[NotNull]
		AuthorizationToken Token { get; }
	}

	/// <summary>
	/// A user, the rights and the settings scope that the code runs under.
	/// </summary>
	public record UserContext(ServerUser User, AuthorizationToken Token, string SettingsScope);

	public interface IUserContextScopeFactory
	{
		/// <summary>
		/// Runs the code under the given context until the scope is disposed.
		/// </summary>
		[NotNull]
		IDisposable Create([NotNull] UserContext context);
	}

	/// <summary>
	/// The context of one lifetime scope: the request's signed-in user (the cookie's user id and
	/// that user's server roles), or the context of the innermost open scope.
	/// </summary>
	public class RequestUserContext : IUserAccessor, IAuthorizationTokenAccessor, IUserContextScopeFactory
	{
		public RequestUserContext([NotNull] IHttpContextAccessor httpContextAccessor, [NotNull] IUserDatabase userDatabase, [NotNull] AuthorizationReader authorizationReader)
		{
			_request = new Lazy<UserContext>(() =>
			{
				var userId = httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
				var user = userId == null ? null : userDatabase.GetUserAsync(int.Parse(userId), CancellationToken.None).GetAwaiter().GetResult();
				var token = user == null ? AuthorizationToken.NotSet : authorizationReader.CreateAuthorizationTokenAsync(AuthorizationUser.Create(user), CancellationToken.None).GetAwaiter().GetResult();
				return new UserContext(user, token, null);
			});
		}

		public bool HasValue => Current.User != null;

		public ServerUser User => Current.User ?? throw new InvalidOperationException("Request user not set");

		public AuthorizationToken Token => _scopes.LastOrDefault(c => c.Token != AuthorizationToken.NotSet)?.Token ?? _request.Value.Token;

		public IDisposable Create(UserContext context)
		{
			_scopes.Add(context);
			return new Scope(() => _scopes.Remove(context));
		}

		UserContext Current => _scopes.LastOrDefault() ?? _request.Value;

		class Scope(Action dispose) : IDisposable
		{
			public void Dispose() => dispose();
		}

		readonly Lazy<UserContext> _request;
		readonly List<UserContext> _scopes = [];
	}
}
