/*
 * Maps the email note, record link, tag link, privacy group, queue, tag and attachment entities
 * into one EF Core context. Each one is exposed as an IEntitySet of its interface, so logic
 * written against IEmailNoteDbContext never names the concrete classes. The context also reports
 * the signed-in user's name, taken from the current HTTP request.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Models;
using Talrenia.Common.EFCore;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Data;

/// <summary>
/// This is the contract that logic and the email client depend on. SaveChanges and SaveChangesAsync
/// are declared here so callers can commit through the interface without seeing DbContext.
/// </summary>
public interface IEmailNoteDbContext<TKey>
{
    IEntitySet<IEmailNote<TKey>> EmailNote { get; }
    IEntitySet<IEmailNoteLink<TKey>> EmailNoteLink { get; }
    IEntitySet<IEmailNoteTagLink<TKey>> EmailNoteTagLink { get; }
    IEntitySet<IEmailNotePrivacyGroups<TKey>> EmailNotePrivacyGroups { get; }
    IEntitySet<IEmailNotePrivacyGroupsDetail<TKey>> EmailNotePrivacyGroupsDetail { get; }
    IEntitySet<IEmailQueue<TKey>> EmailQueue { get; }
    IEntitySet<ISysEmailNoteTagGroup> SysEmailNoteTagGroup { get; }
    IEntitySet<ICodeEmailNoteTag> CodeEmailNoteTag { get; }
    IEntitySet<IAttachment<TKey>> Attachment { get; }
    IEntitySet<IAttachmentLink<TKey>> AttachmentLink { get; }
    string UserName { get; }
    int SaveChanges();
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public class EmailNoteDbContext<TKey> : DbContext, IEmailNoteDbContext<TKey>
{
    private readonly IHttpContextAccessor accessor;

    public EmailNoteDbContext(DbContextOptions<EmailNoteDbContext<TKey>> options, IHttpContextAccessor accessor) : base(options)
    {
        this.accessor = accessor;
    }

    /// <summary>
    /// Each access builds a fresh wrapper over Set of the mapped class. Queries written against the
    /// interface type therefore still run in the database.
    /// </summary>
    public virtual IEntitySet<IEmailNote<TKey>> EmailNote => Entities<IEmailNote<TKey>, EmailNote<TKey>>();
    public virtual IEntitySet<IEmailNoteLink<TKey>> EmailNoteLink => Entities<IEmailNoteLink<TKey>, EmailNoteLink<TKey>>();
    public virtual IEntitySet<IEmailNoteTagLink<TKey>> EmailNoteTagLink => Entities<IEmailNoteTagLink<TKey>, EmailNoteTagLink<TKey>>();
    public virtual IEntitySet<IEmailNotePrivacyGroups<TKey>> EmailNotePrivacyGroups => Entities<IEmailNotePrivacyGroups<TKey>, EmailNotePrivacyGroups<TKey>>();
    public virtual IEntitySet<IEmailNotePrivacyGroupsDetail<TKey>> EmailNotePrivacyGroupsDetail => Entities<IEmailNotePrivacyGroupsDetail<TKey>, EmailNotePrivacyGroupsDetail<TKey>>();
    public virtual IEntitySet<IEmailQueue<TKey>> EmailQueue => Entities<IEmailQueue<TKey>, EmailQueue<TKey>>();
    public virtual IEntitySet<ISysEmailNoteTagGroup> SysEmailNoteTagGroup => Entities<ISysEmailNoteTagGroup, SysEmailNoteTagGroup>();
    public virtual IEntitySet<ICodeEmailNoteTag> CodeEmailNoteTag => Entities<ICodeEmailNoteTag, CodeEmailNoteTag>();
    public virtual IEntitySet<IAttachment<TKey>> Attachment => Entities<IAttachment<TKey>, Attachment<TKey>>();
    public virtual IEntitySet<IAttachmentLink<TKey>> AttachmentLink => Entities<IAttachmentLink<TKey>, AttachmentLink<TKey>>();

    /// <summary>
    /// Gives an empty string when there is no current request or the user has no name, for example
    /// in work done outside a request.
    /// </summary>
    public virtual string UserName => accessor.HttpContext?.User.Identity?.Name ?? "";

    /// <summary>
    /// TEntity must be a class that implements T and has a parameterless constructor, so the
    /// wrapper can create and cast between the interface and the mapped class.
    /// </summary>
    protected virtual IEntitySet<T> Entities<T, TEntity>() where TEntity : class, T, new() => new EntitySet<T, TEntity>(Set<TEntity>());

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The properties above are not DbSet properties, so EF Core finds no entities through
        // them; only the types listed here enter the model. A new entity type must be added to
        // this list, or Set of it fails at runtime.
        foreach (var type in new[] { typeof(EmailNote<TKey>), typeof(EmailNoteLink<TKey>), typeof(EmailNoteTagLink<TKey>), typeof(EmailNotePrivacyGroups<TKey>),
            typeof(EmailNotePrivacyGroupsDetail<TKey>), typeof(EmailQueue<TKey>), typeof(SysEmailNoteTagGroup), typeof(CodeEmailNoteTag), typeof(Attachment<TKey>), typeof(AttachmentLink<TKey>) })
        {
            // Strips the generic arity suffix from the table name: EmailNote of int is named
            // "EmailNote`1" and becomes table "EmailNote". Non-generic names such as
            // CodeEmailNoteTag pass through unchanged.
            modelBuilder.Entity(type).ToTable(type.Name.Split('`')[0]);
        }
    }
}
