/*
 * Looks up UI texts by key in the English dictionary read from the embedded en.json resource.
 * TranslationCache builds that Translation once and hands the same instance to every caller.
 */
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.TranslationServices
{
	public class Translation : ITranslation
	{
		public Translation([NotNull] IReadOnlyDictionary<string, string> texts)
		{
			_texts = texts;
		}

		public string Translate(string key)
		{
			// A missing key, or one mapped to null, falls back to the key itself.
			return _texts.GetValueOrDefault(key) ?? key;
		}

		readonly IReadOnlyDictionary<string, string> _texts;
	}

	/// <summary>
	/// The English translation (en.json, embedded in the program), read once.
	/// </summary>
	public class TranslationCache
	{
		[ItemNotNull]
		public Task<Translation> GetTranslationAsync(CancellationToken cancellationToken = default)
		{
			return Task.FromResult(_translation.Value);
		}

		/// <summary>
		/// Lazy's default thread-safe mode reads and parses the resource only once, even under
		/// concurrent first calls.
		/// </summary>
		readonly Lazy<Translation> _translation = new(() =>
		{
			using var reader = new StreamReader(MainAssembly.Current.GetManifestResourceStream("en.json"));
			return new Translation(JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd()));
		});
	}
}
