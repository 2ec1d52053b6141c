using System.Reflection;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Server.Web
{
	public interface IWebHost
	{
		/// <summary>
		/// The address that the host listens on; after the start, the bound one.
		/// </summary>
		[NotNull]
		string Url { get; }

		void Initialize<TStartup>([CanBeNull] Assembly[] additionalControllerAssemblies, [NotNull] FileLoggerWriter fileLoggerWriter) where TStartup : class;

		bool Start();

		void Stop([NotNull] string reason);
	}
}
