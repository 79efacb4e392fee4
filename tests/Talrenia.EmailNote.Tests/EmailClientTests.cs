/*
 * Integration tests that boot the example host in memory, against a temporary SQLite file, an
 * attachment folder and a local SMTP server. They call EmailClientLogic directly or over HTTP.
 * Each test gets its own service scope signed in as "alice", so the logic, context and email
 * client share one context per test. The database file lasts for the whole class, so tag codes are
 * seeded only once. Each test adds its own notes and checks only rows keyed by those notes' IDs.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using netDumbster.smtp;
using Talrenia.Attachments.Common.Models;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Example;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Models;
using Talrenia.EmailNote.Mvc.Helpers;
using Talrenia.EmailNote.Mvc.ViewModels;
using Xunit;

namespace Talrenia.EmailNote.Tests;

/// <summary>
/// Starts the example Program with its settings replaced, and holds the temporary folder and SMTP
/// server that every test in the class shares.
/// </summary>
public sealed class ExampleHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// Holds both the SQLite database file and the attachment files, which are named by attachment
    /// ID.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The port this server listens on is read back from Smtp.Configuration.Port and fed into the
    /// settings below.
    /// </summary>
    public readonly SimpleSmtpServer Smtp = SimpleSmtpServer.Start();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Only the SMTP ports are overridden, pointing both the signed-in user's section and the
        // AspNetIdentity section at the local server.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:EmailNote"] = $"Data Source={Path.Combine(Folder, "test.db")}",
            ["AttachmentFolder"] = Folder,
            ["EmailConfiguration:alice:SmtpPort"] = $"{Smtp.Configuration.Port}",
            ["EmailConfiguration:AspNetIdentity:SmtpPort"] = $"{Smtp.Configuration.Port}"
        }));
    }
}

/// <summary>
/// Builds long-keyed logic by hand; the attachment dispatcher is passed as null, and the one test
/// using this class calls only Reply and Forward.
/// </summary>
public class LongKeyLogic(IHttpContextAccessor accessor, IEmailNoteDbContext<long> context, IEmailClient<long> emailClient, LinkGenerator url)
    : BaseEmailClientLogic<long>(accessor, context, emailClient, url, null!);

public class EmailClientTests : IClassFixture<ExampleHost>, IDisposable
{
    private readonly ExampleHost host;
    private readonly IServiceScope scope;
    private readonly EmailClientLogic logic;
    private readonly IEmailNoteDbContext<int> db;

    public EmailClientTests(ExampleHost host)
    {
        this.host = host;
        scope = host.Services.CreateScope();
        // The accessor's HttpContext flows with this test's async calls, so the context's UserName
        // returns "alice" during the test.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "alice")], "test")) };
        logic = scope.ServiceProvider.GetRequiredService<EmailClientLogic>();
        // Rows added through this field are tracked by the same context instance the logic reads
        // and saves through.
        db = logic.db;
        // The guard keeps later tests from re-adding the string-keyed tag rows, which would clash
        // on their keys. BUILD names the group "WORKS", which has no row, and ALL names no group.
        if (!db.CodeEmailNoteTag.Any())
        {
            db.SysEmailNoteTagGroup.Add(new SysEmailNoteTagGroup { SysValue = "SALES", TableName = "Customer, Order" });
            db.CodeEmailNoteTag.Add(new CodeEmailNoteTag { Code = "CALL", Description = "Call", EmailNoteTagGroupSys = "SALES" });
            db.CodeEmailNoteTag.Add(new CodeEmailNoteTag { Code = "BUILD", Description = "Build", EmailNoteTagGroupSys = "WORKS" });
            db.CodeEmailNoteTag.Add(new CodeEmailNoteTag { Code = "ALL", Description = "All" });
            db.SaveChanges();
        }
    }

    public void Dispose() => scope.Dispose();

    /// <summary>
    /// Saves the note first so its generated ID exists before the link rows refer to it. Every note
    /// is linked to Customer 7, tagged CALL and given a fixed SentDate so that quoted headers can
    /// be predicted.
    /// </summary>
    private async Task<EmailNote<int>> AddNote(string body, bool isBodyHtml = true, string subject = "Hello")
    {
        var note = new EmailNote<int> { Subject = subject, Body = body, IsBodyHtml = isBodyHtml, FromAddress = "bob@example.com", ToAddress = "alice@example.com, carol@example.com", CCAddress = "dave@example.com", SentDate = new DateTime(2026, 12, 1) };
        db.EmailNote.Add(note);
        db.SaveChanges();
        db.EmailNoteLink.Add(new EmailNoteLink<int> { EmailNoteID = note.IDEmailNote, TableName = "Customer", RecordID = 7 });
        db.EmailNoteTagLink.Add(new EmailNoteTagLink<int> { EmailNoteID = note.IDEmailNote, EmailNoteTagCode = "CALL" });
        await db.SaveChangesAsync();
        return note;
    }

    /// <summary>
    /// Writes the content to the host folder under the attachment's ID, the layout
    /// FolderAttachments reads. A content ID makes the attachment an inline part of the note.
    /// </summary>
    private async Task<Attachment<int>> AddAttachment(int idEmailNote, string fileName, string? contentID = null)
    {
        var attachment = new Attachment<int> { FileName = fileName };
        db.Attachment.Add(attachment);
        db.SaveChanges();
        db.AttachmentLink.Add(new AttachmentLink<int> { AttachmentID = attachment.IDAttachment, TableName = "EmailNote", RecordID = idEmailNote, ContentID = contentID });
        await db.SaveChangesAsync();
        await File.WriteAllTextAsync(FilePath(attachment), $"content of {fileName}");
        return attachment;
    }

    /// <summary>
    /// Mirrors the folder layout FolderAttachments.GetPath uses, so tests can check whether a file
    /// was written or deleted.
    /// </summary>
    private string FilePath(Attachment<int> attachment) => Path.Combine(host.Folder, $"{attachment.IDAttachment}");

    [Fact]
    public async Task GetEmailBody_PointsInlineImagesAtTheHostsAttachmentAction()
    {
        var note = await AddNote("<html><body><img src=\"cid:logo\"></body></html>");
        var image = await AddAttachment(note.IDEmailNote, "logo.png", "logo");
        var client = host.CreateClient();

        var body = await client.GetStringAsync($"/EmailClient/Body/{note.IDEmailNote}");

        // The cid:logo reference becomes the host's attachment action URL; with attachment ID 5
        // the src would read /EmailClient/_EmailAttachment/5.
        Assert.Equal($"<html><body><img src=\"/EmailClient/_EmailAttachment/{image.IDAttachment}\"></body></html>", body);
        Assert.Equal("content of logo.png", await client.GetStringAsync($"/EmailClient/_EmailAttachment/{image.IDAttachment}"));
    }

    [Fact]
    public async Task GetEmailBody_WrapsPlainTextInPre()
    {
        var note = await AddNote("a <b>plain</b> line", false);

        Assert.Equal("<!DOCTYPE html><html><head></head><body><pre>a &lt;b&gt;plain&lt;/b&gt; line</pre></body></html>", await logic.GetEmailBody(note));
    }

    [Fact]
    public async Task GetEmailAttachment_TakesTheContentTypeFromTheExtension()
    {
        var note = await AddNote("<p>files</p>");
        var report = await AddAttachment(note.IDEmailNote, "report.pdf");
        var unknown = await AddAttachment(note.IDEmailNote, "data.zzz");

        var result = (FileStreamResult)(await logic.GetEmailAttachment(report.IDAttachment))!;
        // Releases the open handle on the attachment file that the result's stream holds.
        result.FileStream.Dispose();

        Assert.Equal(("application/pdf", "report.pdf"), (result.ContentType, result.FileDownloadName));
        Assert.Equal("application/octet-stream", (await logic.GetEmailAttachment(unknown.IDAttachment))!.ContentType);
    }

    [Fact]
    public void CreateNote_StartsANoteForTheRecord()
    {
        var note = logic.CreateNote<EmailNoteViewModel<int>>(7, "Customer");

        Assert.Equal((true, 7, "Customer"), (note.IsNote, note.CurrentRecordID, note.CurrentTableName));
    }

    [Fact]
    public async Task SaveNote_StoresANewNoteWithItsRecordLinkAndTags()
    {
        var model = logic.CreateNote<EmailNoteViewModel<int>>(8, "Customer");
        model.Subject = "Called";
        model.Tags = ["CALL", "ALL"];

        var id = (await logic.SaveNote(model)).IDEmailNote;

        Assert.Equal("Called", await db.EmailNote.Where(a => a.IDEmailNote == id).Select(a => a.Subject).SingleAsync());
        Assert.True(await db.EmailNoteLink.AnyAsync(a => a.EmailNoteID == id && a.RecordID == 8 && a.TableName == "Customer"));
        // The order of the tag rows is not relied on, so the codes are sorted before comparing.
        Assert.Equal(["ALL", "CALL"], await db.EmailNoteTagLink.Where(a => a.EmailNoteID == id).Select(a => a.EmailNoteTagCode).OrderBy(a => a).ToListAsync());
    }

    [Fact]
    public async Task SaveNote_EditedNoteKeepsItsSentDateAndDropsRemovedTags()
    {
        var note = await AddNote("<p>first</p>");
        var model = await logic._EditNote<EmailNoteViewModel<int>>(note.IDEmailNote);
        model.Subject = "Edited";
        model.SentDate = DateTime.Now;
        model.Tags = ["ALL"];

        await logic.SaveNote(model);

        var stored = await db.EmailNote.Where(a => a.IDEmailNote == note.IDEmailNote).Select(a => new { a.Subject, a.SentDate }).SingleAsync();
        // The expected date is the one AddNote stored, not the value the model was given.
        Assert.Equal(("Edited", new DateTime(2026, 12, 1)), (stored.Subject, stored.SentDate));
        Assert.Equal(["ALL"], await db.EmailNoteTagLink.Where(a => a.EmailNoteID == note.IDEmailNote).Select(a => a.EmailNoteTagCode).ToListAsync());
    }

    [Fact]
    public async Task EditNote_LoadsAnEmailWithTagsTableInlineImagesAndAttachments()
    {
        var note = await AddNote("<p><img src=\"cid:pic\"></p>");
        var image = await AddAttachment(note.IDEmailNote, "pic.png", "pic");
        await AddAttachment(note.IDEmailNote, "file.txt");

        var email = await logic._EditNote<EmailNoteViewModel<int>>(note.IDEmailNote);

        Assert.Equal(["CALL"], email.Tags);
        Assert.Equal("Customer", email.CurrentTableName);
        Assert.Equal($"<p><img src=\"/EmailClient/_EmailAttachment/{image.IDAttachment}\"></p>", email.Body);
        Assert.Equal("file.txt", Assert.Single(email.EmailAttachments!).FileName);
    }

    [Fact]
    public async Task NewEmail_IsFromTheSignedInUsersAddress()
    {
        var email = (await logic.NewEmail<EmailNoteViewModel<int>>(7, "Customer"))!;

        Assert.Equal(("alice@example.com", 7), (email.FromAddress, email.CurrentRecordID));
    }

    [Fact]
    public async Task Reply_QuotesTheHtmlEmailAndKeepsItsLinks()
    {
        var note = await AddNote("<html><body><p>Hi</p></body></html>", subject: "<Hello>");

        var reply = await logic.Reply<EmailNoteViewModel<int>>(note.IDEmailNote);

        Assert.Equal(("RE: <Hello>", "alice@example.com"), (reply.EmailNote.Subject, reply.EmailNote.FromAddress));
        Assert.Contains("<b>Subject:</b> &lt;Hello&gt;<br><br><p>Hi</p>", reply.EmailNote.Body);
        Assert.Contains("<hr><br><b>From:</b> bob@example.com<br><b>Sent:</b> Tuesday, December 1, 2026<br><b>To:</b> alice@example.com; carol@example.com; dave@example.com", reply.EmailNote.Body);
        Assert.Equal(7, Assert.Single(reply.EmailNoteLinks).RecordID);
    }

    [Fact]
    public async Task Reply_AddressesAllButTheUserAndQuotesPlainTextOnce()
    {
        var note = await AddNote("Original", false, "re: <Hello>");

        var reply = (await logic.Reply<EmailNoteViewModel<int>>(note.IDEmailNote)).EmailNote;

        Assert.Equal(("carol@example.com, dave@example.com, bob@example.com", "re: <Hello>"), (reply.ToAddress, reply.Subject));
        // The quote opens with two blank lines and a rule of 75 dashes, and the original text
        // appears once, at the very end.
        Assert.StartsWith($"\r\n\r\n{new string('-', 75)}\r\nFrom: bob@example.com\r\n", reply.Body);
        Assert.EndsWith("Subject: re: <Hello>\r\n\r\nOriginal", reply.Body);
    }

    [Fact]
    public async Task Forward_QuotesTheEmailForNewAddresses()
    {
        var note = await AddNote("<p>Hi</p>", subject: "<Hello>");

        var forward = await logic.Forward<EmailNoteViewModel<int>>(note.IDEmailNote);

        Assert.Equal(("FW: <Hello>", note.IDEmailNote, ""), (forward.EmailNote.Subject, forward.EmailNote.ForwardEmailNoteID, forward.EmailNote.ToAddress));
        Assert.EndsWith("<b>To:</b> alice@example.com, carol@example.com<br/><b>Subject:</b> &lt;Hello&gt;<br/><br/><p>Hi</p>", forward.EmailNote.Body);
        Assert.Equal(7, Assert.Single(forward.EmailNoteLinks).RecordID);
    }

    [Fact]
    public async Task ReplyAndForward_FindTheEmailByANonIntKey()
    {
        var services = scope.ServiceProvider;
        using var context = new EmailNoteDbContext<long>(new DbContextOptionsBuilder<EmailNoteDbContext<long>>().UseSqlite($"Data Source={Path.Combine(host.Folder, "long.db")}").Options, logic.accessor);
        context.Database.EnsureCreated();
        var note = new EmailNote<long> { Subject = "Hello", Body = "<p>Hi</p>", IsBodyHtml = true, FromAddress = "bob@example.com", ToAddress = "alice@example.com" };
        context.EmailNote.Add(note);
        context.SaveChanges();
        var longLogic = new LongKeyLogic(logic.accessor, context, new EmailClient<long>(context, services.GetRequiredService<IConfiguration>(), null!), services.GetRequiredService<LinkGenerator>());

        Assert.Equal("RE: Hello", (await longLogic.Reply<EmailNoteViewModel<long>>(note.IDEmailNote)).EmailNote.Subject);
        Assert.Equal("FW: Hello", (await longLogic.Forward<EmailNoteViewModel<long>>(note.IDEmailNote)).EmailNote.Subject);
    }

    [Fact]
    public async Task Send_StoresAndQueuesAForwardWithItsAttachmentsAndLinks()
    {
        var original = await AddNote("<p>see attached</p>");
        var file = await AddAttachment(original.IDEmailNote, "file.txt");
        var forward = await logic.Forward<EmailNoteViewModel<int>>(original.IDEmailNote);
        forward.EmailNote.ToAddress = "erin@example.com; frank@example.com;";
        forward.EmailNote.Subject = "Forwarded file";
        forward.EmailNote.Tags = ["CALL"];
        forward.EmailNote.CurrentRecordID = 9;
        forward.EmailNote.CurrentTableName = "Order";

        await logic.Send(forward.EmailNote, forward.EmailNoteLinks);

        var id = forward.EmailNote.IDEmailNote;
        Assert.Equal("erin@example.com, frank@example.com", await db.EmailNote.Where(a => a.IDEmailNote == id).Select(a => a.ToAddress).SingleAsync());
        Assert.Equal(["Customer7", "Order9"], await db.EmailNoteLink.Where(a => a.EmailNoteID == id).Select(a => a.TableName + a.RecordID).OrderBy(a => a).ToListAsync());
        Assert.True(await db.EmailNoteTagLink.AnyAsync(a => a.EmailNoteID == id && a.EmailNoteTagCode == "CALL"));
        Assert.True(await db.AttachmentLink.AnyAsync(a => a.RecordID == id && a.AttachmentID == file.IDAttachment));
        var queue = await db.EmailQueue.SingleAsync(a => a.EmailNoteID == id);
        Assert.Equal("alice@example.com", queue.Configuration.EmailAddress);

        // Delivers the queued row for real, through the local SMTP server set up by the host.
        await logic.EmailClient.SendEmail(queue.IDEmailQueue);

        var mail = host.Smtp.ReceivedEmail.Single(a => a.Headers["Subject"] == "Forwarded file");
        Assert.Equal(2, mail.ToAddresses.Length);
        // The attachment travels base64-encoded in the raw message, so the encoded bytes are what
        // the test looks for.
        Assert.Contains(Convert.ToBase64String("content of file.txt"u8), mail.Data);
    }

    [Fact]
    public async Task PrivacyGroups_AreCreatedSavedAndDeletedWithTheirDetails()
    {
        var group = db.EmailNotePrivacyGroups.New();
        group.Description = "Managers";
        var id = (await logic.CreateGroup(group)).IDEmailNotePrivacyGroups;
        await logic.SaveGroup(new EmailNotePrivacyGroups<int> { IDEmailNotePrivacyGroups = id, Description = "Directors" });
        await logic._CreateGroupDetail(id, "Admin");
        var guest = await logic._CreateGroupDetail(id, "Guest");

        await logic.DeleteGroupDetail(guest.IDEmailNotePrivacyGroupsDetail);

        Assert.Equal("Directors", await db.EmailNotePrivacyGroups.Where(a => a.IDEmailNotePrivacyGroups == id).Select(a => a.Description).SingleAsync());
        Assert.Equal(["Admin"], await db.EmailNotePrivacyGroupsDetail.Where(a => a.EmailNotePrivacyGroupsID == id).Select(a => a.RoleName).ToListAsync());

        await logic.DeleteGroup(id);

        Assert.Null(await logic.GetGroup(id));
        Assert.False(await db.EmailNotePrivacyGroupsDetail.AnyAsync(a => a.EmailNotePrivacyGroupsID == id));
    }

    [Fact]
    public async Task DeleteNote_RemovesItsRowsAndTheAttachmentsThatNothingElseLinks()
    {
        var note = await AddNote("<p>bye</p>");
        var other = await AddNote("<p>stays</p>");
        var own = await AddAttachment(note.IDEmailNote, "own.txt");
        var shared = await AddAttachment(other.IDEmailNote, "shared.txt");
        // This link is not saved here; it is committed by the SaveChangesAsync that QueueEmail
        // runs next.
        db.AttachmentLink.Add(new AttachmentLink<int> { AttachmentID = shared.IDAttachment, TableName = "EmailNote", RecordID = note.IDEmailNote });
        // Queues the note so that DeleteNote has a queue row to remove.
        await logic.EmailClient.QueueEmail(note, await logic.EmailClient.GetConfigurationSettings("alice"), null);

        await logic.DeleteNote(note);

        var id = note.IDEmailNote;
        Assert.False(await db.EmailNote.AnyAsync(a => a.IDEmailNote == id));
        Assert.False(await db.EmailNoteLink.AnyAsync(a => a.EmailNoteID == id) || await db.EmailNoteTagLink.AnyAsync(a => a.EmailNoteID == id));
        Assert.False(await db.EmailQueue.AnyAsync(a => a.EmailNoteID == id) || await db.AttachmentLink.AnyAsync(a => a.RecordID == id));
        Assert.False(File.Exists(FilePath(own)) || await db.Attachment.AnyAsync(a => a.IDAttachment == own.IDAttachment));
        Assert.True(File.Exists(FilePath(shared)) && await db.Attachment.AnyAsync(a => a.IDAttachment == shared.IDAttachment));
    }

    [Fact]
    public void GetEmailNoteTags_GivesTheTableGroupsTagsAndTheCommonOnes()
    {
        Assert.Equal(["ALL", "CALL"], logic.GetEmailNoteTags("Order").Select(a => a.Value).OrderBy(a => a).ToList());
        Assert.Equal(["ALL"], logic.GetEmailNoteTags("Invoice").Select(a => a.Value).ToList());
    }

    [Fact]
    public void StripHtmlRegex_GivesTheTextOfHtml()
    {
        Assert.Equal("a & b", logic.StripHtmlRegex("<p>a &amp; <b>b</b></p>"));
    }

    [Fact]
    public async Task EmailSender_QueuesAndSendsWithTheAspNetIdentityConfiguration()
    {
        await scope.ServiceProvider.GetRequiredService<IEmailSender>().SendEmailAsync("gina@example.com", "Confirm", "<p>Click</p>");

        var mail = host.Smtp.ReceivedEmail.Single(a => a.Headers["Subject"] == "Confirm");
        Assert.Equal("noreply@example.com", mail.FromAddress.Address);
        Assert.True(await db.EmailQueue.AnyAsync(a => a.Configuration.EmailAddress == "noreply@example.com"));
    }
}
