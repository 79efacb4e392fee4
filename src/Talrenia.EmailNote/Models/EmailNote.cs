/*
 * Entity classes for email notes and the rows that hang off them. These include links to any
 * record by table name and key, tag links, privacy groups with role details, the send queue, tag
 * groups and tag codes. Each class implements an interface of the same shape, which the context
 * and logic work through. Some interfaces leave out the [Key] property, so code typed by them
 * cannot read that key.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrenia.EmailNote.Models;

public interface IEmailNote<TKey>
{
    /// <summary>
    /// A default value means the note is not saved yet; QueueEmail saves such a note before queuing
    /// it.
    /// </summary>
    TKey IDEmailNote { get; set; }
    string Subject { get; set; }
    string? Body { get; set; }
    /// <summary>
    /// When HtmlBody is set, SendEmail sends it as HTML in place of Body.
    /// </summary>
    string? HtmlBody { get; set; }
    /// <summary>
    /// Says whether Body itself holds HTML; a plain-text body is shown inside a pre element.
    /// </summary>
    bool IsBodyHtml { get; set; }
    bool IsNote { get; set; }
    string FromAddress { get; set; }
    /// <summary>
    /// Holds several addresses as one comma-separated string.
    /// </summary>
    string ToAddress { get; set; }
    string? CCAddress { get; set; }
    DateTime? SentDate { get; set; }
}

public class EmailNote<TKey> : IEmailNote<TKey>
{
    [Key]
    public TKey IDEmailNote { get; set; } = default!;
    public string Subject { get; set; } = "";
    public string? Body { get; set; }
    public string? HtmlBody { get; set; }
    public bool IsBodyHtml { get; set; }
    public bool IsNote { get; set; }
    public string FromAddress { get; set; } = "";
    public string ToAddress { get; set; } = "";
    public string? CCAddress { get; set; }
    public DateTime? SentDate { get; set; }
}

public interface IEmailNoteLink<TKey>
{
    /// <summary>
    /// Ties a note to a row of any table: TableName names the table and RecordID that row's key,
    /// for example Customer 7.
    /// </summary>
    TKey EmailNoteID { get; set; }
    TKey RecordID { get; set; }
    string TableName { get; set; }
}

public class EmailNoteLink<TKey> : IEmailNoteLink<TKey>
{
    [Key]
    public TKey IDEmailNoteLink { get; set; } = default!;
    public TKey EmailNoteID { get; set; } = default!;
    public TKey RecordID { get; set; } = default!;
    public string TableName { get; set; } = "";
}

public interface IEmailNoteTagLink<TKey>
{
    TKey EmailNoteID { get; set; }
    /// <summary>
    /// Refers to a CodeEmailNoteTag by its string Code.
    /// </summary>
    string EmailNoteTagCode { get; set; }
}

public class EmailNoteTagLink<TKey> : IEmailNoteTagLink<TKey>
{
    [Key]
    public TKey IDEmailNoteTagLink { get; set; } = default!;
    public TKey EmailNoteID { get; set; } = default!;
    public string EmailNoteTagCode { get; set; } = "";
}

public interface IEmailNotePrivacyGroups<TKey>
{
    TKey IDEmailNotePrivacyGroups { get; set; }
    string Description { get; set; }
}

public class EmailNotePrivacyGroups<TKey> : IEmailNotePrivacyGroups<TKey>
{
    [Key]
    public TKey IDEmailNotePrivacyGroups { get; set; } = default!;
    public string Description { get; set; } = "";
}

public interface IEmailNotePrivacyGroupsDetail<TKey>
{
    TKey IDEmailNotePrivacyGroupsDetail { get; set; }
    /// <summary>
    /// Points at the owning privacy group; RoleName names the role that the detail adds to the
    /// group.
    /// </summary>
    TKey EmailNotePrivacyGroupsID { get; set; }
    string RoleName { get; set; }
}

public class EmailNotePrivacyGroupsDetail<TKey> : IEmailNotePrivacyGroupsDetail<TKey>
{
    [Key]
    public TKey IDEmailNotePrivacyGroupsDetail { get; set; } = default!;
    public TKey EmailNotePrivacyGroupsID { get; set; } = default!;
    public string RoleName { get; set; } = "";
}

public interface IEmailQueue<TKey>
{
    TKey IDEmailQueue { get; set; }
    TKey EmailNoteID { get; set; }
    /// <summary>
    /// Stored as owned columns of the queue row, so each queued send keeps the settings it was
    /// queued with.
    /// </summary>
    EmailConfiguration Configuration { get; set; }
    DateTime SendDate { get; set; }
}

public class EmailQueue<TKey> : IEmailQueue<TKey>
{
    [Key]
    public TKey IDEmailQueue { get; set; } = default!;
    public TKey EmailNoteID { get; set; } = default!;
    public EmailConfiguration Configuration { get; set; } = new();
    public DateTime SendDate { get; set; }
}

public interface ISysEmailNoteTagGroup
{
    string SysValue { get; set; }
    /// <summary>
    /// Lists the tables a tag group applies to as one string, such as "Customer, Order".
    /// </summary>
    string? TableName { get; set; }
}

public class SysEmailNoteTagGroup : ISysEmailNoteTagGroup
{
    [Key]
    public string SysValue { get; set; } = "";
    public string? TableName { get; set; }
}

public interface ICodeEmailNoteTag
{
    string Code { get; set; }
    string Description { get; set; }
    /// <summary>
    /// Names the SysValue of the tag's group; null leaves the tag outside any group.
    /// </summary>
    string? EmailNoteTagGroupSys { get; set; }
}

public class CodeEmailNoteTag : ICodeEmailNoteTag
{
    [Key]
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public string? EmailNoteTagGroupSys { get; set; }
}
