/*
 * Runs batch files of Crystal reports through ParentForm and checks what each report leaves
 * behind: the viewer control and its toolbar, exported PDF, HTML, Excel and Word files, the
 * printed page, PDF encryption and the merging of a batch's PDFs. Crystal builds one report
 * element around Statement.rpt with a value for every parameter, ExportTo and Protection add a
 * destination and options, and Run wraps the batches in one file with DiagnosticMode on before
 * processing it. After Run returns, tests look results and pages up as ReportN and BatchN. PdfInfo
 * and PdfText start the pdfinfo and pdftotext tools, so these must be on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BelroLor.ReportForms;
using CrystalDecisions.Windows.Forms;
using FenlaVio;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace BelroLor.Tests
{
    /// <summary>Crystal reports and exported PDFs in batches run through ParentForm.</summary>
    public class CrystalBatchTests : BelroLorRun
    {
        /// <summary>
        /// The report definition covers every value kind, a range-only prompt, a discrete-and-range
        /// prompt, two multi-value parameters and a subreport with its own connection, so that each
        /// case shows up in the rendered text.
        /// </summary>
        private const string Statement =
            "<CrystalReport Title='Customer Statement'>" +
            "<Connection Server='OLDSQL' Database='TEST' UserID='olduser' Password='old' />" +
            "<Parameter Name='CustomerID' ValueKind='StringParameter' AllowMultiple='True' />" +
            "<Parameter Name='DocDate' ValueKind='DateParameter' Prompting='RangeValue' />" +
            "<Parameter Name='MinBalance' ValueKind='CurrencyParameter' />" +
            "<Parameter Name='Aged' ValueKind='NumberParameter' Prompting='DiscreteAndRangeValue' AllowMultiple='True' />" +
            "<Parameter Name='Posted' ValueKind='BooleanParameter' />" +
            "<Parameter Name='CutOff' ValueKind='DateTimeParameter' />" +
            "<Subreport Name='Aging'><Connection Server='OLDSQL' Database='TEST' /></Subreport></CrystalReport>";

        /// <summary>
        /// The file is written only when absent, so every test in the same directory shares one
        /// copy and a changed Statement constant reaches disk only once that copy is gone.
        /// </summary>
        private string StatementFile => File.Exists(InDir("Statement.rpt")) ? InDir("Statement.rpt") : WriteRpt("Statement.rpt", Statement);

        /// <summary>
        /// Overwrites any existing file of that name and returns its full path, so it can sit
        /// inline wherever a FileName value is needed.
        /// </summary>
        private string WriteRpt(string name, string content)
        {
            File.WriteAllText(InDir(name), content);
            return InDir(name);
        }

        /// <summary>
        /// CustomerID gets two values, DocDate one range and Aged a discrete value plus a range.
        /// Extra content goes after the Parameters element, so a caller's own Parameters element
        /// sits beside this one; the error test relies on its Region value being read.
        /// </summary>
        private XElement Crystal(params object[] content) => Report(new XElement("Type", "Crystal"), new XElement("FileName", StatementFile),
            new XElement("Parameters", Parameter("CustomerID", "AARONFIT0001", "ADAMPARK0001"),
                new XElement("Parameter", new XElement("Name", "DocDate"), new XElement("ParameterValues",
                    new XElement("RangeValue", new XElement("StartValue", "2026-01-01"), new XElement("EndValue", "2026-06-30")))),
                Parameter("MinBalance", "10.5"), Parameter("Posted", "true"), Parameter("CutOff", "2026-06-30 17:30:00"),
                new XElement("Parameter", new XElement("Name", "Aged"), new XElement("ParameterValues", new XElement("DiscreteValue", "30"),
                    new XElement("RangeValue", new XElement("StartValue", "60"), new XElement("EndValue", "90"))))), content);

        /// <summary>
        /// Returns an array rather than one element so that Crystal's params content receives both
        /// Destination and FileExportOptions; options land inside FileExportOptions.
        /// </summary>
        private static object[] ExportTo(string file, params object[] options) =>
            new object[] { new XElement("Destination", "FileExport"), new XElement("FileExportOptions", new XElement("FileName", file), options) };

        /// <summary>
        /// Every call rewrites batch.xml, so each test processes only its own batches.
        /// </summary>
        private ParentForm Run(params XElement[] batches) => ProcessBatch(WriteBatch("batch.xml", new XElement("ReportBatches", new XElement("DiagnosticMode", "True"), batches)));

        /// <summary>
        /// The Excel export separates name and value with a tab where the Word export uses ": ", so
        /// "Parameter MinBalance&lt;tab&gt;10.5" becomes "Parameter MinBalance: 10.5" and the two
        /// files compare equal.
        /// </summary>
        private static string ReportText(string file) => File.ReadAllText(file).Replace("\t", ": ");

        [Fact]
        public void A_crystal_report_shows_in_the_viewer_and_can_keep_its_values_on_refresh()
        {
            // The first report hides two toolbar buttons; the second asks the viewer to remember
            // its parameter values, which is checked after a refresh below.
            var form = Run(Batch("View",
                Crystal(new XElement("CrystalReportViewerOptions", new XElement("ShowExportButton", "False"), new XElement("ShowZoomButton", "False"))),
                Crystal(new XElement("RememberParameterValues", "True"))));

            var viewer = (CrystalReportViewer)Page(form, "Report1").Controls["reportViewer1"];
            Assert.Contains("Parameter CustomerID: AARONFIT0001, ADAMPARK0001", viewer.DisplayedText);
            Assert.False(viewer.ShowExportButton);
            Assert.False(viewer.ShowZoomButton);
            Assert.True(viewer.ShowPrintButton);
            viewer.RefreshReport();
            // Without RememberParameterValues a refresh drops the values, leaving CustomerID
            // empty; the Replace turns the expected line break into the platform's own.
            Assert.Contains("Parameter CustomerID: \r\n".Replace("\r\n", Environment.NewLine), viewer.DisplayedText);

            var remembering = (CrystalReportViewer)Page(form, "Report2").Controls["reportViewer1"];
            // With RememberParameterValues the same refresh keeps both customer values.
            remembering.RefreshReport();
            Assert.Contains("Parameter CustomerID: AARONFIT0001, ADAMPARK0001", remembering.DisplayedText);
        }

        [Fact]
        public void A_crystal_report_exports_pdf_html_excel_and_word_with_its_values()
        {
            // Reports 1 to 5 export to PDF, HTML, Excel, Word and an unsupported txt, and report 6
            // has another type, giving a result without the Crystal parameters.
            var form = Run(Batch("Export",
                Crystal(ExportTo(InDir("out/Statement.pdf"))), Crystal(ExportTo(InDir("out/Statement.htm"))),
                Crystal(ExportTo(InDir("out/Statement.xls"))), Crystal(ExportTo(InDir("out/Statement.doc"))), Crystal(ExportTo(InDir("out/Statement.txt"))),
                Report(new XElement("Type", "Excel"))));

            Assert.Equal(1, PdfReader.Open(InDir("out/Statement.pdf"), PdfDocumentOpenMode.Import).PageCount);
            // The HTML export goes into a folder named after the file rather than to the given
            // path, and the result message joins that folder and file with a backslash.
            var html = InDir("out/Statement/Statement.htm");
            // Range values come from plain dates, yet both ends are written with a midnight time,
            // joined by "to".
            Assert.Contains("<p>Parameter DocDate: 2026-01-01 00:00:00 to 2026-06-30 00:00:00</p>", File.ReadAllText(html));
            Assert.StartsWith("Report was successfully exported to " + InDir("out/Statement\\Statement.htm"), Results(form, "Report2"));
            var word = File.ReadAllLines(InDir("out/Statement.doc"));
            Assert.Contains("Parameter MinBalance: 10.5", word);
            Assert.Contains("Parameter Posted: True", word);
            Assert.Contains("Parameter CutOff: 2026-06-30 17:30:00", word);
            // A discrete value and a range on one parameter are listed in order, separated by a
            // comma.
            Assert.Contains("Parameter Aged: 30, 60 to 90", word);
            Assert.Equal(File.ReadAllText(InDir("out/Statement.doc")), ReportText(InDir("out/Statement.xls")));
            Assert.StartsWith("Unable to export report.\n\ntxt is not a recognized filetype for exporting.", Results(form, "Report5"));
            // In DiagnosticMode the first report's result lists each CustomerID value as its own
            // entry.
            Assert.Contains("CustomerID: AARONFIT0001\n\n\n     CustomerID: ADAMPARK0001", Results(form, "Report1"));
            Assert.DoesNotContain("CustomerID", Results(form, "Report6"));
        }

        [Fact]
        public void Connection_settings_go_to_the_report_and_its_subreports()
        {
            // Passwords in the batch file are stored encrypted through Toolbox, and the rendered
            // connection only reports that one is set.
            var password = new Toolbox().Encrypt("s3cret");
            // Full credentials replace every connection part, subreport included; a server alone
            // on a report with no user gives integrated security and keeps the file's database; a
            // user alone keeps the file's server and leaves the password empty.
            Run(Batch("Connections",
                Crystal(ExportTo(InDir("named.doc")), new XElement("ServerName", "GPSQL"), new XElement("CompanyDatabaseName", "TWO"),
                    new XElement("UserName", "rptuser"), new XElement("Password", password)),
                Report(new XElement("Type", "Crystal"), new XElement("FileName", WriteRpt("Trusted.rpt", "<CrystalReport><Connection Server='OLDSQL' Database='TEST' /></CrystalReport>")),
                    ExportTo(InDir("integrated.doc")), new XElement("ServerName", "GPSQL")),
                Report(new XElement("Type", "Crystal"), new XElement("FileName", InDir("Trusted.rpt")), ExportTo(InDir("logon.doc")), new XElement("UserName", "gpuser"))));

            var named = File.ReadAllLines(InDir("named.doc"));
            Assert.Contains("Connection: server=GPSQL, database=TWO, user=rptuser, password=set", named);
            Assert.Contains("Subreport Aging Connection: server=GPSQL, database=TWO, user=rptuser, password=set", named);
            var integrated = File.ReadAllLines(InDir("integrated.doc"));
            Assert.Contains("Connection: server=GPSQL, database=TEST, integrated security", integrated);
            Assert.Contains("Connection: server=OLDSQL, database=TEST, user=gpuser, password=", File.ReadAllLines(InDir("logon.doc")));
        }

        [Fact]
        public void Crystal_report_errors_are_shown_on_the_report_page()
        {
            // Three separate failures: a parameter the report lacks, a report file that does not
            // exist, and two values for a parameter that takes one.
            var form = Run(Batch("Errors",
                Crystal(ExportTo(InDir("x.pdf")), new XElement("Parameters", Parameter("Region", "East"))),
                Report(new XElement("Type", "Crystal"), new XElement("FileName", InDir("missing.rpt"))),
                Report(new XElement("Type", "Crystal"), new XElement("FileName", WriteRpt("Single.rpt", "<CrystalReport><Parameter Name='Year' ValueKind='NumberParameter' /></CrystalReport>")),
                    new XElement("Parameters", Parameter("Year", "2025", "2026")))));

            Assert.StartsWith("Unable to export report.\n\nReport does not contain a parameter named Region.", Results(form, "Report1"));
            Assert.Contains("Load report failed: " + InDir("missing.rpt") + " was not found.", Results(form, "Report2"));
            Assert.Contains("Parameter Year takes one value.", Results(form, "Report3"));
            // The failed export writes no output file at all.
            Assert.False(File.Exists(InDir("x.pdf")));
        }

        [Fact]
        public void A_crystal_report_prints_on_the_named_printer()
        {
            // The count is read ahead of Run and handed to PrintedPage afterwards.
            var before = PrintedCount();

            var form = Run(Batch("Print", Crystal(new XElement("Destination", "Printer"), new XElement("Orientation", "Landscape"),
                new XElement("PrinterOptions", new XElement("PrinterName", "PDF"), new XElement("PaperSource", "Auto"), new XElement("Copies", "1")))));

            Assert.StartsWith("Report was printed successfully.", Results(form, "Report1"));
            var page = PrintedPage(before);
            // Landscape orientation has to yield a page wider than it is tall.
            Assert.True(page.Width > page.Height);
        }

        /// <summary>
        /// Both passwords go through Toolbox.Encrypt as the batch file expects; options such as
        /// permission flags are appended after them.
        /// </summary>
        private static XElement Protection(string encryption, params object[] options) =>
            new XElement("PdfFileProtectionOptions", new XElement("Encryption", encryption),
                new XElement("UserPassword", new Toolbox().Encrypt("reader")), new XElement("OwnerPassword", new Toolbox().Encrypt("owner")), options);

        private static string PdfInfo(string file, string password)
        {
            // An empty password leaves out -upw. Standard error is appended so that messages such
            // as "Incorrect password" can be matched.
            var info = Process.Start(new ProcessStartInfo("pdfinfo", (password == "" ? "" : "-upw " + password + " ") + "\"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            return info.StandardOutput.ReadToEnd() + info.StandardError.ReadToEnd();
        }

        private static string PdfText(string file, string password)
        {
            // The trailing "-" makes pdftotext write the text to standard output, which is
            // returned.
            var text = Process.Start(new ProcessStartInfo("pdftotext", "-upw " + password + " \"" + file + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
            return text.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void Each_exported_pdf_gets_its_own_protection()
        {
            // Four reports: 128-bit with printing and extraction denied, 40-bit with default
            // permissions, no protection, and a user password that was never encrypted.
            var form = Run(Batch("Protect",
                Crystal(ExportTo(InDir("strong.pdf")), Protection("128 bit", new XElement("PermitPrint", "False"), new XElement("PermitExtractContent", "False"))),
                Crystal(ExportTo(InDir("weak.pdf")), Protection("40 bit")),
                Crystal(ExportTo(InDir("open.pdf"))),
                Crystal(ExportTo(InDir("plain-password.pdf")), new XElement("PdfFileProtectionOptions", new XElement("UserPassword", "reader")))));

            Assert.Contains("Incorrect password", PdfInfo(InDir("strong.pdf"), "wrong"));
            var strong = PdfInfo(InDir("strong.pdf"), "reader");
            // Only the two denied permissions read "no"; change and addNotes stay allowed.
            Assert.Contains("Encrypted:       yes (print:no copy:no change:yes addNotes:yes algorithm:RC4)", strong);
            Assert.Contains("Encrypted:       yes (print:yes copy:yes change:yes addNotes:yes algorithm:RC4)", PdfInfo(InDir("weak.pdf"), "reader"));
            // The raw encryption dictionary is checked directly: 128-bit uses the revision 3
            // security handler and 40-bit the revision 2 one, both RC4.
            Assert.Matches(@"/V 2\s+/Length 128\s+/R 3", File.ReadAllText(InDir("strong.pdf")));
            Assert.Matches(@"/V 1\s+/Length 40\s+/R 2", File.ReadAllText(InDir("weak.pdf")));
            Assert.Contains("Encrypted:       no", PdfInfo(InDir("open.pdf"), ""));
            // A password that does not decrypt leaves the file unprotected and fails the report.
            Assert.StartsWith("Unable to protect the exported file.\n\nThe user password could not be decrypted.", Results(form, "Report4"));
            Assert.Contains("Encrypted:       no", PdfInfo(InDir("plain-password.pdf"), ""));
            // The single protection failure is counted in the batch summary.
            Assert.StartsWith("1 report could not be processed.", Results(form, "Batch1"));
        }

        [Fact]
        public void CombinePdfFiles_merges_the_batch_into_the_first_pdf_with_page_numbers()
        {
            // The three PDFs are merged into first.pdf, which keeps its own 128-bit protection;
            // notes.doc is left alone. Expected outcome: 3 pages, page numbers 1 to 3, and
            // second.pdf and third.pdf removed.
            var batch = Batch("Combine",
                Crystal(ExportTo(InDir("first.pdf")), Protection("128 bit")),
                Crystal(ExportTo(InDir("second.pdf")), Protection("40 bit")),
                Crystal(ExportTo(InDir("notes.doc"))),
                Crystal(ExportTo(InDir("third.pdf"))));
            batch.Add(new XElement("CombinePdfFiles", "True"));
            // The failing report's old file is first.pdf, protected above, which cannot be opened to be combined.
            var unreadable = Batch("Unreadable", Crystal(ExportTo(InDir("a.pdf"))), Crystal(ExportTo(InDir("b.pdf"))),
                Crystal(ExportTo(InDir("first.pdf")), new XElement("Parameters", Parameter("Region", "East"))));
            unreadable.Add(new XElement("CombinePdfFiles", "True"));
            // The first report's password cannot be decrypted, so the batch fails, yet c.pdf is
            // still checked below for its merged pages.
            var badPassword = Batch("Bad password", Crystal(ExportTo(InDir("c.pdf")), new XElement("PdfFileProtectionOptions", new XElement("UserPassword", "reader"))),
                Crystal(ExportTo(InDir("d.pdf"))));
            badPassword.Add(new XElement("CombinePdfFiles", "True"));

            // The three batches run in this order within one file, so first.pdf is already
            // protected by the first batch when the second batch tries to combine it.
            var form = Run(batch, unreadable, badPassword);

            Assert.Equal("Batch was processed successfully.", Results(form, "Batch1"));
            Assert.False(File.Exists(InDir("second.pdf")));
            Assert.False(File.Exists(InDir("third.pdf")));
            Assert.True(File.Exists(InDir("notes.doc")));
            Assert.Contains("Pages:           3", PdfInfo(InDir("first.pdf"), "reader"));
            Assert.Contains("Encrypted:       yes", PdfInfo(InDir("first.pdf"), "reader"));
            var text = PdfText(InDir("first.pdf"), "reader");
            Assert.Contains("Page: 1", text);
            Assert.Contains("Page: 3", text);
            Assert.True(File.Exists(InDir("b.pdf")));
            // a.pdf keeps its single page because the combine step in that batch did not go ahead.
            Assert.Equal(1, PdfReader.Open(InDir("a.pdf"), PdfDocumentOpenMode.Import).PageCount);
            Assert.StartsWith("Batch could not be processed.\n\nThe user password could not be decrypted.", Results(form, "Batch3"));
            // c.pdf ends with the pages of both c.pdf and d.pdf and opens without a password.
            Assert.Contains("Pages:           2", PdfInfo(InDir("c.pdf"), ""));
        }
    }
}
