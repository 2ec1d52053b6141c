namespace Oblatix.CyveTor.Server.Mailing;

/// <summary>
/// The model of a mail: the template that renders it and the images that it shows inline.
/// </summary>
public interface IMailTemplateViewModel
{
	[NotNull]
	string TemplateName { get; }

	[NotNull]
	IReadOnlyList<Attachment> Attachments { get; }
}

/// <summary>
/// An inline file of a mail; the template names it by its file name.
/// </summary>
public record Attachment(string FileName, string MediaType, byte[] Content);

/// <summary>
/// The mail images shipped with the program (embedded, "mail/…").
/// </summary>
public static class MailAttachmentHelper
{
	public static Attachment ChevronLeftMjml => Read("mail/chevron-left.png");

	public static Attachment ChevronRightMjml => Read("mail/chevron-right.png");

	/// <summary>
	/// The images that every mail template shows ("mail/template/…").
	/// </summary>
	[NotNull]
	public static IEnumerable<Attachment> GetTemplateImages()
	{
		return MainAssembly.Current.GetManifestResourceNames().Where(n => n.StartsWith("mail/template/")).Order().Select(Read);
	}

	static Attachment Read(string resourceName)
	{
		using var stream = MainAssembly.Current.GetManifestResourceStream(resourceName);
		using var content = new MemoryStream();
		stream.CopyTo(content);
		return new Attachment(Path.GetFileName(resourceName), "image/png", content.ToArray());
	}
}
