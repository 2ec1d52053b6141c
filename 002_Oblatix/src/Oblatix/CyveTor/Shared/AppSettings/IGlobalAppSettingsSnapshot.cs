using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.AppSettings
{
	public interface IGlobalAppSettingsSnapshot
	{
		[NotNull]
		IConfiguration Configuration { get; }

		/// <summary>
		/// A stored value by its dotted path ("Leave.ApprovalRequired"), or null.
		/// </summary>
		[CanBeNull]
		JToken GetValue([NotNull] string path);
	}

	internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
	{
		public GlobalAppSettingsSnapshot([NotNull] IConfiguration configuration, [NotNull] JObject values)
		{
			Configuration = configuration;
			_values = values;
		}

		public IConfiguration Configuration { get; }

		public JToken GetValue(string path)
		{
			return _values.SelectToken(path);
		}

		readonly JObject _values;
	}
}
