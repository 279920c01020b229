/*
 * Checks Toolbox's printer queries, fixed option lists, XML helpers, credential building,
 * encryption and string helpers. The printer test runs lpadmin to add and remove a queue on the
 * local print system, and expects a printer named PDF to be the default. Several tests end with a
 * call that is meant to fail. They check that the call returns an empty or null value with the
 * exception name in Error, rather than throwing.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

namespace FenlaVio.Tests
{
    public class ToolboxTests
    {
        private readonly Toolbox toolbox = new Toolbox();

        private static XmlDocument Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Runs lpadmin and waits for it to exit. The exit code is not checked, so a failed command
        /// shows up only through the later assertions.
        /// </summary>
        private static void Lpadmin(string arguments) => Process.Start(new ProcessStartInfo("lpadmin", arguments) { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();

        [Fact]
        public void Printer_queries_report_the_cups_pdf_printer()
        {
            // The queue name contains an ampersand, so the XPath match succeeds only if
            // GetPrinters escapes it and the parsed text reads Sales&Ops.
            Lpadmin("-p \"Sales&Ops\" -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd");
            try
            {
                Assert.NotNull(Parse(toolbox.GetPrinters()).SelectSingleNode("/Printers/Printer[Name='Sales&Ops']"));
            }
            finally
            {
                // Done in finally so the queue is removed even when the assertion fails.
                Lpadmin("-x \"Sales&Ops\"");
            }
            // From here on, the print system's default queue must be PDF, with portrait
            // orientation.
            Assert.Equal("PDF", toolbox.GetDefaultPrinterName());
            Assert.Equal("Portrait", toolbox.GetDefaultPageOrientation("PDF"));
            var printer = Parse(toolbox.GetPrinters()).SelectSingleNode("/Printers/Printer[Name='PDF']");
            Assert.Equal("Portrait", printer.SelectSingleNode("DefaultOrientation").InnerText);
            Assert.NotEqual("", printer.SelectSingleNode("DefaultPaperSize").InnerText);
            // The paper source in the printer list and the one from the single-printer call must
            // agree, whatever value it has.
            Assert.Equal(printer.SelectSingleNode("DefaultPaperSource").InnerText, toolbox.GetDefaultPaperSource("PDF"));
            Assert.Equal("PaperSources", Parse(toolbox.GetPrinterPaperSources("PDF")).DocumentElement.Name);
            Assert.Equal("", toolbox.Error);
        }

        [Fact]
        public void An_unknown_printer_gives_the_defaults()
        {
            // An unknown printer gives an empty paper source and Portrait orientation.
            Assert.Equal("", toolbox.GetDefaultPaperSource("No Such Printer"));
            Assert.Equal("Portrait", toolbox.GetDefaultPageOrientation("No Such Printer"));
        }

        [Fact]
        public void Option_lists_are_xml_lists_of_names()
        {
            // Local function that collects the Name of each Option under the Options root.
            string[] names(string xml) => Parse(xml).SelectNodes("/Options/Option/Name").Cast<XmlNode>().Select(n => n.InnerText).ToArray();

            Assert.Equal(11, names(toolbox.GetWebBrowserZoomLevels()).Length);
            Assert.Contains("Hide Parameter Toolbar", names(toolbox.GetWebBrowserToolbarOptions()));
            Assert.Equal(9, names(toolbox.GetSqlReportViewerOptions()).Length);
            Assert.Equal(10, names(toolbox.GetCrystalReportViewerOptions()).Length);
            Assert.Equal(17, names(toolbox.GetSqlReportExportFileTypes()).Length);
            // Only this list is checked for content and order.
            Assert.Equal(new[] { "xls", "doc", "htm", "html", "pdf" }, names(toolbox.GetCrystalReportExportFileTypes()));
        }

        [Fact]
        public void Xml_helpers_build_and_read_nodes()
        {
            var doc = new XmlDocument();
            // An empty value gives an element with no children, not an empty text node.
            var report = doc.AppendChild(toolbox.BuildElementNode(doc, "Report", ""));
            Assert.False(report.HasChildNodes);
            report.AppendChild(toolbox.BuildElementNode(doc, "FileName", "Sales & Margin.rpt"));
            // The CDATA node keeps the angle brackets unescaped in the output, while the plain
            // element escapes the ampersand.
            report.AppendChild(toolbox.BuildElementCdataNode(doc, "Title", "<Q1>"));
            ((XmlElement)report).SetAttribute("Kind", "Crystal");

            Assert.Equal("<Report Kind=\"Crystal\"><FileName>Sales &amp; Margin.rpt</FileName><Title><![CDATA[<Q1>]]></Title></Report>", doc.OuterXml);
            Assert.Equal("<Q1>", toolbox.GetNodeValue(report, "Title", ""));
            // A non-empty third argument reads that attribute of the named node instead of its
            // text.
            Assert.Equal("Crystal", toolbox.GetNodeValue(doc, "Report", "Kind"));
            Assert.Equal("", toolbox.GetNodeValue(report, "Missing", ""));
            // A missing child node or a null parent returns an empty string and leaves Error
            // untouched.
            Assert.Equal("", toolbox.GetNodeValue(null, "Title", ""));
            Assert.Equal("", toolbox.Error);

            // An attribute missing from a node that exists behaves differently: the call still
            // returns empty, but a NullReferenceException is recorded in Error.
            Assert.Equal("", toolbox.GetNodeValue(report, "Title", "Missing"));
            Assert.Contains("NullReferenceException", toolbox.Error);
        }

        [Fact]
        public void ConfigureAuthentication_splits_the_domain_or_takes_the_default()
        {
            // A backslash splits the domain from the user name. Without one the domain is empty.
            // An empty user name returns the shared default credentials object itself.
            var credential = (NetworkCredential)toolbox.ConfigureAuthentication(@"FABRIKAM\rptuser", "pass");
            Assert.Equal(new[] { "FABRIKAM", "rptuser", "pass" }, new[] { credential.Domain, credential.UserName, credential.Password });
            Assert.Equal("", ((NetworkCredential)toolbox.ConfigureAuthentication("rptuser", "pass")).Domain);
            Assert.Same(CredentialCache.DefaultCredentials, toolbox.ConfigureAuthentication("", ""));

            // A null user name returns null and records the exception in Error.
            Assert.Null(toolbox.ConfigureAuthentication(null, ""));
            Assert.Contains("NullReferenceException", toolbox.Error);
        }

        [Fact]
        public void Encrypt_writes_what_BelroLor_decrypts_and_the_strings_helpers_work()
        {
            // Round trips go through BelroLor.Cryptography.DecryptData. The 60-character password
            // checks that long input survives, and pa{ss} checks that brace characters survive.
            var encrypted = toolbox.Encrypt("pa$$ word");

            Assert.NotEqual("pa$$ word", encrypted);
            Assert.Equal("pa$$ word", new BelroLor.Cryptography().DecryptData(encrypted));
            var longPassword = new string('x', 60);
            Assert.Equal(longPassword, new BelroLor.Cryptography().DecryptData(toolbox.Encrypt(longPassword)));
            Assert.Equal("pa{ss}", new BelroLor.Cryptography().DecryptData(toolbox.Encrypt("pa{ss}")));
            Assert.Equal("1.1.0.0", toolbox.GetVersion());
            // All five XML special characters are replaced, including the apostrophe.
            Assert.Equal("&quot;A&quot; &amp; &lt;B&gt; &apos;", toolbox.EscapeXmlChars("\"A\" & <B> '"));
        }
    }
}
