/*
 * Turns email notes into queued sends and later delivers them over SMTP. QueueEmail saves the note
 * if it is new, then adds a queue row holding the sender's SMTP settings and send time. SendEmail
 * reads that row back and builds a MailMessage from the note and from the attachments linked to it
 * under table "EmailNote". It then hands the message to SmtpClient. Sender settings come from
 * configuration, keyed by user name.
 */
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Helpers;

public interface IEmailClient<TKey>
{
    Task<EmailConfiguration> GetConfigurationSettings(string userName);
    Task<IEmailQueue<TKey>> QueueEmail(IEmailNote<TKey> emailNote, EmailConfiguration configuration, DateTime? sendDate);
    Task SendEmail(TKey idEmailQueue);
}

public class EmailClient<TKey> : IEmailClient<TKey> where TKey : struct, IEquatable<TKey>
{
    private readonly IEmailNoteDbContext<TKey> db;
    private readonly IConfiguration configuration;
    private readonly IAttachmentDispatcher<TKey> attachmentDispatcher;

    public EmailClient(IEmailNoteDbContext<TKey> db, IConfiguration configuration, IAttachmentDispatcher<TKey> attachmentDispatcher)
    {
        this.db = db;
        this.configuration = configuration;
        this.attachmentDispatcher = attachmentDispatcher;
    }

    public virtual Task<EmailConfiguration> GetConfigurationSettings(string userName)
    {
        // Binds the section EmailConfiguration:{userName}, so user "alice" reads keys such as
        // EmailConfiguration:alice:SmtpPort. Get gives null when the section is absent; the ! only
        // silences the compiler.
        return Task.FromResult(configuration.GetSection($"EmailConfiguration:{userName}").Get<EmailConfiguration>()!);
    }

    public virtual async Task<IEmailQueue<TKey>> QueueEmail(IEmailNote<TKey> emailNote, EmailConfiguration configuration, DateTime? sendDate)
    {
        // A default key (0 for int) marks an unsaved note. It is saved first so the database
        // assigns IDEmailNote before the queue row refers to it.
        if (emailNote.IDEmailNote.Equals(default(TKey)))
        {
            db.EmailNote.Add(emailNote);
            await db.SaveChangesAsync();
        }
        var queue = db.EmailQueue.New();
        queue.EmailNoteID = emailNote.IDEmailNote;
        queue.Configuration = configuration;
        // Without a send date the row is stamped with the current local time.
        queue.SendDate = sendDate ?? DateTime.Now;
        db.EmailQueue.Add(queue);
        await db.SaveChangesAsync();
        return queue;
    }

    public virtual async Task SendEmail(TKey idEmailQueue)
    {
        // The queue row and its note must both exist; the ! only silences the compiler.
        var queue = (await db.EmailQueue.FindAsync(idEmailQueue))!;
        var note = (await db.EmailNote.FindAsync(queue.EmailNoteID))!;
        var config = queue.Configuration;
        using var message = new MailMessage
        {
            From = new MailAddress(config.EmailAddress, config.DisplayName),
            Subject = note.Subject,
            Body = note.HtmlBody ?? note.Body,
            IsBodyHtml = note.HtmlBody != null || note.IsBodyHtml
        };
        // MailAddressCollection.Add parses a comma-separated list, so a ToAddress holding two
        // addresses gives two recipients.
        message.To.Add(note.ToAddress);
        if (!string.IsNullOrEmpty(note.CCAddress))
        {
            message.CC.Add(note.CCAddress);
        }
        // ContentID comes from the link, not from the attachment, so the same file can be inline
        // for one note and a plain attachment for another.
        var attachments = await (from a in db.Attachment
                                 join l in db.AttachmentLink on a.IDAttachment equals l.AttachmentID
                                 where l.TableName == "EmailNote" && l.RecordID.Equals(note.IDEmailNote)
                                 select new { a, l.ContentID }).ToListAsync();
        foreach (var item in attachments)
        {
            // The false argument is the thumbnail flag, so the full stored content is requested.
            var stream = await attachmentDispatcher.GetIAttachments(item.a)!.DownloadStreamingAsync(item.a.IDAttachment, false);
            var attachment = new Attachment(stream!, item.a.FileName) { ContentId = item.ContentID };
            // A content ID marks a part that the HTML body shows through a cid: reference, so it
            // is sent inline; parts without one are regular attachments.
            attachment.ContentDisposition!.Inline = item.ContentID != null;
            message.Attachments.Add(attachment);
        }
        // Disposing the message at the end of the method also disposes its attachments and their
        // streams.
        using var client = new SmtpClient(config.SmtpHost, config.SmtpPort);
        await client.SendMailAsync(message);
    }
}
