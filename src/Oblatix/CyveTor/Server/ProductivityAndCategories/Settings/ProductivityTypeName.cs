/*
 * Lists every productivity type together with its name translated through the given translation.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings
{
	public record ProductivityTypeName(ProductivityType ProductivityType, string Name)
	{
		/// <summary>
		/// Each productivity type with its translated name ("productivity.productive", …).
		/// </summary>
		[NotNull]
		public static ProductivityTypeName[] GetAll([NotNull] ITranslation translation)
		{
			// The key is "productivity." plus the lowercased enum name, so Unproductive gives
			// "productivity.unproductive"; the types come in Enum.GetValues order.
			return Enum.GetValues<ProductivityType>().Select(t => new ProductivityTypeName(t, translation.Translate("productivity." + t.ToString().ToLowerInvariant()))).ToArray();
		}
	}
}
