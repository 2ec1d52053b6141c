namespace Oblatix.CyveTor.Shared.TranslationServices
{
	public interface ITranslation
	{
		/// <summary>
		/// The text of the key; the key itself when the translation has no such key.
		/// </summary>
		[NotNull]
		string Translate([NotNull] string key);
	}
}
