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
		/// <summary>
		/// The stored settings are read when first asked for.
		/// </summary>
		public GlobalAppSettingsSnapshot([NotNull] IConfiguration configuration, [NotNull] Func<JObject> readValues)
		{
			Configuration = configuration;
			_values = new Lazy<JObject>(readValues);
		}

		public IConfiguration Configuration { get; }

		public JObject Values => _values.Value;

		readonly Lazy<JObject> _values;
	}
}
