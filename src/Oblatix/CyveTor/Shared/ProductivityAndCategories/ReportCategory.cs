namespace Oblatix.CyveTor.Shared.ProductivityAndCategories
{
	public enum ProductivityType
	{
		Neutral,
		Productive,
		Unproductive
	}

	/// <summary>
	/// A category of the reports: the time of its tags. A built-in one has a translation key for
	/// its name.
	/// </summary>
	public record ReportCategory(int Id, string Name, string NameTranslationKey, string Color, string[] Tags);
}
