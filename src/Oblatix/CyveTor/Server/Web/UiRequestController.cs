/*
 * Serves, through one POST action, every request type in the main assembly that carries
 * UiRequestAttribute, keyed by the type's simple name. The action checks the caller and
 * deserializes the body into that type, using web defaults and enum names as strings. It then
 * finds the TResponse of the type's IRequest<TResponse> interface and calls the generic
 * HandleAsync through reflection, so the container can resolve the matching IRequestHandler. The
 * result is serialized with the same options.
 */
using System.Reflection;
using System.Security;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.Web
{
	/// <summary>
	/// The UI-request endpoint: POST ui-api/ui-request/{request type name} with the request as its
	/// JSON body. Checks the type's UiRequestAccess, runs its handler from the container and answers
	/// the result as JSON.
	/// </summary>
	[Authorize]
	[Route("ui-api/ui-request")]
	public class UiRequestController([NotNull] IUserAccessor userAccessor, [NotNull] ServerRoleDatabase serverRoleDatabase) : Controller
	{
		[HttpPost("{name}")]
		public async Task<IActionResult> Post(string name, CancellationToken cancellationToken)
		{
			// An unknown name answers 404 before any check of the user.
			if (!RequestTypes.Value.TryGetValue(name, out var type))
			{
				return NotFound();
			}
			if (!userAccessor.HasValue)
			{
				return Unauthorized();
			}
			// A refused Admin request throws SecurityException, which ApiExceptionFilter maps to
			// 403.
			await AssertAccessAsync(type.GetCustomAttribute<UiRequestAttribute>().Access, userAccessor.User.UserId, serverRoleDatabase, cancellationToken).ConfigureAwait(false);

			object request;
			try
			{
				request = await JsonSerializer.DeserializeAsync(Request.Body, type, Options, cancellationToken).ConfigureAwait(false);
			}
			catch (JsonException e)
			{
				return BadRequest(new { error = e.Message });
			}
			// A body holding the JSON literal null deserializes to null and is refused as well.
			if (request == null)
			{
				return BadRequest();
			}
			// Single throws when a type implements IRequest<> for no response type or for several.
			var responseType = type.GetInterfaces().Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>)).GetGenericArguments()[0];
			var handle = typeof(UiRequestController).GetMethod(nameof(HandleAsync), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type, responseType);
			// HandleAsync awaits the typed task and returns Task<object>, so this one cast fits
			// every response type.
			var result = await ((Task<object>)handle.Invoke(null, BindingFlags.DoNotWrapExceptions, null, [HttpContext.RequestServices, request, cancellationToken], null)).ConfigureAwait(false);
			return new JsonResult(result, Options);
		}

		/// <summary>
		/// User and Data: the signed-in user (a Data request's handler works on the user's own
		/// data); Admin: a member of the administrators' role.
		/// </summary>
		static async Task AssertAccessAsync(UiRequestAccess access, int userId, [NotNull] ServerRoleDatabase serverRoleDatabase, CancellationToken cancellationToken)
		{
			// User and Data requests pass without a lookup; only Admin reads the user's roles.
			if (access == UiRequestAccess.Admin && !(await serverRoleDatabase.GetRolesOfUserAsync(userId, cancellationToken).ConfigureAwait(false)).Any(r => r.IsAdministrators))
			{
				throw new SecurityException("The request needs an administrator.");
			}
		}

		static async Task<object> HandleAsync<TRequest, TResponse>(IServiceProvider services, TRequest request, CancellationToken cancellationToken) where TRequest : IRequest<TResponse>
		{
			return await services.GetRequiredService<IRequestHandler<TRequest, TResponse>>().Handle(request, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Built once, on first use; ToDictionary throws if two request types share a simple name.
		/// </summary>
		static readonly Lazy<Dictionary<string, Type>> RequestTypes = new(() => MainAssembly.Current.GetTypes().Where(t => t.GetCustomAttribute<UiRequestAttribute>() != null).ToDictionary(t => t.Name));

		static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
	}
}
