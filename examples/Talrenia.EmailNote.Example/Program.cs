/*
 * Builds the example web host. The SQLite-backed EmailNote context, folder attachments, email
 * client, logic and IEmailSender are all registered as scoped services. Startup then creates the
 * attachment folder and the schema, and signs every request in.
 */
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Example;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Mvc;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<EmailNoteDbContext<int>>(o => o.UseSqlite(builder.Configuration.GetConnectionString("EmailNote")));
// Resolves the interface to the same scoped instance that AddDbContext creates, so logic, client
// and attachments share one change tracker per request.
builder.Services.AddScoped<IEmailNoteDbContext<int>>(s => s.GetRequiredService<EmailNoteDbContext<int>>());
builder.Services.AddScoped<IAttachmentDispatcher<int>, FolderAttachments<int, EmailNoteDbContext<int>>>();
builder.Services.AddScoped<IEmailClient<int>, EmailClient<int>>();
builder.Services.AddScoped<EmailClientLogic>();
builder.Services.AddScoped<IEmailSender, EmailSender<int>>();

var app = builder.Build();
Directory.CreateDirectory(app.Configuration["AttachmentFolder"]!);
using (var scope = app.Services.CreateScope())
{
    // The context is scoped, so it can only be resolved inside a scope before any request exists.
    scope.ServiceProvider.GetRequiredService<EmailNoteDbContext<int>>().Database.EnsureCreated();
}
app.UseSignInStandIn(app.Configuration["UserName"]!);
app.MapControllerRoute("default", "{controller}/{action}/{id?}");
app.Run();
