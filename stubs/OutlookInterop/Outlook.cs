// Stand-in for Microsoft.Office.Interop.Outlook (Office interop is not on NuGet, and there is no
// COM here): the members OutlookMessage calls. Send stores the message in the Sent folder and
// Close(olSave) in the Drafts folder, each message one XML file, under the folder named by the
// OUTLOOK_STANDIN_FOLDER environment variable (default: outlook-standin in the temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0 }

    public enum OlMailRecipientType { olTo = 1, olCC = 2, olBCC = 3 }

    public enum OlBodyFormat { olFormatPlain = 1, olFormatHTML = 2 }

    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }

    public enum OlAttachmentType { olByValue = 1 }

    public enum OlInspectorClose { olSave = 0 }

    public class Application
    {
        public object CreateItem(OlItemType itemType) => new MailItem();
    }

    public class Recipient
    {
        internal Recipient(string address) { Address = address; }

        internal string Address { get; }

        public int Type { get; set; } = (int)OlMailRecipientType.olTo;
    }

    public class Recipients
    {
        internal readonly List<Recipient> Items = new List<Recipient>();

        public Recipient Add(string name)
        {
            var recipient = new Recipient(name);
            Items.Add(recipient);
            return recipient;
        }
    }

    public class Attachment
    {
        internal Attachment(string source, string displayName, int position)
        {
            Source = source;
            DisplayName = displayName;
            Position = position;
        }

        internal string Source { get; }
        internal string DisplayName { get; }
        internal int Position { get; }
    }

    public class Attachments
    {
        internal readonly List<Attachment> Items = new List<Attachment>();

        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            // Source must be a file path here, or the cast throws; Outlook also accepts an Outlook
            // item as Source and attaches that item.
            var path = (string)Source;
            if (!File.Exists(path))
                throw new FileNotFoundException("Cannot add the attachment; the file was not found.", path);
            var attachment = new Attachment(path, (string)DisplayName ?? Path.GetFileName(path), Convert.ToInt32(Position));
            Items.Add(attachment);
            return attachment;
        }
    }

    public class MailItem
    {
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();
        public bool ReadReceiptRequested { get; set; }
        public string SentOnBehalfOfName { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public string HTMLBody { get; set; } = "";
        public OlBodyFormat BodyFormat { get; set; } = OlBodyFormat.olFormatPlain;
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;

        public void Send()
        {
            // Only the recipient types are checked, and any string passes as an address; Outlook
            // resolves each name on Send and throws when one cannot be resolved.
            if (!Recipients.Items.Any(r => r.Type == (int)OlMailRecipientType.olTo || r.Type == (int)OlMailRecipientType.olCC || r.Type == (int)OlMailRecipientType.olBCC))
                throw new InvalidOperationException("There must be at least one name or contact group in the To, Cc, or Bcc box.");
            Store("Sent");
        }

        public void Close(OlInspectorClose SaveMode)
        {
            if (SaveMode == OlInspectorClose.olSave)
                Store("Drafts");
        }

        private void Store(string folderName)
        {
            var root = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_FOLDER");
            var folder = Directory.CreateDirectory(Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "outlook-standin") : root, folderName));
            new XElement("MailItem",
                Recipients.Items.Select(r => new XElement(((OlMailRecipientType)r.Type).ToString().Substring(2), r.Address)),
                new XElement("SentOnBehalfOfName", SentOnBehalfOfName),
                new XElement("ReadReceiptRequested", ReadReceiptRequested),
                new XElement("Importance", Importance),
                new XElement("Subject", Subject),
                new XElement("BodyFormat", BodyFormat),
                new XElement("Body", BodyFormat == OlBodyFormat.olFormatHTML ? HTMLBody : Body),
                Attachments.Items.Select(a => new XElement("Attachment", new XAttribute("Name", a.DisplayName), new XAttribute("Position", a.Position),
                    Convert.ToBase64String(File.ReadAllBytes(a.Source)))))
                .Save(Path.Combine(folder.FullName, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".xml"));
        }
    }
}
