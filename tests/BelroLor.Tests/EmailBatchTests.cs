/*
 * Runs one-batch report files through ProcessBatch with EmailOptions for three mail clients and
 * checks what each one delivers. Each test builds Crystal reports that export to files in the test
 * directory, appends an EmailOptions element to the batch and then reads the batch result text.
 * SMTP mail is read back from the maildir sink. The "Outlook" client writes drafts into the folder
 * named by an environment variable. CRM mail is queried from a stub service started on a free
 * port. A subject unique to each test instance keeps its message apart from others in the shared
 * maildir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using FenlaVio;
using Xunit;

namespace BelroLor.Tests
{
    /// <summary>Batches e-mailed through SmtpServer (the SMTP sink of .ci/services), Outlook and CRM (their stand-ins).</summary>
    public class EmailBatchTests : BelroLorRun
    {
        /// <summary>
        /// Root of the SMTP sink's maildir, which SMTP_SINK_MAILDIR can override; Received reads
        /// only its new subfolder.
        /// </summary>
        private static readonly string Maildir = Environment.GetEnvironmentVariable("SMTP_SINK_MAILDIR") ?? "/tmp/fenlavio-smtp";
        /// <summary>
        /// A fresh GUID per test instance makes the subject unique, so Received can pick this
        /// test's message out of mail left by other runs.
        /// </summary>
        private readonly string subject = "Batch " + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Builds a Crystal report that exports to the given file in the test directory; every call
        /// in one test shares the same Summary.rpt source.
        /// </summary>
        private XElement Exported(string file)
        {
            // The minimal report definition is written only when absent, so a second export in the
            // same test reuses it.
            if (!File.Exists(InDir("Summary.rpt")))
                File.WriteAllText(InDir("Summary.rpt"), "<CrystalReport Title='Summary' />");
            return Report(new XElement("Type", "Crystal"), new XElement("FileName", InDir("Summary.rpt")),
                new XElement("Destination", "FileExport"), new XElement("FileExportOptions", new XElement("FileName", InDir(file))));
        }

        /// <summary>
        /// Wraps the reports in a batch named Mail, adds the email options as the batch's last
        /// child and processes it in diagnostic mode, returning the form so results can be read.
        /// </summary>
        private ParentForm Run(XElement emailOptions, params XElement[] reports)
        {
            var batch = Batch("Mail", reports);
            batch.Add(emailOptions);
            return ProcessBatch(WriteBatch("batch.xml", new XElement("ReportBatches", new XElement("DiagnosticMode", "True"), batch)));
        }

        /// <summary>
        /// Returns the only message in new whose text carries this test's subject, or null when
        /// none arrived; SingleOrDefault throws if two match.
        /// </summary>
        private string Received() =>
            Directory.GetFiles(Path.Combine(Maildir, "new")).Select(File.ReadAllText).SingleOrDefault(m => m.Contains("Subject: " + subject));

        [Fact]
        public void A_batch_is_sent_through_the_smtp_server_with_every_export_attached()
        {
            var form = Run(new XElement("EmailOptions", new XElement("Client", "SmtpServer"), new XElement("FromAddress", "gp@fabrikam.example"),
                    new XElement("ToRecipients", new XElement("Recipient", "ann@contoso.example")), new XElement("Subject", subject),
                    new XElement("ServerName", "127.0.0.1"), new XElement("Port", "2525"), new XElement("UserName", "gp"), new XElement("Password", new Toolbox().Encrypt("smtp-pass"))),
                Exported("Summary.pdf"), Exported("Summary.doc"));

            Assert.StartsWith("Batch was converted into an email message and sent at ", Results(form, "Batch1"));
            var mail = Received();
            Assert.Contains("filename=Summary.pdf", mail);
            Assert.Contains("filename=Summary.doc", mail);
            // After sending, the exports are gone from disk and the report page link is empty, so
            // the attachments were taken and then removed.
            Assert.False(File.Exists(InDir("Summary.pdf")));
            Assert.False(File.Exists(InDir("Summary.doc")));
            Assert.Equal("", Page(form, "Report1").Controls["lnkFile"].Text);
        }

        [Fact]
        public void A_batch_saved_as_an_outlook_draft_keeps_its_exports()
        {
            var store = InDir("outlook");
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_FOLDER", store);
            // A copy of /bin/sleep named Outlook keeps running for up to 60 seconds while the
            // batch runs, and it is killed as soon as the batch returns.
            File.Copy("/bin/sleep", InDir("Outlook"));
            using (var outlook = Process.Start(new ProcessStartInfo(InDir("Outlook"), "60") { UseShellExecute = false }))
            {
                var form = Run(new XElement("EmailOptions", new XElement("Client", "Outlook"), new XElement("ToRecipients", new XElement("Recipient", "ann@contoso.example")),
                        new XElement("Subject", subject), new XElement("SendImmediately", "False"), new XElement("DeleteAttachments", "False"), new XElement("DeleteExportsWhenDone", "False")),
                    Exported("Summary.pdf"));
                outlook.Kill();

                Assert.StartsWith("Batch was converted into an email message at ", Results(form, "Batch1"));
                Assert.EndsWith("\n\nMessage can be sent from your Outlook Drafts folder whenever you are ready.", Results(form, "Batch1"));
                // Single() fails the test unless exactly one draft was written.
                var draft = XElement.Load(Directory.GetFiles(Path.Combine(store, "Drafts")).Single());
                Assert.Equal(subject, (string)draft.Element("Subject"));
                Assert.Equal(InDir("Summary.pdf"), (string)draft.Element("Attachment").Attribute("Name"));
                // With SendImmediately, DeleteAttachments and DeleteExportsWhenDone all False, the
                // export stays on disk and the report page still links to it.
                Assert.True(File.Exists(InDir("Summary.pdf")));
                Assert.Equal(InDir("Summary.pdf"), Page(form, "Report1").Controls["lnkFile"].Text);
            }
        }

        [Fact]
        public void A_batch_is_sent_as_a_crm_email()
        {
            // Binding port 0 lets the OS choose a free loopback port, which is released at once
            // and handed to the CRM stub.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (CrmServerStub.Program.Start(port))
            {
                var url = "http://127.0.0.1:" + port + "/MSCrmServices/2007/CrmService.asmx";
                var form = Run(new XElement("EmailOptions", new XElement("Client", "CRM"), new XElement("WebServiceUrl", url), new XElement("Subject", subject),
                        new XElement("UserName", "gparker"), new XElement("Password", new Toolbox().Encrypt("crm-pass")),
                        new XElement("ToRecipients", new XElement("Recipient", new XElement("Type", "contact"), new XElement("Guid", "c0000001-0000-4000-8000-000000000001")))),
                    Exported("Summary.pdf"), Exported("Summary.xls"));

                Assert.EndsWith("\n\nTo see what was sent, see the CRM History folder for the entity the message was regarding.", Results(form, "Batch1"));
                var crm = new CrmToolbox { WebServiceUrl = url };
                crm.ConnectToCrm();
                // The fetch filters email entities by this test's unique subject and takes the
                // first result element.
                var email = XElement.Parse(crm.CrmSvc.Fetch("<fetch><entity name='email'><filter><condition attribute='subject' operator='eq' value='" + subject + "' /></filter></entity></fetch>")).Element("result");
                Assert.Equal("Sent", (string)email.Element("statuscode").Attribute("name"));
                // Attachments are found through the sent email's activityid, and their mime types
                // must come back in export order, pdf then xls.
                var attachments = XElement.Parse(crm.CrmSvc.Fetch("<fetch><entity name='activitymimeattachment'><filter><condition attribute='activityid' operator='eq' value='" +
                    (string)email.Element("activityid") + "' /></filter></entity></fetch>")).Elements("result");
                Assert.Equal(new[] { "application/pdf", "application/vnd.ms-excel" }, attachments.Select(a => (string)a.Element("mimetype")));
            }
        }

        [Fact]
        public void A_failed_report_stops_the_email()
        {
            // The second report names a .rpt file that was never written, so it fails before any
            // mail goes out.
            var form = Run(new XElement("EmailOptions", new XElement("Client", "SmtpServer"), new XElement("FromAddress", "gp@fabrikam.example"),
                    new XElement("ToRecipients", new XElement("Recipient", "ann@contoso.example")), new XElement("Subject", subject),
                    new XElement("ServerName", "127.0.0.1"), new XElement("Port", "2525")),
                Exported("Summary.pdf"), Report(new XElement("Type", "Crystal"), new XElement("FileName", InDir("missing.rpt"))));

            Assert.Equal("1 report could not be processed.\n\nPlease refer to the individual report results for details.", Results(form, "Batch1"));
            // No message arrives and the successful export stays on disk, because one failed
            // report stops the whole email.
            Assert.Null(Received());
            Assert.True(File.Exists(InDir("Summary.pdf")));
        }
    }
}
