/*
 * Tests OutlookMessage.Create end to end on the test machine. The constructor points the mail-item
 * store at the test's own folder, puts the interop program directory on PATH and removes any
 * Outlook.Application registry key, so each test starts from "not installed". The Create helper
 * keeps a process named Outlook alive while the message is created, so Create finds Outlook
 * running. Results are read back as the single XML file written under Sent or Drafts. If that
 * folder is absent, nothing was sent or saved.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using FenlaVio.Email;
using Microsoft.Win32;
using Xunit;

namespace FenlaVio.Tests
{
    /// <summary>
    /// OutlookMessage run as on a user's machine: the registry is Mono's (MONO_REGISTRY_PATH), OUTLOOK.EXE is
    /// the stand-in program put on PATH, a running Outlook is a process named Outlook, and the mail item the
    /// Outlook interop stand-in, which stores what it sends or saves under OUTLOOK_STANDIN_FOLDER.
    /// </summary>
    public class OutlookMessageTests : TestFolder
    {
        private readonly string store;

        public OutlookMessageTests()
        {
            // The store lies inside this test's own folder, so checks that it does not exist prove
            // the test wrote nothing.
            store = Path.Combine(Dir, "outlook");
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_FOLDER", store);
            // The registry path is shared by all tests, which is why the Outlook.Application key
            // is deleted below before each test.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "fenlavio-registry"));
            // Goes five directories up from the test binary folder to reach the repository's
            // stubs/OutlookInterop folder.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "OutlookInterop"));
            // Environment variables persist for the whole test process, so the folder is prepended
            // only once, with the Unix ":" separator.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
                Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Passing false makes the delete succeed quietly when the key does not exist.
            Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", false);
        }

        /// <summary>A process named Outlook (a copy of sleep) while the test runs.</summary>
        private Process RunningOutlook()
        {
            // The process is detected by name, so sleep is copied under the name Outlook. The
            // argument 60 keeps it alive for the length of the test.
            var program = Path.Combine(Dir, "Outlook");
            File.Copy("/bin/sleep", program);
            return Process.Start(new ProcessStartInfo(program, "60") { UseShellExecute = false });
        }

        private static OutlookMessage Message(string options, params string[] attachments)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<EmailOptions>" + options + "</EmailOptions>");
            return new OutlookMessage { EmailOptionsNode = doc.DocumentElement, Attachments = new ArrayList(attachments) };
        }

        /// <summary>
        /// Single fails unless exactly one item was written to the folder.
        /// </summary>
        private XElement Stored(string folder) => XElement.Load(Directory.GetFiles(Path.Combine(store, folder)).Single());

        private void Create(OutlookMessage message)
        {
            using (var outlook = RunningOutlook())
            {
                message.Create();
                // Killed right after Create, so the sleeping process does not linger for its full
                // minute.
                outlook.Kill();
            }
        }

        [Fact]
        public void Create_sends_the_mail_item_with_every_option()
        {
            var report = WriteFile("Sales.pdf", "%PDF-1.4");
            // A bare name such as "Al" is kept as a recipient. The missing spreadsheet comes first
            // in the list and is skipped, so the existing report lands at Position 1.
            var message = Message(
                "<ToRecipients><Recipient>ann@contoso.example</Recipient><Recipient>bob@contoso.example</Recipient><Recipient>Al</Recipient></ToRecipients>" +
                "<CcRecipients><Recipient>cc@contoso.example</Recipient></CcRecipients><BccRecipients><Recipient>audit@fabrikam.example</Recipient></BccRecipients>" +
                "<SendReadNotification>True</SendReadNotification><SendOnBehalfOfName>Accounts Receivable</SendOnBehalfOfName>" +
                "<Subject>Monthly sales</Subject><Body>&lt;b&gt;Attached&lt;/b&gt;</Body><Importance>High</Importance>",
                Path.Combine(Dir, "missing.xls"), report);

            Create(message);

            Assert.Equal("", message.Error);
            var mail = Stored("Sent");
            Assert.Equal(new[] { "ann@contoso.example", "bob@contoso.example", "Al" }, mail.Elements("To").Select(e => e.Value));
            Assert.Equal("cc@contoso.example", (string)mail.Element("CC"));
            Assert.Equal("audit@fabrikam.example", (string)mail.Element("BCC"));
            Assert.Equal("Accounts Receivable", (string)mail.Element("SentOnBehalfOfName"));
            Assert.Equal("true", (string)mail.Element("ReadReceiptRequested"));
            Assert.Equal("olImportanceHigh", (string)mail.Element("Importance"));
            Assert.Equal("Monthly sales", (string)mail.Element("Subject"));
            // BodyIsHtml is not given, yet the body is sent as HTML, and the escaped option text
            // arrives as the markup itself.
            Assert.Equal("olFormatHTML", (string)mail.Element("BodyFormat"));
            Assert.Equal("<b>Attached</b>", (string)mail.Element("Body"));
            var attachment = mail.Element("Attachment");
            Assert.Equal("1", (string)attachment.Attribute("Position"));
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(report)), attachment.Value);
            // A sent message is not also saved as a draft.
            Assert.False(Directory.Exists(Path.Combine(store, "Drafts")));
        }

        [Fact]
        public void SendImmediately_False_saves_a_plain_draft()
        {
            var message = Message("<ToRecipients><Recipient>ann@contoso.example</Recipient></ToRecipients><Subject>Draft</Subject>" +
                                  "<Body>Totals</Body><BodyIsHtml>False</BodyIsHtml><SendImmediately>False</SendImmediately>");

            Create(message);

            Assert.Equal("", message.Error);
            var mail = Stored("Drafts");
            // BodyIsHtml False gives a plain body. With no Importance given, importance is normal.
            Assert.Equal("olFormatPlain", (string)mail.Element("BodyFormat"));
            Assert.Equal("Totals", (string)mail.Element("Body"));
            Assert.Equal("olImportanceNormal", (string)mail.Element("Importance"));
            Assert.False(Directory.Exists(Path.Combine(store, "Sent")));
        }

        [Fact]
        public void An_exchange_recipient_is_resolved_through_the_directory()
        {
            // An address with the EX: prefix is looked up in the directory and replaced by that
            // user's e-mail address.
            var message = Message("<ToRecipients><Recipient>EX:/o=Fabrikam/ou=Exchange Administrative Group/cn=Recipients/cn=nanderson</Recipient></ToRecipients><Subject>EX</Subject>");

            Create(message);

            Assert.Equal("", message.Error);
            Assert.Equal("nancy.anderson@fabrikam.example", (string)Stored("Sent").Element("To"));
        }

        [Fact]
        public void An_unknown_exchange_recipient_stops_the_message()
        {
            var message = Message("<CcRecipients><Recipient>EX:/o=Fabrikam/ou=Exchange Administrative Group/cn=Recipients/cn=nobody</Recipient></CcRecipients>");

            Create(message);

            // An Exchange address with no matching directory user stops Create before any mail
            // item is written.
            Assert.Contains("No directory user with an e-mail address has the Exchange address /o=Fabrikam/", message.Error);
            Assert.False(Directory.Exists(store));
        }

        [Fact]
        public void Outlook_neither_running_nor_installed_is_reported()
        {
            var message = Message("<ToRecipients><Recipient>ann@contoso.example</Recipient></ToRecipients>");

            // Create is called without the helper, so no Outlook process is running. With the
            // registry key removed by the constructor, Outlook counts as not installed.
            message.Create();

            Assert.Equal("Outlook must be installed in order to email a report using Outlook.", message.Error);
            Assert.False(Directory.Exists(store));
        }

        [Fact]
        public void Outlook_installed_but_not_running_is_started_first()
        {
            // The key marks Outlook as installed, so Create starts OUTLOOK.EXE from PATH. That
            // program leaves the "started" file checked below.
            Registry.ClassesRoot.CreateSubKey("Outlook.Application").Close();
            var message = Message("<ToRecipients><Recipient>ann@contoso.example</Recipient></ToRecipients><Subject>Started</Subject>");

            message.Create();

            Assert.Equal("", message.Error);
            Assert.True(File.Exists(Path.Combine(store, "started")));
            Assert.Equal("Started", (string)Stored("Sent").Element("Subject"));
        }
    }
}
