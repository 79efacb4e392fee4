/*
 * Backs an email-and-notes client: it stores notes and emails through one database context, links
 * them to records in other tables, and prepares drafts for new mail, replies and forwards. The
 * user's mail configuration supplies the sender address and sending settings. Send and SaveNote
 * both write the email row first, because the ID it receives is needed to save tag links, record
 * links and copied attachment links. Before display, inline images that use cid: references are
 * rewritten to a local attachment action. Deleting a note also removes its tags, queue entries and
 * record links, plus any stored file that no other attachment link uses.
 */
using HtmlAgilityPack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Talrenia.Common.Collections;
using Talrenia.Common.EFCore;
using Talrenia.Common.Helpers;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.Helpers;
using Talrenia.EmailNote.Models;
using Talrenia.EmailNote.Mvc.ViewModels;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Common.Models;
using Talrenia.Attachments.Common.ViewModels;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using Microsoft.AspNetCore.Routing;

namespace Talrenia.EmailNote.Mvc.Helpers
{
	/// <summary>
	/// TKey must be a struct with IEquatable so that queries can compare keys with Equals and
	/// SaveNote can spot an unsaved record by comparing with default(TKey).
	/// </summary>
	public abstract class BaseEmailClientLogic<TKey> : BaseEmailNoteLogic
	  where TKey : struct, IEquatable<TKey>
	{
		public readonly IHttpContextAccessor accessor;
		public readonly IEmailNoteDbContext<TKey> db;
		/// <summary>
		/// Builds the attachment paths written into rewritten image sources by EmbeddedImages.
		/// </summary>
		private readonly LinkGenerator Url;
		public readonly IEmailClient<TKey> EmailClient;
		private readonly IAttachmentDispatcher<TKey> attachmentDispatcher;

		public BaseEmailClientLogic(
		  IHttpContextAccessor accessor,
		  IEmailNoteDbContext<TKey> context,
		  IEmailClient<TKey> emailClient,
		  LinkGenerator Url,
		  IAttachmentDispatcher<TKey> attachmentDispatcher)
		{
			this.accessor = accessor;
			this.db = context;
			this.EmailClient = emailClient;
			this.Url = Url;
			this.attachmentDispatcher = attachmentDispatcher;
		}

		/// <summary>
		/// Walks the HTML tree depth-first and changes each img whose src begins with "cid:" so it
		/// points at the _EmailAttachment action of the EmailClient controller. For example, src
		/// "cid:logo1" is matched against an EmailNote attachment link whose ContentID is "logo1".
		/// Sources with no matching link are left as they are. Each such image runs its own
		/// database query.
		/// </summary>
		public virtual async Task EmbeddedImages(HtmlNode node, IEmailNote<TKey> email)
		{
			if (node.Name == "img")
			{
				var src = node.Attributes["src"];
				if (src != null && src.Value.StartsWith("cid:"))
				{
					string? attachmentID = await (from a in db.Attachment
												  join l in db.AttachmentLink on a.IDAttachment equals l.AttachmentID
												  where l.TableName == "EmailNote" && l.RecordID.Equals(email.IDEmailNote) && l.ContentID == src.Value.Replace("cid:", "")
												  select a.IDAttachment.ToString()).FirstOrDefaultAsync();

					if (attachmentID != null)
					{
						src.Value =
							Url.GetPathByAction(
							"_EmailAttachment",
							"EmailClient",
							new { id = attachmentID });
					}

				}
			}


			// Recurses into every child, so images nested at any depth are handled.
			foreach (var childNode in node.ChildNodes)
			{
				await EmbeddedImages(childNode, email);
			}
		}

		/// <summary>
		/// Chooses the body to show: HtmlBody if present, otherwise Body. A plain-text Body is
		/// HTML-encoded and wrapped in a pre element so its line breaks and characters display as
		/// they are.
		/// </summary>
		public virtual async Task<string> GetEmailBody(IEmailNote<TKey> email)
		{
			var body = email.Body ?? "";
			if (email.HtmlBody != null)
			{
				body = email.HtmlBody;
			}
			else if (!email.IsBodyHtml)
			{
				body = $"<!DOCTYPE html><html><head></head><body><pre>{HttpUtility.HtmlEncode(body)}</pre></body></html>";
			}


			// If loading or rewriting the HTML throws, the exception is caught and the body is
			// returned without image rewriting.
			try
			{
				HtmlDocument doc = new HtmlDocument();
				doc.LoadHtml(body);

				await EmbeddedImages(doc.DocumentNode, email);

				body = doc.DocumentNode.OuterHtml;
			}
			catch (Exception)
			{
			}
			return body;

		}

		/// <summary>
		/// Returns null when the dispatcher gives no storage for this attachment. Otherwise it
		/// streams the file with its original name as the download name.
		/// </summary>
		public virtual async Task<FileResult?> GetEmailAttachment(TKey id)
		{
			FileResult? result = null;
			var file = db.Attachment.Find(id);


			var extension = Path.GetExtension(file.FileName);


			// Get the MIME type
			var provider = new FileExtensionContentTypeProvider();
			string? contentType;
			// The MIME type is looked up from the file extension, so ".pdf" gives application/pdf,
			// and an unknown extension falls back to a generic binary type.
			if (!provider.TryGetContentType(extension, out contentType))
			{
				contentType = "application/octet-stream";
			}

			var IAttachments = attachmentDispatcher.GetIAttachments(file);
			if (IAttachments != null)
			{
				var fileStream = await IAttachments.DownloadStreamingAsync(file.IDAttachment, false);

				result = new FileStreamResult(fileStream!, contentType);
				result.FileDownloadName = file.FileName;
			}
			return result;
		}


		/// <summary>
		/// Makes an unsaved note draft, dated now and tied to the given record and table; nothing
		/// is written to the database.
		/// </summary>
		public EmailNoteViewModel CreateNote<EmailNoteViewModel>(TKey idRecord, string tableName)
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>, new()
		{
			var email = new EmailNoteViewModel();
			email.IsNote = true;
			email.SentDate = DateTime.Now;
			email.CurrentRecordID = idRecord;
			email.CurrentTableName = tableName;

			return email;
		}
		/// <summary>
		/// FirstAsync throws when no email has this ID. Tags come from the tag links, and the table
		/// name comes from the first record link only.
		/// </summary>
		public virtual async Task<EmailNoteViewModel> _EditNote<EmailNoteViewModel>(TKey id, bool canEditNotes = true)
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>, new()
		{
			var email = await db.EmailNote.Where(a => a.IDEmailNote.Equals(id)).FirstAsync();

			var note = new EmailNoteViewModel();
			Reflection.ReflectionCopy(email, note);
			note.Tags = await db.EmailNoteTagLink.Where(a => a.EmailNoteID.Equals(id)).Select(a => a.EmailNoteTagCode).ToListAsync();
			note.CurrentTableName = await db.EmailNoteLink.Where(a => a.EmailNoteID.Equals(id)).Select(a => a.TableName).FirstOrDefaultAsync();

			// Editable notes are returned raw, with no image rewriting and no attachment list, so
			// the editor receives the stored markup unchanged.
			if (note.IsNote && canEditNotes)
			{
				return note;
			}

			try
			{
				var doc = new HtmlDocument();
				doc.LoadHtml(note.Body);
				await EmbeddedImages(doc.DocumentNode, note);
				note.Body = doc.DocumentNode.OuterHtml;
			}
			catch (Exception)
			{
			}

			// Only attachments with a null ContentID are listed; inline images are already shown
			// through the rewritten body.
			note.EmailAttachments = await (from a in db.Attachment
										   join l in db.AttachmentLink on a.IDAttachment equals l.AttachmentID
										   where l.TableName == "EmailNote" && l.RecordID.Equals(note.IDEmailNote) && l.ContentID == null
										   select new AttachmentViewModelBase<TKey>
										   {
											   FileName = a.FileName,
											   Description = a.Description,
											   IDAttachment = a.IDAttachment
										   }).ToListAsync();
			return note;
		}

		/// <summary>
		/// An ID equal to default(TKey) means the note is new. A new note is inserted and saved at
		/// once to get its generated ID, which the record link and SaveMultiSelects need. An
		/// existing note is reloaded and overwritten.
		/// </summary>
		public virtual async Task<IEmailNote<TKey>> SaveNote(IEmailNoteViewModel<TKey> note)
		{
			var dbModel = db.EmailNote.New();
			if (note.IDEmailNote.Equals(default(TKey)))
			{
				Reflection.ReflectionCopy(note, dbModel);
				db.EmailNote.Add(dbModel);
				db.SaveChanges();
				note.IDEmailNote = dbModel.IDEmailNote;
				if (note.CurrentRecordID != null && !string.IsNullOrEmpty(note.CurrentTableName))
				{
					var emailNoteLink = db.EmailNoteLink.New();
					emailNoteLink.EmailNoteID = dbModel.IDEmailNote;
					emailNoteLink.RecordID = note.CurrentRecordID.Value;
					emailNoteLink.TableName = note.CurrentTableName;
					db.EmailNoteLink.Add(emailNoteLink);
				}
			}
			else
			{
				// These fields keep their stored values on update, so editing cannot change the
				// send date, mailbox, type or message threading data.
				string[] skipFields = new[] { "SentDate", "EmailMailboxID", "EmailNoteType", "MessageID", "ImportEmailUsername", "InReplyTo" };
				dbModel = await db.EmailNote.Where(a => a.IDEmailNote.Equals(note.IDEmailNote)).FirstAsync();
				Reflection.ReflectionCopy(note, dbModel, skipFields);
			}
			await SaveMultiSelects(note);
			await db.SaveChangesAsync();
			return dbModel;
		}

		/// <summary>
		/// Makes an unsaved HTML email draft whose sender address comes from the current user's
		/// mail configuration.
		/// </summary>
		public virtual async Task<EmailNoteViewModel?> NewEmail<EmailNoteViewModel>(TKey IDRecord, string tableName)
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>, new()
		{
			EmailNoteViewModel? email = new EmailNoteViewModel();
			email.IsNote = false;
			email.SentDate = DateTime.Now;
			email.CurrentRecordID = IDRecord;
			email.CurrentTableName = tableName;
			email.IsBodyHtml = true;

			var config = await EmailClient.GetConfigurationSettings(db.UserName);

			email.FromAddress = config.EmailAddress;

			return email;
		}


		/// <summary>
		/// Builds an unsaved reply draft. If the original is not found, an empty LinkedEmail is
		/// returned with both properties unset.
		/// </summary>
		public virtual async Task<LinkedEmail<EmailNoteViewModel>> Reply<EmailNoteViewModel>(TKey id)
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>, new()
		{
			LinkedEmail<EmailNoteViewModel> result = new LinkedEmail<EmailNoteViewModel>();
			var existingEmail = await db.EmailNote.FindAsync(id);
			if (existingEmail != null)
			{
				// StringComparer.InvariantCulture is case-sensitive, so addresses that differ only
				// in case are both kept, and removing the user's own address needs an exact match.
				var addresses = new HashSet<string>(existingEmail.ToAddress.Split(',').Select(a => a.Trim()).ToList(), StringComparer.InvariantCulture);
				if (!string.IsNullOrEmpty(existingEmail.CCAddress))
				{
					var cc = existingEmail.CCAddress.Split(',').Select(a => a.Trim()).ToList();
					addresses.AddRange(cc);
				}
				var config = await EmailClient.GetConfigurationSettings(db.UserName);

				// The quoted header lists the original recipients before the sender is added and
				// the user removed.
				var recipients = string.Join("; ", addresses);

				string thinLine = "---------------------------------------------------------------------------";
				string thickLine = "<hr/>";

				string header = $"<br/><br/>@SEPARATOR@<br/><b>From:</b> {HttpUtility.HtmlEncode(existingEmail.FromAddress)}" +
				  $"{(existingEmail.SentDate.HasValue ? $"<br/><b>Sent:</b> {existingEmail.SentDate.Value.ToString("dddd, MMMM d, yyyy")}" : "")}" +
				  $"<br/><b>To:</b> {HttpUtility.HtmlEncode(recipients)}";

				header += $"<br/><b>Subject:</b> {HttpUtility.HtmlEncode(existingEmail.Subject)}<br/><br/>";



				// Example: To "a@x, me@x", CC "b@x", From "c@x", own address "me@x" gives a reply
				// addressed to a@x, b@x and c@x.
				addresses.Add(existingEmail.FromAddress);
				addresses.Remove(config.EmailAddress);


				var newEmail = new EmailNoteViewModel();
				newEmail.FromAddress = config.EmailAddress;

				newEmail.ToAddress = string.Join(", ", addresses);

				var body = "";

				// For HTML originals the header goes inside the body element when there is one, so
				// it stays within the document's body.
				if (existingEmail.HtmlBody != null || existingEmail.IsBodyHtml)
				{
					header = header.Replace("@SEPARATOR@", thickLine);

					HtmlDocument doc = new HtmlDocument();
					doc.LoadHtml(existingEmail.HtmlBody ?? existingEmail.Body);

					var body_element = doc.DocumentNode.SelectSingleNode("//body");
					if (body_element != null)
					{
						body_element.InnerHtml = header + body_element.InnerHtml;
						body = doc.DocumentNode.InnerHtml;
					}
					else
					{
						body = header + doc.DocumentNode.InnerHtml;
					}
					newEmail.IsBodyHtml = true;

				}
				else if (!existingEmail.IsBodyHtml)
				{
					// For plain text, line breaks take the place of br tags and bold tags are
					// removed. Decoding then turns the encoded sender and subject back into
					// literal text before the original body is appended.
					body = HttpUtility.HtmlDecode(header.Replace("@SEPARATOR@", thinLine).Replace("<br/>", "\r\n").Replace("<b>", "").Replace("</b>", "")) + existingEmail.Body;
				}

				newEmail.Body = body;
				newEmail.Subject = existingEmail.Subject;
				// The check ignores case, so a subject such as "Re: Hi" gets no second prefix.
				if (!newEmail.Subject.StartsWith("RE:", StringComparison.CurrentCultureIgnoreCase))
				{
					newEmail.Subject = $"RE: {newEmail.Subject}";
				}

				result.EmailNote = newEmail;
				// The original's record links are returned with the draft, so a reply can be filed
				// against the same records.
				result.EmailNoteLinks = await db.EmailNoteLink.Where(a => a.EmailNoteID.Equals(id)).ToListAsync();
			}

			return result;
		}

		/// <summary>
		/// Builds a forward draft by copying every property except the ID. ForwardEmailNoteID is
		/// set so that Send copies the original's attachment links.
		/// </summary>
		public virtual async Task<LinkedEmail<EmailNoteViewModel>> Forward<EmailNoteViewModel>(TKey? id)
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>, new()
		{
			LinkedEmail<EmailNoteViewModel> result = new LinkedEmail<EmailNoteViewModel>();
			var existingEmail = await db.EmailNote.FindAsync(id);
			if (existingEmail != null)
			{
				var newEmail = new EmailNoteViewModel();
				Reflection.ReflectionCopy(existingEmail, newEmail, "IDEmailNote");
				newEmail.SentDate = DateTime.Now;
				newEmail.ForwardEmailNoteID = existingEmail.IDEmailNote;

				var config = await EmailClient.GetConfigurationSettings(db.UserName);
				newEmail.FromAddress = config.EmailAddress;

				string thinLine = "---------------------------------------------------------------------------";
				string thickLine = "<hr/>";
				string header = $"<br/><br/>@SEPARATOR@<br/><b>From:</b> {HttpUtility.HtmlEncode(existingEmail.FromAddress)}" +
				  $"{(existingEmail.SentDate.HasValue ? $"<br/><b>Sent:</b> {existingEmail.SentDate.Value.ToString("dddd, MMMM d, yyyy")}" : "")}" +
				  $"<br/><b>To:</b> {HttpUtility.HtmlEncode(existingEmail.ToAddress)}";

				header += $"<br/><b>Subject:</b> {HttpUtility.HtmlEncode(existingEmail.Subject)}<br/><br/>";

				var body = "";

				if (existingEmail.HtmlBody != null || existingEmail.IsBodyHtml)
				{
					header = header.Replace("@SEPARATOR@", thickLine);

					HtmlDocument doc = new HtmlDocument();
					doc.LoadHtml(existingEmail.HtmlBody ?? existingEmail.Body);

					var body_element = doc.DocumentNode.SelectSingleNode("//body");
					if (body_element != null)
					{
						body_element.InnerHtml = header + body_element.InnerHtml;
						body = doc.DocumentNode.InnerHtml;
					}
					else
					{
						body = header + doc.DocumentNode.InnerHtml;
					}
					newEmail.IsBodyHtml = true;

				}
				else if (!existingEmail.IsBodyHtml)
				{
					body = HttpUtility.HtmlDecode(header.Replace("@SEPARATOR@", thinLine).Replace("<br/>", "\r\n").Replace("<b>", "").Replace("</b>", "")) + existingEmail.Body;
				}

				newEmail.Body = body;
				newEmail.ToAddress = "";
				// The prefix is added every time, so forwarding a forward gives "FW: FW: ...".
				newEmail.Subject = $"FW: {existingEmail.Subject}";

				result.EmailNote = newEmail;
				result.EmailNoteLinks = await db.EmailNoteLink.Where(a => a.EmailNoteID.Equals(id)).ToListAsync();
			}

			return result;
		}

		/// <summary>
		/// Pairs a draft with the record links of the email it was made from.
		/// </summary>
		public class LinkedEmail<EmailNoteViewModel>
		  where EmailNoteViewModel : class, IEmailNoteViewModel<TKey>
		{
			public EmailNoteViewModel EmailNote { get; set; }
			public List<IEmailNoteLink<TKey>> EmailNoteLinks { get; set; }
		}
		/// <summary>
		/// Saves the outgoing email, copies forwarded attachments, queues it for sending and files
		/// it against records. The email row is saved first because every later link needs its ID.
		/// </summary>
		[HttpPost]
		public virtual async Task Send(IEmailNoteViewModel<TKey> model, List<IEmailNoteLink<TKey>>? noteLinks)
		{
			noteLinks = noteLinks ?? new List<IEmailNoteLink<TKey>>();


			// An HTML body is decoded once, so entity-encoded markup is saved as markup.
			if (model.IsBodyHtml)
			{
				model.Body = HttpUtility.HtmlDecode(model.Body);
			}
			// Semicolons become commas and stray separators are trimmed from both ends, so " a@x;
			// b@x;" becomes "a@x, b@x".
			model.ToAddress = model.ToAddress.Replace(";", ",").Trim(' ', ',', ';');


			var config = await EmailClient.GetConfigurationSettings(db.UserName);
			// The sending settings take the draft's From value as their display name.
			config.DisplayName = model.FromAddress;

			var dbModel = db.EmailNote.New();
			Reflection.ReflectionCopy(model, dbModel);
			dbModel.SentDate = DateTime.Now;
			db.EmailNote.Add(dbModel);
			db.SaveChanges();
			model.IDEmailNote = dbModel.IDEmailNote;

			await SaveMultiSelects(model);
			// The links keep their ContentID, so inline cid images of a forwarded email still
			// resolve for the new email.
			if (model.ForwardEmailNoteID != null)
			{
				var attachments = await (from a in db.AttachmentLink
										 where a.TableName == "EmailNote" && a.RecordID.Equals(model.ForwardEmailNoteID)
										 select a).ToListAsync();
				foreach (var attachment in attachments)
				{
					var newAttachment = db.AttachmentLink.New();
					newAttachment.TableName = "EmailNote";
					newAttachment.RecordID = model.IDEmailNote;
					newAttachment.AttachmentID = attachment.AttachmentID;
					newAttachment.ContentID = attachment.ContentID;
					db.AttachmentLink.Add(newAttachment);
				}
				await db.SaveChangesAsync();
			}

			await EmailClient.QueueEmail(dbModel, config, null);

			foreach (var link in noteLinks)
			{
				var emailNoteLink = db.EmailNoteLink.New();
				emailNoteLink.EmailNoteID = dbModel.IDEmailNote;
				emailNoteLink.RecordID = link.RecordID;
				emailNoteLink.TableName = link.TableName;
				db.EmailNoteLink.Add(emailNoteLink);
			}

			// The current record is linked only if noteLinks does not already hold the same table
			// and record, which avoids a duplicate link.
			if (model.CurrentRecordID != null && !string.IsNullOrEmpty(model.CurrentTableName) && !noteLinks.Any(a => a.TableName == model.CurrentTableName && a.RecordID.Equals(model.CurrentRecordID)))
			{
				var emailNoteLink = db.EmailNoteLink.New();
				emailNoteLink.EmailNoteID = dbModel.IDEmailNote;
				emailNoteLink.RecordID = model.CurrentRecordID.Value;
				emailNoteLink.TableName = model.CurrentTableName;
				db.EmailNoteLink.Add(emailNoteLink);
			}
			await db.SaveChangesAsync();

		}

		#region Privacy Groups
		public virtual async Task<IEmailNotePrivacyGroups<TKey>> CreateGroup(IEmailNotePrivacyGroups<TKey> emailNotePrivacyGroups)
		{
			db.EmailNotePrivacyGroups.Add(emailNotePrivacyGroups);
			await db.SaveChangesAsync();
			return emailNotePrivacyGroups;
		}

		public virtual async Task<IEmailNotePrivacyGroups<TKey>?> GetGroup(TKey? id)
		{
			return await db.EmailNotePrivacyGroups.FindAsync(id);
		}
		/// <summary>
		/// Copies the posted values onto the tracked group row so the context saves them as an
		/// update.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public virtual async Task<IEmailNotePrivacyGroups<TKey>?> SaveGroup(IEmailNotePrivacyGroups<TKey> emailNotePrivacyGroups)
		{
			var dbModel = await db.EmailNotePrivacyGroups.Where(a => a.IDEmailNotePrivacyGroups.Equals(emailNotePrivacyGroups.IDEmailNotePrivacyGroups)).FirstOrDefaultAsync();
			Reflection.ReflectionCopy(emailNotePrivacyGroups, dbModel);
			await db.SaveChangesAsync();
			return dbModel;
		}
		/// <summary>
		/// Deletes the group together with its role details in a single save.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		[ActionName("DeleteGroup")]
		public virtual async Task DeleteGroup(TKey id)
		{
			var emailNotePrivacyGroups = await db.EmailNotePrivacyGroups.FindAsync(id);
			db.EmailNotePrivacyGroups.Remove(emailNotePrivacyGroups);
			var groupDetails = db.EmailNotePrivacyGroupsDetail.Where(a => a.EmailNotePrivacyGroupsID.Equals(id)).ToList();
			foreach (var detail in groupDetails)
			{
				db.EmailNotePrivacyGroupsDetail.Remove(detail);
			}
			await db.SaveChangesAsync();
		}

		public virtual async Task DeleteGroupDetail(TKey IDEmailNotePrivacyGroupsDetail)
		{
			var detail = await db.EmailNotePrivacyGroupsDetail.FindAsync(IDEmailNotePrivacyGroupsDetail);
			db.EmailNotePrivacyGroupsDetail.Remove(detail);
			await db.SaveChangesAsync();

		}

		/// <summary>
		/// Adds one role to a privacy group and saves it straight away.
		/// </summary>
		public virtual async Task<IEmailNotePrivacyGroupsDetail<TKey>> _CreateGroupDetail(TKey EmailNotePrivacyGroupsID, string roleName)
		{
			var emailNotePrivacyGroupsDetail = db.EmailNotePrivacyGroupsDetail.New();
			emailNotePrivacyGroupsDetail.EmailNotePrivacyGroupsID = EmailNotePrivacyGroupsID;
			emailNotePrivacyGroupsDetail.RoleName = roleName;
			db.EmailNotePrivacyGroupsDetail.Add(emailNotePrivacyGroupsDetail);
			await db.SaveChangesAsync();
			return emailNotePrivacyGroupsDetail;
		}
		#endregion

		/// <summary>
		/// Removes the note and all dependent rows, then commits them all with one SaveChanges at
		/// the end.
		/// </summary>
		public virtual async Task DeleteNote(IEmailNote<TKey> note)
		{
			var links = await (from a in db.EmailNoteLink
							   where a.EmailNoteID.Equals(note.IDEmailNote)
							   select a).ToListAsync();


			db.EmailNoteLink.RemoveRange(links);

			var attachments = await (from a in db.AttachmentLink
									 where a.TableName == "EmailNote" && a.RecordID.Equals(note.IDEmailNote)
									 select a).ToListAsync();

			foreach (var attachment in attachments)
			{
				db.AttachmentLink.Remove(attachment);

				// The removed link is still in the database at this point, so it is excluded by
				// its own ID. The stored file is deleted only when no other attachment link points
				// to it.
				var existsElsewhere = await (from a in db.AttachmentLink
											 where a.AttachmentID.Equals(attachment.AttachmentID) && !a.IDAttachmentLink.Equals(attachment.IDAttachmentLink)
											 select a).AnyAsync();
				if (!existsElsewhere)
				{
					var dbFile = await db.Attachment.Where(a => a.IDAttachment.Equals(attachment.AttachmentID)).FirstOrDefaultAsync();
					var IAttachments = attachmentDispatcher.GetIAttachments(dbFile);

					await IAttachments!.DeleteAsync(dbFile.IDAttachment);
				}

			}

			var tags = await (from a in db.EmailNoteTagLink
							  where a.EmailNoteID.Equals(note.IDEmailNote)
							  select a).ToListAsync();
			db.EmailNoteTagLink.RemoveRange(tags);

			var queue = await (from a in db.EmailQueue
							   where a.EmailNoteID.Equals(note.IDEmailNote)
							   select a).ToListAsync();
			db.EmailQueue.RemoveRange(queue);

			db.EmailNote.Remove(note);



			db.SaveChanges();
		}

		/// <summary>
		/// Finds the tag group whose comma-separated TableName list contains the table, ignoring
		/// spaces around names. The break leaves only the inner loop, so a later matching group
		/// replaces an earlier one. The result is null when nothing matches.
		/// </summary>
		public string GetTableTagGroup(string TableName)
		{
			string? tagGroup = null;

			var tagGroups = db.SysEmailNoteTagGroup.Where(a => a.TableName != null).ToList();
			foreach (var a in tagGroups)
			{
				var TableNames = a.TableName.Split(',');
				foreach (var tableName in TableNames)
				{
					if (tableName.Trim() == TableName)
					{
						tagGroup = a.SysValue;
						break;
					}
				}
			}
			return tagGroup;
		}

		/// <summary>
		/// Offers ungrouped tags plus the tags of the table's group as unselected options.
		/// </summary>
		public IQueryable<SelectListItem> GetEmailNoteTags(string TableName)
		{
			var TagGroup = GetTableTagGroup(TableName);

			return db.CodeEmailNoteTag.Where(a => a.EmailNoteTagGroupSys == null || a.EmailNoteTagGroupSys == TagGroup).Select(a => new SelectListItem { Text = a.Description, Value = a.Code, Disabled = false, Selected = false });
		}

		/// <summary>
		/// Syncs the email's tag links with emailNote.Tags. Links outside the table's allowed tags
		/// are left alone. Example: stored {A, B} and requested {B, C} removes A and adds C.
		/// </summary>
		public virtual async Task SaveMultiSelects(IEmailNoteViewModel<TKey> emailNote)
		{
			var TagGroup = GetTableTagGroup(emailNote.CurrentTableName);

			var validTags = db.CodeEmailNoteTag.Where(t => t.EmailNoteTagGroupSys == null || t.EmailNoteTagGroupSys == TagGroup).Select(t => t.Code).ToList();

			var tagLinks = db.EmailNoteTagLink.Where(a => a.EmailNoteID.Equals(emailNote.IDEmailNote) && validTags.Contains(a.EmailNoteTagCode)).ToList();

			var delTags = tagLinks.Select(a => a.EmailNoteTagCode).Except(emailNote.Tags);

			db.EmailNoteTagLink.RemoveRange(tagLinks.Where(a => delTags.Contains(a.EmailNoteTagCode)));

			foreach (var tag in emailNote.Tags)
			{
				var dbTag = tagLinks.Where(a => a.EmailNoteTagCode == tag).FirstOrDefault();
				if (dbTag == null)
				{
					dbTag = db.EmailNoteTagLink.New();
					db.EmailNoteTagLink.Add(dbTag);
					dbTag.EmailNoteTagCode = tag;
					dbTag.EmailNoteID = emailNote.IDEmailNote;
				}
			}
			await db.SaveChangesAsync();
		}

		/// <summary>
		/// Removes every tag-shaped span without regard to nesting, then decodes entities, so
		/// "&lt;p&gt;a &amp;amp; b&lt;/p&gt;" becomes "a &amp; b".
		/// </summary>
		public string StripHtmlRegex(string input)
		{
			return HttpUtility.HtmlDecode(Regex.Replace(input, "<.*?>", String.Empty));
		}

		/// <summary>
		/// Plain data holder for a contact's name, address, entity type and company.
		/// </summary>
		public class EmailContact
		{
			public int IDContact { get; set; }
			public string Name { get; set; }
			public string Email { get; set; }
			public string EntityType { get; set; }
			public string CompanyName { get; set; }
		}
	}
}
