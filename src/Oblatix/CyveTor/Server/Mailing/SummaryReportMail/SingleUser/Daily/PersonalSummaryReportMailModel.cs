/*
 * Carries the data for a personal report mail that is rendered from a named template. The
 * attachment set is built by an iterator each time it is read.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalSummaryReportMailModel(
    string? Subject,
    string Title,
    string? Subtitle,
    MailReportPeriod Period,
    PersonalReportMailDataModel UserRangeData,
    Translation Translation
) : IMailTemplateViewModel
{
    public string TemplateName => "PersonalRangeReportMailMjml";

    /// <summary>
    /// Each read runs the iterator to its end and returns a new list, so repeated reads repeat the
    /// work.
    /// </summary>
    public IReadOnlyList<Attachment> Attachments => GetAllAttachments().ToList();

    private IEnumerable<Attachment> GetAllAttachments()
    {
        // The two chevron images come first, followed by the template images in the order the
        // helper yields them.
        yield return MailAttachmentHelper.ChevronLeftMjml;
        yield return MailAttachmentHelper.ChevronRightMjml;

        foreach (var attachment in MailAttachmentHelper.GetTemplateImages())
        {
            yield return attachment;
        }
    }
}
