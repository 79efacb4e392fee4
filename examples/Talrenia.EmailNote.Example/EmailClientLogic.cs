/*
 * Fixes the generic email-and-note logic to int keys so the example host can register one concrete
 * scoped class; every dependency goes to the base unchanged.
 */
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Mvc.Helpers;

namespace Talrenia.EmailNote.Example;

public class EmailClientLogic : BaseEmailClientLogic<int>
{
    public EmailClientLogic(IHttpContextAccessor accessor, IEmailNoteDbContext<int> context, IEmailClient<int> emailClient, LinkGenerator url, IAttachmentDispatcher<int> attachmentDispatcher)
        : base(accessor, context, emailClient, url, attachmentDispatcher)
    {
    }
}
