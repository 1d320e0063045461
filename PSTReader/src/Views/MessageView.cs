using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PSTReader.PST;

namespace PSTReader.Views;

/// <summary>
/// A message as the list, the header, the body and the search see it. The list columns sort by
/// the property names their header Tags give: IsSelected, P, A, Subject, From, To, Date, Size, Folder.
/// </summary>
public class MessageView : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    public MessageView(Message message)
    {
        Message = message;
    }

    public Message Message { get; }
    public bool IsSelected { get; set; }
    /// <summary>The importance marker: "!" for high, "↓" for low.</summary>
    public string P
    {
        get
        {
            if (Importance == MessageImportance.High)
            {
                return "!";
            }

            if (Importance == MessageImportance.Low)
            {
                return "↓";
            }

            return "";
        }
    }

    /// <summary>The attachment marker.</summary>
    public string A => HasAttachment ? "📎" : "";
    public string Subject => Message.Subject;
    public string From => Message.From;
    public string To => Message.To;
    public string Cc => Message.Cc;
    public string Body => Message.Body;
    public DateTime? Date => Message.Date;
    public long Size => Message.Size;
    public string Folder => Message.Folder?.Name;
    public MessageImportance Importance => Message.Importance;
    public bool HasAttachment => Message.HasAttachment;
    public bool IsEncryptedOrSigned => Message.IsEncryptedOrSigned;
    public bool MayHaveInlineAttachment =>
        Message.Attachments.Any(attachment => attachment.IsInline || !string.IsNullOrEmpty(attachment.ContentId));

    public IEnumerable<Recipient> Originator => Recipients(RecipientType.Originator);
    public IEnumerable<Recipient> ToRecipients => Recipients(RecipientType.To);
    public IEnumerable<Recipient> CcRecipients => Recipients(RecipientType.Cc);

    /// <summary>The attachments the attachment list shows, set by SortAndSaveAttachments.</summary>
    public IEnumerable<Attachment> VisibleAttachments { get; private set; } = Enumerable.Empty<Attachment>();

    private IEnumerable<Recipient> Recipients(RecipientType type)
    {
        return Message.Recipients.Where(recipient => recipient.RecipientType == type).ToList();
    }

    public void ReadSignedOrEncryptedMessage(XstFile file) => Message.ReadSignedOrEncryptedMessage(file);

    /// <summary>
    /// Keeps the attachments to list, leaving out hidden and inline-rendered ones; with null it
    /// takes them again from the message, after the body embedded its inline images.
    /// </summary>
    public void SortAndSaveAttachments(IEnumerable<Attachment> attachments)
    {
        VisibleAttachments = (attachments ?? Message.Attachments)
            .Where(attachment => !attachment.Hidden && !attachment.IsInline)
            .ToList();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VisibleAttachments)));
    }
}
