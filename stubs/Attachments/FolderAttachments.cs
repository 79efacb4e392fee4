// Stand-in for the maker's library Talrenia.Attachments.Common: keeps each attachment's content as a file,
// named by its IDAttachment, in the folder that the setting "AttachmentFolder" names.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Talrenia.Attachments.Common.Models;

namespace Talrenia.Attachments.Common.Helpers;

public interface IAttachmentDispatcher<TKey>
{
    IAttachments<TKey>? GetIAttachments(IAttachment<TKey> attachment);
}

public interface IAttachments<TKey>
{
    Task<Stream?> DownloadStreamingAsync(TKey id, bool thumbnail);
    Task DeleteAsync(TKey id);
}

public class FolderAttachments<TKey, TContext> : IAttachmentDispatcher<TKey>, IAttachments<TKey> where TContext : DbContext
{
    private readonly TContext db;
    private readonly string folder;

    public FolderAttachments(TContext db, IConfiguration configuration)
    {
        this.db = db;
        folder = configuration["AttachmentFolder"]!;
    }

    public virtual IAttachments<TKey>? GetIAttachments(IAttachment<TKey> attachment) => this;

    public virtual string GetPath(TKey id) => Path.Combine(folder, $"{id}");

    public virtual Task<Stream?> DownloadStreamingAsync(TKey id, bool thumbnail) => Task.FromResult<Stream?>(File.OpenRead(GetPath(id)));

    public virtual async Task DeleteAsync(TKey id)
    {
        File.Delete(GetPath(id));
        db.Remove((await db.Set<Attachment<TKey>>().FindAsync(id))!);
        await db.SaveChangesAsync();
    }
}
