/*
 * Drives ParentForm through batches written to batch.xml and checks its tree, its per-report pages
 * and its result texts. SQL reports point at the report server that ReportServerFixture starts
 * once for the class. Excel, Word, FRX and MgmtReporter reports use files from OpenableReport, and
 * Opened lists which files were actually launched. Helpers on BelroLorRun (Tree, Page, Results,
 * Field, Call) reach into the form to read or drive its state. Every run sets DiagnosticMode to
 * True.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using BelroLor.ReportForms;
using Microsoft.Reporting.WinForms;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace BelroLor.Tests
{
    /// <summary>Batches run through ParentForm's own processing, as InitReports starts it.</summary>
    public class ParentFormTests : BelroLorRun, IClassFixture<ReportServerFixture>
    {
        /// <summary>
        /// Base URL of the shared report server, given to every SQL report as its ServerUrl.
        /// </summary>
        private readonly string server;

        public ParentFormTests(ReportServerFixture fixture) => server = fixture.Url;

        /// <summary>
        /// Builds an SQL report on the fixture's server; extra content such as parameters,
        /// destinations or viewer options is appended after ServerUrl.
        /// </summary>
        private XElement Sql(string fileName, params object[] content) =>
            Report(new XElement("Type", "SQL"), new XElement("FileName", fileName), new XElement("ServerUrl", server), content);

        /// <summary>
        /// Destination and file pair that sends a report to a file export, where the target's
        /// extension picks the format.
        /// </summary>
        private static object[] ExportTo(string file) =>
            new object[] { new XElement("Destination", "FileExport"), new XElement("FileExportOptions", new XElement("FileName", file)) };

        /// <summary>
        /// Writes all batches into one ReportBatches file in diagnostic mode and processes it.
        /// </summary>
        private ParentForm Run(params XElement[] batches) => ProcessBatch(WriteBatch("batch.xml", new XElement("ReportBatches", new XElement("DiagnosticMode", "True"), batches)));

        [Fact]
        public void The_tree_numbers_batches_marks_errors_red_and_keeps_a_page_per_node()
        {
            // Nine openable workbooks plus one Excel report with no FileName give the first batch
            // ten reports, and only the last of them is meant to fail.
            var reports = Enumerable.Range(1, 9).Select(i => Report(new XElement("Type", "Excel"), new XElement("FileName", OpenableReport($"Book{i}.xlsx")))).ToList();
            reports.Add(Report(new XElement("Type", "Excel"), new XElement("DisplayName", "No file")));
            // The second batch has an empty name, so the tree labels it with its generated key
            // Batch2.
            var form = Run(Batch("Month end", reports.ToArray()), Batch("", Report(new XElement("Type", "Word"), new XElement("FileName", OpenableReport("Letter.docx")))));

            var batches = Tree(form).Nodes.Cast<TreeNode>().ToList();
            Assert.Equal(new[] { "01: Month end", "02: Batch2" }, batches.Select(n => n.Text));
            // A single failed report turns its batch node red, while the batch with no failure
            // keeps its normal color.
            Assert.Equal(System.Drawing.Color.Red, batches[0].ForeColor);
            Assert.NotEqual(System.Drawing.Color.Red, batches[1].ForeColor);
            var failed = batches[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "No file");
            Assert.Equal(System.Drawing.Color.Red, failed.ForeColor);
            // A result text holds the error before a triple newline, and only that first part is
            // compared.
            Assert.Equal("Unable to display report in report viewer.\n\nReport filename was not specified.", Results(form, failed.Name).Split(new[] { "\n\n\n" }, StringSplitOptions.None)[0]);
            Assert.Equal("1 report could not be processed.\n\nPlease refer to the individual report results for details.", Results(form, "Batch1"));
            Assert.Equal("Batch was processed successfully.", Results(form, "Batch2"));
            // Every report node, failed or not, has a page found under its node name.
            Assert.All(batches.SelectMany(b => b.Nodes.Cast<TreeNode>()), n => Assert.NotNull(Page(form, n.Name)));
        }

        [Fact]
        public void Office_Frx_and_Management_Reporter_reports_open_their_files()
        {
            var form = Run(Batch("Office",
                Report(new XElement("Type", "Excel"), new XElement("FileName", OpenableReport("Budget.xlsx"))),
                Report(new XElement("Type", "FRX"), new XElement("FileName", OpenableReport("Balance.frx"))),
                Report(new XElement("Type", "Word"), new XElement("FileName", OpenableReport("Letter.docx"))),
                Report(new XElement("Type", "MgmtReporter"), new XElement("FileName", OpenableReport("Income.mr")))));

            // Each report node is found by the file name its text ends with, and only the first
            // line of its result is compared.
            Assert.Equal(new[] { "Report was opened in Excel.", "Report was opened in Frx.", "Report was opened in Word.", "Report was opened in Management Reporter." },
                Enumerable.Range(1, 4).Select(i => Results(form, Tree(form).Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text.EndsWith(new[] { "Budget.xlsx", "Balance.frx", "Letter.docx", "Income.mr" }[i - 1])).Name).Split('\n')[0]));
            // File names are sorted before comparing, so the check does not depend on the order in
            // which reports were launched.
            Assert.Equal(new[] { "Balance.frx", "Budget.xlsx", "Income.mr", "Letter.docx" }, Opened(4).Select(System.IO.Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void A_sql_report_shows_in_the_viewer_with_its_options()
        {
            // Year is passed as a parameter, and SqlReportViewerOptions turns off only the print
            // button and the toolbar, so the export button keeps showing.
            var form = Run(Batch("View", Sql("Sales/Monthly Sales", new XElement("Parameters", Parameter("Year", "2024")),
                new XElement("SqlReportViewerOptions", new XElement("ShowPrintButton", "False"), new XElement("ShowToolBar", "False")))));

            var report = (SqlReport)Page(form, "Report1");
            var viewer = (ReportViewer)report.Controls["reportViewer1"];
            Assert.Equal("", report.Error);
            Assert.Equal("", viewer.DisplayedError);
            Assert.Equal(850, viewer.DisplayedPage.Width);
            Assert.False(viewer.ShowPrintButton);
            Assert.True(viewer.ShowExportButton);
            Assert.False(viewer.ShowToolBar);
            // The FileName is given without a leading slash, and the viewer's server path gains
            // one.
            Assert.Equal("/Sales/Monthly Sales", viewer.ServerReport.ReportPath);
        }

        [Fact]
        public void A_sql_report_exports_to_the_format_of_its_file_extension()
        {
            var files = new[] { "Sales.htm", "Sales.pdf", "Sales.png" };
            // The three exports of one report differ only in extension, and the parameter value
            // contains an ampersand so that escaping is exercised.
            var form = Run(Batch("Export", files.Select(f => Sql("Sales/Customer List", ExportTo(InDir("out/" + f)), new XElement("Parameters", Parameter("Class", "RETAIL & Co")))).ToArray()));

            Assert.Equal("Batch was processed successfully.", Results(form, "Batch1"));
            Assert.StartsWith("Report was successfully exported to " + InDir("out/Sales.htm") + ".", Results(form, "Report1"));
            // The HTML escapes the ampersand as &amp; and also lists ActiveOnly as true, although
            // the batch never set it.
            Assert.Contains("<p>Class: RETAIL &amp; Co</p><p>ActiveOnly: true</p>", File.ReadAllText(InDir("out/Sales.htm")));
            Assert.Equal(1, PdfReader.Open(InDir("out/Sales.pdf"), PdfDocumentOpenMode.Import).PageCount);
            // The PNG export is checked only by the first four bytes of the standard PNG
            // signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(InDir("out/Sales.png")).Take(4));
        }

        [Fact]
        public void Sql_report_errors_are_shown_on_the_report_page()
        {
            // Three different failures: an unknown extension, a report path the server lacks, and
            // an SQL report with no ServerUrl.
            var form = Run(Batch("Errors",
                Sql("Sales/Monthly Sales", ExportTo(InDir("Sales.abc"))),
                Sql("Sales/No Such Report", ExportTo(InDir("Nope.pdf"))),
                Report(new XElement("Type", "SQL"), new XElement("FileName", "Sales/Monthly Sales"))));

            string error(int report) => Results(form, "Report" + report).Split(new[] { "\n\n\n" }, StringSplitOptions.None)[0];
            Assert.Equal("Unable to export report.\n\nabc is not a recognized filetype.", error(1));
            Assert.Contains("The report server answered 404: The item '/Sales/No Such Report' cannot be found.", error(2));
            Assert.Equal("Unable to display report in report viewer.\n\nServer URL was not specified.", error(3));
            // The 404 answer leaves no output file behind.
            Assert.False(File.Exists(InDir("Nope.pdf")));
            // All three count as failures in the batch summary, which switches to the plural
            // "reports".
            Assert.Equal("3 reports could not be processed.\n\nPlease refer to the individual report results for details.", Results(form, "Batch1"));
        }

        [Fact]
        public void A_sql_report_prints_landscape_on_the_named_printer()
        {
            // The printed count taken before the run is handed to PrintedPage to find the page
            // this run prints.
            var before = PrintedCount();

            var form = Run(Batch("Print", Sql("Sales/Monthly Sales", new XElement("Destination", "Printer"), new XElement("Orientation", "Landscape"),
                new XElement("PrinterOptions", new XElement("PrinterName", "PDF"), new XElement("Copies", "1")))));

            Assert.StartsWith("Report was printed successfully.", Results(form, "Report1"));
            var page = PrintedPage(before);
            // Landscape output is recognised by the printed page being wider than it is tall.
            Assert.True(page.Width > page.Height);
        }

        [Fact]
        public void A_web_browser_report_navigates_to_its_url_access_address()
        {
            var form = Run(Batch("Web",
                Sql("Sales/Monthly Sales", new XElement("Destination", "WebBrowser"), new XElement("Parameters", Parameter("Region", "North", "South & East")),
                    new XElement("WebBrowserOptions", new XElement("Zoom", "75%"), new XElement("Toolbar", "Collapse Parameter Toolbar"))),
                Report(new XElement("FileName", "Sales/Monthly Sales"), new XElement("Destination", "WebBrowser"))));

            var browser = (ReportForms.WebBrowser)Page(form, "Report1");
            // The report path follows the ?, with spaces as %20; Zoom 75% becomes rc:Zoom=75 and
            // the collapse option becomes rc:Parameters=Collapsed; each Region value is its own
            // pair, with & encoded as %26.
            Assert.Equal(server + "?/Sales/Monthly%20Sales&rs:Command=Render&rc:Zoom=75&rc:Parameters=Collapsed&Region=North&Region=South%20%26%20East", browser.ReportUrl);
            // The second report has neither a Type nor a ServerUrl and fails on the web browser
            // path.
            Assert.Equal("Unable to display report in web browser.\n\nServer URL was not specified.", Results(form, "Report2").Split(new[] { "\n\n\n" }, StringSplitOptions.None)[0]);
        }

        [Fact]
        public void Diagnostic_mode_toggles_between_the_page_and_the_definition()
        {
            var form = Run(Batch("Diagnose", Report(new XElement("Type", "Excel"), new XElement("FileName", OpenableReport("Budget.xlsx")))));
            // The form must be shown, because Windows Forms reports Visible as false for controls
            // on a hidden form.
            form.Show();
            var toggle = Field<Button>(form, "btnToggleDisplay");
            Assert.True(toggle.Visible);

            // The first click swaps the report page for the definition tree and relabels the
            // button Display; the second click swaps them back.
            toggle.PerformClick();

            Assert.Equal("Display", toggle.Text);
            var definition = Field<XmlForm>(form, "xmlForm");
            Assert.True(definition.Visible);
            // The definition tree's root is the Report element, with one child node per setting
            // written as "Name: value".
            var root = ((TreeView)definition.Controls["treeXml"]).Nodes[0];
            Assert.Equal("Report", root.Text);
            Assert.Contains("FileName: " + InDir("Budget.xlsx"), root.Nodes.Cast<TreeNode>().Select(n => n.Text));

            toggle.PerformClick();
            Assert.Equal("Definition", toggle.Text);
            Assert.False(definition.Visible);
            Assert.True(Page(form, "Report1").Visible);
        }

        [Fact]
        public void Run_Batch_Again_reruns_the_clicked_batch_under_a_new_number()
        {
            var form = Run(Batch("Excel", Report(new XElement("Type", "Excel"), new XElement("FileName", OpenableReport("Budget.xlsx")))),
                Batch("Word", Report(new XElement("Type", "Word"), new XElement("FileName", OpenableReport("Letter.docx")))));
            var tree = Tree(form);
            // Selects the batch node by its key and invokes the private menu handler the way the
            // context menu would.
            void rerun(string batch)
            {
                tree.SelectedNode = tree.Nodes[batch];
                Call(form, "mnuReRunBatch_Click", this, EventArgs.Empty);
            }

            // Each rerun replaces the clicked node under the next number: Batch1 becomes Batch3,
            // Batch2 becomes Batch4, and then Batch4 becomes Batch5.
            rerun("Batch1");
            rerun("Batch2");
            rerun("Batch4");

            // Only the latest node of each batch remains, and its label shows the new number
            // without padding.
            Assert.Equal(new[] { "3: Excel", "5: Word" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("Report5", tree.Nodes["Batch5"].Nodes[0].Name);
            // The page of a replaced report is gone, and the rerun report takes the next report
            // number.
            Assert.Null(Page(form, "Report1"));
            Assert.NotNull(Page(form, "Report5"));
            // Two runs of the Excel batch and three of the Word batch open five files in all.
            Assert.Equal(new[] { "Budget.xlsx", "Budget.xlsx", "Letter.docx", "Letter.docx", "Letter.docx" }, Opened(5).Select(Path.GetFileName).OrderBy(f => f));
        }
    }
}
