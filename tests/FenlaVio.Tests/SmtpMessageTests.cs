/*
 * Builds SmtpMessage objects from EmailOptions XML, calls Create, and checks what reached the SMTP
 * sink by reading the message files it stores. Each sent message gets a subject with a fresh GUID.
 * That lets Received pick out exactly one stored message even when earlier runs left others in the
 * folder. Create reports failures through Error instead of throwing, so every test checks Error
 * afterwards.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using FenlaVio.Email;
using Xunit;

namespace FenlaVio.Tests
{
    /// <summary>Against the SMTP sink that .ci/run starts (Debian python3-aiosmtpd with its Mailbox handler).</summary>
    public class SmtpMessageTests : TestFolder
    {
        /// <summary>
        /// These defaults apply when the variables are unset, and they must match the port the sink
        /// listens on and the maildir it writes to.
        /// </summary>
        private static readonly string Port = Environment.GetEnvironmentVariable("SMTP_SINK_PORT") ?? "2525";
        private static readonly string Maildir = Environment.GetEnvironmentVariable("SMTP_SINK_MAILDIR") ?? "/tmp/fenlavio-smtp";

        /// <summary>
        /// Wraps the options in an EmailOptions root and hands that element to the message.
        /// Attachments are full paths and may name files that do not exist.
        /// </summary>
        private static SmtpMessage Message(string options, params string[] attachments)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<EmailOptions>" + options + "</EmailOptions>");
            return new SmtpMessage { EmailOptionsNode = doc.DocumentElement, Attachments = new ArrayList(attachments) };
        }

        private static string Received(string subject)
        {
            // Delivered messages land in the maildir's new subfolder. Single throws when no file,
            // or more than one, contains the subject, so the test fails if the message never
            // arrived or was stored twice.
            var file = Directory.GetFiles(Path.Combine(Maildir, "new")).Single(f => File.ReadAllText(f).Contains("Subject: " + subject));
            return File.ReadAllText(file);
        }

        [Fact]
        public void Create_sends_the_message_with_its_recipients_and_attachments()
        {
            var subject = "Batch " + Guid.NewGuid().ToString("N");
            var report = WriteFile("Sales.pdf", "%PDF-1.4 report");
            // The missing attachment path checks that a file that does not exist is skipped
            // without setting Error. Body holds escaped HTML, which must arrive as markup.
            var message = Message(
                "<FromAddress>gp@fabrikam.example</FromAddress>" +
                "<ToRecipients><Recipient>ann@contoso.example</Recipient><Recipient>bob@contoso.example</Recipient></ToRecipients>" +
                "<CcRecipients><Recipient>cc@contoso.example</Recipient></CcRecipients><BccRecipients><Recipient>audit@fabrikam.example</Recipient></BccRecipients>" +
                "<SendReadNotification>True</SendReadNotification><Subject>" + subject + "</Subject><Body>&lt;b&gt;Attached&lt;/b&gt;</Body>" +
                "<ServerName>127.0.0.1</ServerName><Port>" + Port + "</Port><Importance>High</Importance>",
                report, Path.Combine(Dir, "missing.pdf"));

            message.Create();

            Assert.Equal("", message.Error);
            var mail = Received(subject);
            Assert.Contains("To: ann@contoso.example, bob@contoso.example", mail);
            Assert.Contains("Cc: cc@contoso.example", mail);
            // Bcc recipients appear in no header, so the sink's recipient list is the only place
            // the audit address can be seen. It holds all four addresses in To, Cc, Bcc order.
            Assert.Contains("X-RcptTo: ann@contoso.example, bob@contoso.example, cc@contoso.example, audit@fabrikam.example", mail);
            Assert.Contains("Disposition-Notification-To: gp@fabrikam.example", mail);
            Assert.Contains("Priority: urgent", mail);
            // No BodyIsHtml option is given, so an HTML body is the default; the plain-text test
            // sets it to False.
            Assert.Contains("content-type: text/html", mail);
            Assert.Contains("<b>Attached</b>", mail);
            Assert.Contains("filename=Sales.pdf", mail);
            Assert.DoesNotContain("missing.pdf", mail);
            // Opening the attachment with FileShare.None fails while anything still holds the file
            // open, so this checks that Create released it.
            using (new FileStream(report, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void A_plain_body_is_sent_as_text()
        {
            var subject = "Plain " + Guid.NewGuid().ToString("N");
            var message = Message("<FromAddress>gp@fabrikam.example</FromAddress><ToRecipients><Recipient>ann@contoso.example</Recipient></ToRecipients>" +
                                  "<Subject>" + subject + "</Subject><Body>Totals</Body><BodyIsHtml>False</BodyIsHtml><ServerName>127.0.0.1</ServerName><Port>" + Port + "</Port>");

            message.Create();

            Assert.Equal("", message.Error);
            var mail = Received(subject);
            Assert.Contains("text/plain", mail);
            // SendReadNotification is absent here, so no read-receipt header is expected.
            Assert.DoesNotContain("Disposition-Notification-To", mail);
        }

        /// <summary>
        /// Neither case gives any recipients, yet the error names the missing From address or
        /// server. So these two checks produce their messages before anything about recipients is
        /// reported.
        /// </summary>
        [Theory]
        [InlineData("<ServerName>127.0.0.1</ServerName>", "The FROM address was not specified.")]
        [InlineData("<FromAddress>gp@fabrikam.example</FromAddress>", "SMTP Server was not specified.")]
        public void Missing_settings_stop_the_message(string options, string error)
        {
            var message = Message(options);
            message.Create();
            Assert.Equal(error, message.Error);
        }

        [Fact]
        public void A_refused_connection_lands_in_Error()
        {
            // A port that was free a moment ago refuses the connection, and Error holds the
            // exception text, which starts with its type name.
            var message = Message("<FromAddress>gp@fabrikam.example</FromAddress><ToRecipients><Recipient>ann@contoso.example</Recipient></ToRecipients>" +
                                  "<ServerName>127.0.0.1</ServerName><Port>" + FreePort() + "</Port>");
            message.Create();
            Assert.StartsWith("System.Net.Mail.SmtpException", message.Error);
        }
    }
}
