/*
 * Extends the stored note with form state: the record and table a note is opened for, the chosen
 * tag codes, the attachments to list and the note being forwarded.
 */
using Talrenia.Attachments.Common.ViewModels;
using Talrenia.EmailNote.Models;

namespace Talrenia.EmailNote.Mvc.ViewModels;

public interface IEmailNoteViewModel<TKey> : IEmailNote<TKey> where TKey : struct
{
    TKey? CurrentRecordID { get; set; }
    string? CurrentTableName { get; set; }
    List<string> Tags { get; set; }
    List<AttachmentViewModelBase<TKey>>? EmailAttachments { get; set; }
    TKey? ForwardEmailNoteID { get; set; }
}

public class EmailNoteViewModel<TKey> : EmailNote<TKey>, IEmailNoteViewModel<TKey> where TKey : struct
{
    public TKey? CurrentRecordID { get; set; }
    public string? CurrentTableName { get; set; }
    /// <summary>
    /// Unlike the other list, Tags starts empty rather than null, so callers can add codes without
    /// a null check.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public List<AttachmentViewModelBase<TKey>>? EmailAttachments { get; set; }
    public TKey? ForwardEmailNoteID { get; set; }
}
