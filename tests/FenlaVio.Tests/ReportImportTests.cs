/*
 * Exercises the report-listing methods of Toolbox against two sources. One is a report server stub
 * started for each test on a free loopback port. The other is folders of .rpt files written into
 * the per-test temporary folder from TestFolder. Each test parses the returned XML with Parse,
 * checks nodes by XPath, and checks Toolbox.Error for the message a failed call leaves there. The
 * size-limit tests first delete the data file in the Data folder beside the test binaries, so the
 * later read can only see what that call wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

namespace FenlaVio.Tests
{
    public class ReportImportTests : TestFolder
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so no Error text carries over from
        /// another test's Toolbox.
        /// </summary>
        private readonly Toolbox toolbox = new Toolbox();
        /// <summary>
        /// Toolbox is expected to write the complete report list here once it grows past the size
        /// limit, and the size-limit tests read their DRM_ files from this folder.
        /// </summary>
        private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

        /// <summary>
        /// LoadXml throws on malformed or empty text, so a test that expects an empty return
        /// compares the string directly instead of parsing it.
        /// </summary>
        private static XmlDocument Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// Passing null for catalog is what the listing tests do, and it yields the four reports
        /// they expect. The caller owns the returned listener and must dispose it, which the tests
        /// do with using.
        /// </summary>
        private string StartReportServer(string catalog, out HttpListener server)
        {
            var port = FreePort();
            server = ReportServerStub.Program.Start(port, catalog);
            // The URL points at the ReportServer path on loopback, in the form GetAllSqlReports
            // and GetSingleSqlReport take.
            return "http://127.0.0.1:" + port + "/ReportServer";
        }

        [Fact]
        public void GetAllSqlReports_lists_every_report_with_its_parameters()
        {
            var url = StartReportServer(null, out var server);
            using (server)
            {
                // Empty strings fill the other three arguments, and the call must still succeed
                // with an empty Error.
                var reports = Parse(toolbox.GetAllSqlReports(url, "", "", ""));

                // Names come back with their folder path in sorted order, so the top-level report
                // comes before the ones in subfolders.
                Assert.Equal(new[] { "Company Overview", "Finance/Trial Balance", "Sales/Customer List", "Sales/Monthly Sales" },
                    reports.SelectNodes("/Reports/Report/FileName").Cast<XmlNode>().Select(n => n.InnerText));
                var region = reports.SelectSingleNode("//Report[FileName='Sales/Monthly Sales']/Parameters/Parameter[Name='Region']");
                // The parameter's children must come in exactly this order, with booleans written
                // as True/False and the available values as DiscreteValue elements inside
                // ParameterValues.
                Assert.Equal("<Name>Region</Name><Prompt>Sales region</Prompt><IsRequired>False</IsRequired><IsMultiValue>True</IsMultiValue><DataType>String</DataType>" +
                             "<ParameterValues><DiscreteValue>East</DiscreteValue><DiscreteValue>West</DiscreteValue></ParameterValues>", region.InnerXml);
                Assert.Equal("True", reports.SelectSingleNode("//Parameter[Name='Year']/IsRequired").InnerText);
                // InnerXml still shows the ampersand escaped, which proves the prompt was written
                // as text content.
                Assert.Equal("Customer class &amp; type", reports.SelectSingleNode("//Parameter[Name='Class']/Prompt").InnerXml);
                Assert.Equal("", toolbox.Error);
            }
        }

        [Fact]
        public void GetSingleSqlReport_matches_the_exact_name()
        {
            var url = StartReportServer(null, out var server);
            using (server)
            {
                var report = Parse(toolbox.GetSingleSqlReport(url, "Finance/Trial Balance", "", "", ""));
                Assert.Equal("AsOf", report.SelectSingleNode("/Reports/Report/Parameters/Parameter/Name").InnerText);
                // A parameter with no available values gets no ParameterValues element at all, not
                // an empty one.
                Assert.Null(report.SelectSingleNode("//ParameterValues"));

                // The name match is case-sensitive: the lower-cased name finds nothing and returns
                // an empty Reports element, not an error.
                Assert.Equal("<Reports></Reports>", toolbox.GetSingleSqlReport(url, "finance/trial balance", "", "", ""));
            }
        }

        [Fact]
        public void Sql_report_lists_past_the_size_limit_go_to_the_data_file()
        {
            // Removing a file left by an earlier run means the later read proves this call wrote
            // it.
            File.Delete(Path.Combine(DataFolder, "DRM_GetAllSqlReports.xml"));
            // Sixty reports, each with a 500-character prompt, carry 30,000 characters of prompts
            // alone, which pushes the listing past the limit.
            for (int i = 0; i < 60; i++)
                WriteFile($"Catalog/Month End/Report {i:00}.rdl", "<Report><Parameter Name=\"Period\" Prompt=\"" + new string('p', 500) + "\" /></Report>");
            var url = StartReportServer(Path.Combine(Dir, "Catalog"), out var server);
            using (server)
            {
                // Past the limit, the return value holds only this error element; the full list is
                // in the data file.
                Assert.Equal("<Reports><Error>Character Count Exceeded</Error></Reports>", toolbox.GetAllSqlReports(url, "", "", ""));

                var saved = Parse(File.ReadAllText(Path.Combine(DataFolder, "DRM_GetAllSqlReports.xml")));
                Assert.Equal(60, saved.SelectNodes("/Reports/Report").Count);
            }
        }

        [Fact]
        public void An_unreachable_report_server_is_reported_in_Error()
        {
            // Nothing listens on the just-released port, so the request fails. The method returns
            // an empty string and records the exception type name in Error.
            Assert.Equal("", toolbox.GetAllSqlReports("http://127.0.0.1:" + FreePort() + "/ReportServer", "", "", ""));
            Assert.Contains("WebException", toolbox.Error);
        }

        /// <summary>
        /// Report content in the form the Toolbox reader takes. It has two prompting parameters,
        /// one with several defaults and one with a date range. It also has a connection parameter
        /// and a metadata parameter, which the listing is expected to leave out.
        /// </summary>
        private const string Statement =
            "<CrystalReport Title='Statement'><Connection Server='GPSQL' Database='TWO' />" +
            "<Parameter Name='Customer' Prompt='Customer &amp; class' AllowMultiple='True'><Default>AARONFIT0001</Default><Default>ADAMPARK0001</Default></Parameter>" +
            "<Parameter Name='Dates' Prompt='Dates' ValueKind='DateParameter' Prompting='RangeValue' AllowNull='True'><DefaultRange Start='2026-01-01' End='2026-12-31' /></Parameter>" +
            "<Parameter Name='Server' Type='ConnectionParameter' /><Parameter Name='Layout' Type='MetadataParameter' /></CrystalReport>";

        [Fact]
        public void GetAllCrystalReports_describes_the_prompting_parameters_of_every_report_file()
        {
            // A .rpt file without a CrystalReport root is still listed, with an Error element. The
            // .txt file is skipped, which gives the count of 2.
            WriteFile("Reports/Broken.rpt", "<Report/>");
            WriteFile("Reports/Sales/Statement.rpt", Statement);
            WriteFile("Reports/notes.txt", "not a report");

            var reports = Parse(toolbox.GetAllCrystalReports(Path.Combine(Dir, "Reports")));

            // contains() is needed because FileName holds the full path, and its folder part
            // depends on the temporary folder.
            var statement = reports.SelectSingleNode("/Reports/Report[contains(FileName, 'Statement.rpt')]/Parameters");
            // Customer has no AllowNull and comes out required, while Dates has AllowNull='True'
            // and comes out not required. With no ValueKind the data type is StringParameter. Type
            // follows Prompting and is DiscreteValue when Prompting is absent. A DefaultRange
            // becomes StartValue and EndValue.
            Assert.Equal("<Parameter><Name>Customer</Name><Prompt>Customer &amp; class</Prompt><IsRequired>True</IsRequired><IsMultiValue>True</IsMultiValue>" +
                         "<Type>DiscreteValue</Type><DataType>StringParameter</DataType><ParameterValues><DiscreteValue>AARONFIT0001</DiscreteValue><DiscreteValue>ADAMPARK0001</DiscreteValue></ParameterValues></Parameter>" +
                         "<Parameter><Name>Dates</Name><Prompt>Dates</Prompt><IsRequired>False</IsRequired><IsMultiValue>False</IsMultiValue>" +
                         "<Type>RangeValue</Type><DataType>DateParameter</DataType><ParameterValues><RangeValue><StartValue>2026-01-01</StartValue><EndValue>2026-12-31</EndValue></RangeValue></ParameterValues></Parameter>",
                statement.InnerXml);
            Assert.Contains("is not a report file", reports.SelectSingleNode("/Reports/Report[contains(FileName, 'Broken.rpt')]/Error").InnerText);
            Assert.Equal(2, reports.SelectNodes("/Reports/Report").Count);
        }

        [Fact]
        public void GetSingleCrystalReport_wraps_one_report_or_reports_what_is_missing()
        {
            // WriteFile returns the full path, which is what GetSingleCrystalReport takes.
            var file = WriteFile("Statement.rpt", Statement);
            Assert.Equal(2, Parse(toolbox.GetSingleCrystalReport(file)).SelectNodes("/Reports/Report/Parameters/Parameter").Count);

            // An empty name or folder returns an empty string rather than a Reports element, and
            // the reason goes in Error.
            Assert.Equal("", toolbox.GetSingleCrystalReport(""));
            Assert.Equal("Report name was not specified.", toolbox.Error);
            Assert.Equal("", toolbox.GetAllCrystalReports(""));
            Assert.Equal("Report folder was not specified.", toolbox.Error);
        }

        [Fact]
        public void Crystal_report_lists_past_the_size_limit_go_to_the_data_file()
        {
            File.Delete(Path.Combine(DataFolder, "DRM_GetAllCrystalReports.xml"));
            for (int i = 0; i < 60; i++)
                WriteFile($"Reports/Report {i:00}.rpt", "<CrystalReport><Parameter Name='Period' Prompt='" + new string('p', 500) + "' /></CrystalReport>");

            // Past the limit, the Crystal listing behaves like the SQL listing, but with its own
            // data file.
            Assert.Equal("<Reports><Error>Character Count Exceeded</Error></Reports>", toolbox.GetAllCrystalReports(Path.Combine(Dir, "Reports")));

            var saved = Parse(File.ReadAllText(Path.Combine(DataFolder, "DRM_GetAllCrystalReports.xml")));
            Assert.Equal(60, saved.SelectNodes("/Reports/Report").Count);
        }
    }
}
