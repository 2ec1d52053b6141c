using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	public interface IGlobalAppSettingsSnapshot
	{
		[NotNull]
		IConfiguration Configuration { get; }

		/// <summary>
		/// The stored settings of the scope, by dotted path ("Leave.ApprovalRequired").
		/// </summary>
		[NotNull]
		JObject Values { get; }
	}

	internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
	{
		public GlobalAppSettingsSnapshot([NotNull] IConfiguration configuration, [NotNull] JObject values)
		{
			Configuration = configuration;
			Values = values;
		}

		public IConfiguration Configuration { get; }

		public JObject Values { get; }
	}
}
