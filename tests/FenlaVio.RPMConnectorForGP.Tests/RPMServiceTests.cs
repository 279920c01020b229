/*
 * Exercises the RPMService calls against a pricing-service stub on a free loopback port. The
 * fixture starts the stub once per class and closes its listener at the end. Each test instance
 * gets its own temp directory for request and result files. The stub answers company TWO and
 * refuses NOPE with a 403, which drives the failure paths.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using FenlaVio.RPMConnectorForGP;
using Xunit;

namespace FenlaVio.RPMConnectorForGP.Tests
{
    /// <summary>Starts the pricing-service stand-in once for the RPMService tests.</summary>
    public sealed class PricingServiceFixture : IDisposable
    {
        private readonly HttpListener _listener;
        public string Url { get; }

        public PricingServiceFixture()
        {
            // Port 0 makes the OS choose a free port, which is released again so the stub can bind
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = PricingServiceStub.Program.Start(port);
            Url = "http://127.0.0.1:" + port;
        }

        public void Dispose() => _listener.Close();
    }

    public class RPMServiceTests : IClassFixture<PricingServiceFixture>, IDisposable
    {
        private readonly string _url;
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rpm-" + Guid.NewGuid().ToString("N"))).FullName;

        public RPMServiceTests(PricingServiceFixture service) => _url = service.Url;

        public void Dispose() => Directory.Delete(_dir, true);

        private string WriteFile(string name, string text)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void GetPricingDiagnosticsService_returns_the_record_with_newlines_marked()
        {
            // Asks for diagnostics record 1 of company TWO, and the stub's two result lines come
            // back joined by ||||.
            var result = RPMService.GetPricingDiagnosticsService("TWO", _url, 1);

            Assert.Equal("1", result.id);
            Assert.Equal("Completed", result.statusCode);
            Assert.Equal("Line 1 priced||||Line 2 priced", result.resultData);
        }

        [Fact]
        public void GetPricingDiagnosticsService_throws_on_failure_status_and_on_no_record()
        {
            // A refused company throws HttpRequestException, and an id with no record throws
            // ArgumentOutOfRangeException.
            Assert.Throws<HttpRequestException>(() => RPMService.GetPricingDiagnosticsService("NOPE", _url, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => RPMService.GetPricingDiagnosticsService("TWO", _url, 99));
        }

        [Fact]
        public void GetPriceService_posts_the_xml_and_streams_the_priced_answer()
        {
            // The Note attribute mixes an apostrophe entity, double quotes and backslashes to
            // check that they pass through unchanged.
            var xmlIn = WriteFile("in.xml", "<PriceRequest><Line Note='Bob&apos;s \"rush\" C:\\temp\\new'><Quantity>3</Quantity><UnitPrice>10.50</UnitPrice></Line></PriceRequest>");
            var xmlOut = Path.Combine(_dir, "out.xml");

            // A null return means the call succeeded.
            Assert.Null(RPMService.GetPriceService("TWO", _url, xmlIn, xmlOut));

            var answer = System.Xml.Linq.XDocument.Load(xmlOut);
            // Quantity 3 times 10.50 gives an ExtendedPrice of 31.50.
            Assert.Equal("31.50", answer.Root.Element("Line").Element("ExtendedPrice").Value);
            Assert.Equal("Bob's \"rush\" C:\\temp\\new", answer.Root.Element("Line").Attribute("Note").Value);
        }

        [Fact]
        public void GetPriceService_returns_the_message_and_keeps_the_error_body_on_failure()
        {
            var xmlIn = WriteFile("in.xml", "<PriceRequest/>");
            var xmlOut = Path.Combine(_dir, "out.xml");

            var message = RPMService.GetPriceService("NOPE", _url, xmlIn, xmlOut);

            Assert.Contains("403", message);
            // On failure, the response body is written to the output file in place of the priced
            // XML.
            Assert.Equal("Unknown company NOPE", File.ReadAllText(xmlOut));
        }

        /// <summary>
        /// One header, one line with LineNumber 16384 and one attribute for that line.
        /// </summary>
        private const string Payload =
            "H|~|DocNumber|~|ORD-1001|~|LineCount|~|1\n" +
            "L|~|LineNumber|~|16384|~|ItemNumber|~|100XLG|~|Quantity|~|3|~|UnitPrice|~|10.50\n" +
            "A|~|LineNumber|~|16384|~|Name|~|Color|~|Value|~|Red\n";

        [Fact]
        public void GetPriceServiceJSON_writes_the_results_and_cleans_up_the_payload()
        {
            var payload = WriteFile("payload.txt", Payload);
            // The out folder does not exist yet, so the call has to create it before writing
            // results.
            var results = Path.Combine(_dir, "out", "results.txt");

            Assert.Null(RPMService.GetPriceServiceJSON("5d1f6c2a-8b7e-4c39-a0f2-7e4b9d3c1a65", _url, payload, results, true));

            Assert.Equal(new[]
            {
                "V|~|ContractVersion|~|1",
                "H|~|DocNumber|~|ORD-1001|~|LineCount|~|1|~|TotalExtendedPrice|~|31.50",
                "L|~|LineNumber|~|16384|~|ItemNumber|~|100XLG|~|Quantity|~|3|~|UnitPrice|~|10.50|~|ExtendedPrice|~|31.50",
                "C|~|LineNumber|~|16384|~|Sequence|~|1|~|Type|~|ExtendedPrice|~|Basis|~|3.00 x 10.50|~|Amount|~|31.50",
                "M|~|LineNumber|~|16384|~|Severity|~|Info|~|Text|~|Priced with 1 attribute(s).",
            }, File.ReadAllLines(results));
            // After success, the payload and the JSON files beside both the payload and the
            // results are all gone.
            Assert.False(File.Exists(payload));
            Assert.False(File.Exists(Path.ChangeExtension(payload, ".json")));
            Assert.False(File.Exists(Path.ChangeExtension(results, ".json")));
        }

        [Fact]
        public void GetPriceServiceJSON_reports_an_http_failure_and_keeps_the_payload()
        {
            var payload = WriteFile("payload.txt", Payload);
            var results = Path.Combine(_dir, "results.txt");

            var message = RPMService.GetPriceServiceJSON("NOPE", _url, payload, results, true);

            // The failure message gives the status code, the reason and the body; the payload and
            // its JSON stay on disk, and no results file is written.
            Assert.Equal("HTTP 403 Forbidden: Unknown company NOPE", message);
            Assert.True(File.Exists(payload));
            Assert.True(File.Exists(Path.ChangeExtension(payload, ".json")));
            Assert.False(File.Exists(results));
        }
    }
}
