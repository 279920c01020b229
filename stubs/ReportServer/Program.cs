// Stand-in for a Reporting Services 2005 report server, a server these machines lack. On
// 127.0.0.1 at the port given on its command line it answers the ReportService2005.asmx SOAP calls
// ListChildren and GetReportParameters from a catalog folder (by default catalog/ beside it):
// sub-folders are folders, *.rdl files are reports (their Parameter elements: Name, Prompt, Type,
// Nullable, AllowBlank, MultiValue, Default values) and *.rds files are data sources. An unknown
// report path answers a SOAP fault. It also renders reports by URL access
// (GET ?/Folder/Report&rs:Format=PDF&rc:StartPage=1&Name=Value): a document of the report's name and
// parameter values (given, else the defaults) as PDF (PdfSharpCore), IMAGE (PNG pages of 30 lines)
// or text for the other formats; 404 for an unknown report, 400 for a parameter it does not define
// or one left without a value.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ReportServerStub
{
    /// <summary>
    /// IMAGE always yields PNG here and ignores rc:OutputFormat, whereas Reporting Services renders
    /// TIFF unless OutputFormat names another image type.
    /// </summary>
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Rs = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Console.WriteLine("Report server stand-in listening on http://127.0.0.1:" + args[0] + "/ReportServer");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string catalogFolder = null)
        {
            var catalog = Path.GetFullPath(catalogFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog"));
            return StandInListener.Start(port, context => Handle(context, catalog));
        }

        private static void Handle(HttpListenerContext context, string catalog)
        {
            if (context.Request.HttpMethod == "GET")
            {
                UrlAccess(context, catalog);
                return;
            }
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var call = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
                XElement answer;
                switch (call.Name.LocalName)
                {
                    case "ListChildren":
                        answer = new XElement(Rs + "ListChildrenResponse", new XElement(Rs + "CatalogItems",
                            ListChildren(catalog, (string)call.Element(Rs + "Item"), (bool)call.Element(Rs + "Recursive"))));
                        break;
                    case "GetReportParameters":
                        answer = new XElement(Rs + "GetReportParametersResponse", new XElement(Rs + "Parameters",
                            GetReportParameters(catalog, (string)call.Element(Rs + "Report"))));
                        break;
                    // Only ListChildren and GetReportParameters are answered; every other
                    // ReportService2005 operation, which the real endpoint implements, comes back
                    // here as a SOAP fault.
                    default:
                        throw new InvalidOperationException("The operation " + call.Name.LocalName + " is not supported.");
                }
                Reply(context, 200, answer);
            }
            catch (Exception ex)
            {
                Reply(context, 500, new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message),
                    new XElement("detail", new XElement("ErrorMessage", ex.Message))));
            }
        }

        private static void UrlAccess(HttpListenerContext context, string catalog)
        {
            var parts = context.Request.Url.Query.TrimStart('?').Split('&').Select(Uri.UnescapeDataString).ToList();
            var report = parts[0];
            var pairs = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToList();
            string setting(string name) => pairs.Where(p => p[0].Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p[1]).FirstOrDefault();
            var file = ToFolder(catalog, report) + ".rdl";
            if (!File.Exists(file))
            {
                Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("The item '" + report + "' cannot be found."));
                return;
            }
            // The .rdl files are read as a root with plain Parameter children, not in the
            // namespaced ReportParameters/ReportParameter layout of a real report definition.
            var definitions = XElement.Load(file).Elements("Parameter").ToList();
            var lines = new List<string> { "Report: " + report };
            foreach (var unknown in pairs.Where(p => !p[0].Contains(":") && !definitions.Any(d => (string)d.Attribute("Name") == p[0])))
            {
                Send(context, 400, "text/plain", Encoding.UTF8.GetBytes("The report parameter '" + unknown[0] + "' is not defined for this report."));
                return;
            }
            foreach (var definition in definitions)
            {
                var name = (string)definition.Attribute("Name");
                var values = pairs.Where(p => p[0] == name).Select(p => p[1]).ToList();
                if (values.Count == 0)
                    values = definition.Elements("Default").Select(d => d.Value).ToList();
                if (values.Count == 0 && (string)definition.Attribute("Nullable") != "true")
                {
                    Send(context, 400, "text/plain", Encoding.UTF8.GetBytes("The '" + name + "' parameter is missing a value."));
                    return;
                }
                lines.Add(name + ": " + string.Join(", ", values));
            }
            var format = (setting("rs:Format") ?? "HTML4.0").ToUpperInvariant();
            switch (format)
            {
                case "PDF":
                    var pdf = new PdfSharpCore.Pdf.PdfDocument();
                    var gfx = PdfSharpCore.Drawing.XGraphics.FromPdfPage(pdf.AddPage());
                    var font = new PdfSharpCore.Drawing.XFont("Verdana", 10, PdfSharpCore.Drawing.XFontStyle.Regular);
                    for (int i = 0; i < lines.Count; i++)
                        gfx.DrawString(lines[i], font, PdfSharpCore.Drawing.XBrushes.Black, 40, 50 + 16 * i);
                    var stream = new MemoryStream();
                    pdf.Save(stream, false);
                    Send(context, 200, "application/pdf", stream.ToArray(), "pdf");
                    break;
                case "IMAGE":
                    var start = int.Parse(setting("rc:StartPage") ?? "1", CultureInfo.InvariantCulture);
                    var pageLines = lines.Skip((start - 1) * 30).Take(30).ToList();
                    if (start < 1 || pageLines.Count == 0)
                    {
                        Send(context, 200, "image/png", new byte[0], "png");
                        break;
                    }
                    using (var bitmap = new Bitmap(850, 1100))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var text = new Font(FontFamily.GenericSansSerif, 12))
                    {
                        graphics.Clear(Color.White);
                        for (int i = 0; i < pageLines.Count; i++)
                            graphics.DrawString(pageLines[i], text, Brushes.Black, 50, 50 + 30 * i);
                        var png = new MemoryStream();
                        bitmap.Save(png, ImageFormat.Png);
                        Send(context, 200, "image/png", png.ToArray(), "png");
                    }
                    break;
                case "HTML4.0":
                    Send(context, 200, "text/html", Encoding.UTF8.GetBytes("<html><body>" + string.Concat(lines.Select(l => "<p>" + System.Security.SecurityElement.Escape(l) + "</p>")) + "</body></html>"), "htm");
                    break;
                // Any other format name gets the lines as plain text, with that name as the
                // extension; Reporting Services instead rejects a format it has no rendering
                // extension for.
                default:
                    Send(context, 200, "text/plain", Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines)), format.ToLowerInvariant());
                    break;
            }
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] bytes, string extension = null)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            if (extension != null)
                context.Response.AddHeader("X-File-Extension", extension);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, int status, XElement content)
        {
            Send(context, status, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", content))).ToString()));
        }

        private static string ToFolder(string catalog, string itemPath) => Path.Combine(catalog, itemPath.Trim('/').Replace('/', Path.DirectorySeparatorChar));

        private static IEnumerable<XElement> ListChildren(string catalog, string item, bool recursive)
        {
            var folder = ToFolder(catalog, item);
            if (!Directory.Exists(folder))
                throw new ArgumentException("The item '" + item + "' cannot be found.");
            var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var entries = Directory.GetDirectories(folder, "*", option).Select(d => new { Path = d, Type = "Folder" })
                .Concat(Directory.GetFiles(folder, "*.rdl", option).Select(f => new { Path = f, Type = "Report" }))
                .Concat(Directory.GetFiles(folder, "*.rds", option).Select(f => new { Path = f, Type = "DataSource" }))
                .OrderBy(e => e.Path, StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                var relative = entry.Path.Substring(catalog.Length).Replace(Path.DirectorySeparatorChar, '/');
                var name = entry.Type == "Folder" ? Path.GetFileName(entry.Path) : Path.GetFileNameWithoutExtension(entry.Path);
                var path = relative.Substring(0, relative.LastIndexOf('/') + 1) + name;
                yield return new XElement(Rs + "CatalogItem", new XElement(Rs + "Name", name), new XElement(Rs + "Path", path), new XElement(Rs + "Type", entry.Type));
            }
        }

        private static IEnumerable<XElement> GetReportParameters(string catalog, string report)
        {
            var file = ToFolder(catalog, report) + ".rdl";
            if (!File.Exists(file))
                throw new ArgumentException("The item '" + report + "' cannot be found.");
            return XElement.Load(file).Elements("Parameter").Select(p => new XElement(Rs + "ReportParameter",
                new XElement(Rs + "Name", (string)p.Attribute("Name")),
                new XElement(Rs + "Type", (string)p.Attribute("Type") ?? "String"),
                new XElement(Rs + "Nullable", (string)p.Attribute("Nullable") ?? "false"),
                new XElement(Rs + "AllowBlank", (string)p.Attribute("AllowBlank") ?? "false"),
                new XElement(Rs + "MultiValue", (string)p.Attribute("MultiValue") ?? "false"),
                new XElement(Rs + "Prompt", (string)p.Attribute("Prompt") ?? ""),
                p.Elements("Default").Any() ? new XElement(Rs + "DefaultValues", p.Elements("Default").Select(d => new XElement(Rs + "Value", d.Value))) : null));
        }
    }
}
