using System.Globalization;

namespace Oblatix.CyveTor.Server.Client
{
	/// <summary>
	/// The requesting client's context: its local time.
	/// </summary>
	public interface IClientContextAccessor
	{
		[NotNull]
		ClientContext Context { get; }
	}

	public record ClientContext(DateTime Time);

	/// <summary>
	/// The client's time from the request's X-Client-Time header (ISO 8601, the client's local
	/// time); without it, the server's local time.
	/// </summary>
	public class ClientContextAccessor([NotNull] IHttpContextAccessor httpContextAccessor) : IClientContextAccessor
	{
		public ClientContext Context => new(DateTime.TryParse(httpContextAccessor.HttpContext?.Request.Headers["X-Client-Time"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time : DateTime.Now);
	}
}
