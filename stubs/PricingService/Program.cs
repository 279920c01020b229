// Stand-in for the RPM pricing web service, a server these machines lack. It answers the three
// endpoints that FenlaVio.RPMConnectorForGP.RPMService calls, on 127.0.0.1 at the port given on
// its command line, and computes each answer from the request: the diagnostics records come from
// pricing-data.json beside it, a line's ExtendedPrice is its Quantity times its UnitPrice.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace PricingServiceStub
{
    public static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Pricing service stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            return StandInListener.Start(port, Handle);
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var path = request.Url.AbsolutePath.TrimEnd('/');
            try
            {
                if (path.Equals("/api/RPMPricingDiagnostics", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "GET")
                    Reply(context, CheckCompany(request.Headers["CompanyID"]) ?? Diagnostics(request.QueryString["Filter_ID"]));
                else if (path.Equals("/api/RPMPrice", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                    Reply(context, CheckCompany(request.Headers["CompanyID"]) ?? PriceXml(body));
                else if (path.Equals("/RPMPriceJSON", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                    Reply(context, CheckCompany(request.Headers["CompanyGUID"]) ?? PriceJson(body));
                else
                    Reply(context, new Answer(404, "text/plain", "No endpoint at " + path));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException || ex is System.Xml.XmlException || ex is Newtonsoft.Json.JsonException)
            {
                Reply(context, new Answer(400, "text/plain", "Malformed request: " + ex.Message));
            }
        }

        private sealed class Answer
        {
            public readonly int Status; public readonly string ContentType; public readonly string Body;
            public Answer(int status, string contentType, string body) { Status = status; ContentType = contentType; Body = body; }
        }

        private static void Reply(HttpListenerContext context, Answer answer)
        {
            var bytes = Encoding.UTF8.GetBytes(answer.Body);
            context.Response.StatusCode = answer.Status;
            context.Response.ContentType = answer.ContentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static Dictionary<string, object> Data()
        {
            var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pricing-data.json");
            return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(file));
        }

        /// <summary>Null when the company header names a company of the data file, else 401 or 403.</summary>
        private static Answer CheckCompany(string company)
        {
            if (string.IsNullOrWhiteSpace(company))
                return new Answer(401, "text/plain", "Company header is required.");
            var companies = ((object[])Data()["Companies"]).Cast<string>();
            return companies.Contains(company, StringComparer.OrdinalIgnoreCase) ? null : new Answer(403, "text/plain", "Unknown company " + company);
        }

        private static Answer Diagnostics(string filterId)
        {
            if (!int.TryParse(filterId, out var id))
                throw new FormatException("Filter_ID must be a number.");
            var records = ((object[])Data()["Diagnostics"]).Cast<Dictionary<string, object>>()
                .Where(r => (string)r["id"] == id.ToString(CultureInfo.InvariantCulture)).ToList();
            return new Answer(200, "application/json", Json.Serialize(records));
        }

        /// <summary>The body is the XML document as one JSON string; every element with Quantity and UnitPrice children gets an ExtendedPrice.</summary>
        private static Answer PriceXml(string body)
        {
            // The client quotes the document in single quotes with \' and \" escapes, as a lenient JSON reader takes it.
            var token = Newtonsoft.Json.Linq.JToken.Parse(body);
            if (token.Type != Newtonsoft.Json.Linq.JTokenType.String)
                throw new FormatException("The body is not a JSON string.");
            var xml = (string)token;
            var doc = XDocument.Parse(xml);
            var lines = doc.Descendants().Where(e => e.Element("Quantity") != null && e.Element("UnitPrice") != null).ToList();
            foreach (var line in lines)
                line.Add(new XElement("ExtendedPrice", Format(Number(line.Element("Quantity").Value) * Number(line.Element("UnitPrice").Value))));
            doc.Root.SetAttributeValue("PricedLines", lines.Count);
            return new Answer(200, "application/xml", doc.ToString());
        }

        /// <summary>Prices each line of {"Document":{..., "Lines":[...]}} and answers the same shape with Computations and Messages per line.</summary>
        private static Answer PriceJson(string body)
        {
            if (!(Json.DeserializeObject(body) is Dictionary<string, object> root) || !(root.TryGetValue("Document", out var d) && d is Dictionary<string, object> doc)
                || !(doc.TryGetValue("Lines", out var l) && l is object[] lines))
                throw new FormatException("Expected {\"Document\":{...,\"Lines\":[...]}}.");

            var docOut = doc.Where(kv => kv.Key != "Lines").ToDictionary(kv => kv.Key, kv => kv.Value);
            var linesOut = new List<object>();
            decimal total = 0;
            foreach (var line in lines.Cast<Dictionary<string, object>>())
            {
                var lineOut = line.Where(kv => kv.Key != "Attributes").ToDictionary(kv => kv.Key, kv => kv.Value);
                var quantity = Convert.ToDecimal(line.TryGetValue("Quantity", out var q) ? q : 0m, CultureInfo.InvariantCulture);
                var hasPrice = line.TryGetValue("UnitPrice", out var p);
                var unitPrice = hasPrice ? Number(Convert.ToString(p, CultureInfo.InvariantCulture)) : 0m;
                var extended = quantity * unitPrice;
                total += extended;
                lineOut["ExtendedPrice"] = extended;
                lineOut["Computations"] = new object[]
                {
                    new Dictionary<string, object> { ["Type"] = "ExtendedPrice", ["Basis"] = Format(quantity) + " x " + Format(unitPrice), ["Amount"] = extended }
                };
                var attributes = ((line.TryGetValue("Attributes", out var a) ? a as object[] : null) ?? new object[0]).Length;
                lineOut["Messages"] = new object[]
                {
                    hasPrice
                        ? new Dictionary<string, object> { ["Severity"] = "Info", ["Text"] = "Priced with " + attributes + " attribute(s)." }
                        : new Dictionary<string, object> { ["Severity"] = "Warning", ["Text"] = "No UnitPrice on the line." }
                };
                linesOut.Add(lineOut);
            }
            docOut["TotalExtendedPrice"] = total;
            docOut["Lines"] = linesOut;
            return new Answer(200, "application/json", Json.Serialize(new Dictionary<string, object> { ["Document"] = docOut }));
        }

        private static decimal Number(string value) => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

        private static string Format(decimal value) => value.ToString("0.00###", CultureInfo.InvariantCulture);
    }
}
