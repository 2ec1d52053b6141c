/*
 * Serializes any object, null included, to JSON with Newtonsoft's default settings.
 */
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared
{
	public static class JsonExtensions
	{
		[NotNull]
		public static string ToJson([CanBeNull] this object value)
		{
			return JsonConvert.SerializeObject(value);
		}
	}
}
