/*
 * Implements the ASP.NET Identity email sender by building an email note from the message, queuing
 * it with configuration looked up under "AspNetIdentity", then sending the queued entry by its id.
 */
using Microsoft.AspNetCore.Identity.UI.Services;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Mvc;

public class EmailSender<TKey> : IEmailSender where TKey : struct, IEquatable<TKey>
{
    private readonly IEmailNoteDbContext<TKey> db;
    private readonly IEmailClient<TKey> emailClient;

    public EmailSender(IEmailClient<TKey> emailClient, IEmailNoteDbContext<TKey> db)
    {
        this.emailClient = emailClient;
        this.db = db;
    }

    public virtual async Task SendEmailAsync(string email, string subject, string htmlMessage)
    {
        var config = await emailClient.GetConfigurationSettings("AspNetIdentity");

        var emailNote = db.EmailNote.New();

        emailNote.ToAddress = email;
        emailNote.Subject = subject;
        emailNote.Body = htmlMessage;
        // The Identity interface passes the body as HTML, so the note is flagged accordingly.
        emailNote.IsBodyHtml = true;

        var result = await emailClient.QueueEmail(emailNote, config, null);

        try
        {
            // Sending depends on the queue id returned by QueueEmail, so queuing must come first.
            await emailClient.SendEmail(result.IDEmailQueue);
        }
        catch
        {
        }
    }
}
