// Stand-in for the maker's library Talrenia.Attachments.Common: an attachment as a list shows it.
namespace Talrenia.Attachments.Common.ViewModels;

public class AttachmentViewModelBase<TKey>
{
    public TKey IDAttachment { get; set; } = default!;
    public string FileName { get; set; } = "";
    public string? Description { get; set; }
}
