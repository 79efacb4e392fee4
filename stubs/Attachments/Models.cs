// Stand-in for the maker's library Talrenia.Attachments.Common: the attachment models this project calls.
using System.ComponentModel.DataAnnotations;

namespace Talrenia.Attachments.Common.Models;

public interface IAttachment<TKey>
{
    TKey IDAttachment { get; set; }
    string FileName { get; set; }
    string? Description { get; set; }
}

public interface IAttachmentLink<TKey>
{
    TKey IDAttachmentLink { get; set; }
    TKey AttachmentID { get; set; }
    string TableName { get; set; }
    TKey RecordID { get; set; }
    string? ContentID { get; set; }
}

public class Attachment<TKey> : IAttachment<TKey>
{
    [Key]
    public TKey IDAttachment { get; set; } = default!;
    public string FileName { get; set; } = "";
    public string? Description { get; set; }
}

public class AttachmentLink<TKey> : IAttachmentLink<TKey>
{
    [Key]
    public TKey IDAttachmentLink { get; set; } = default!;
    public TKey AttachmentID { get; set; } = default!;
    public string TableName { get; set; } = "";
    public TKey RecordID { get; set; } = default!;
    public string? ContentID { get; set; }
}
