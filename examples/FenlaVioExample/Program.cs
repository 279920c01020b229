// Plays the COM caller's part (GP) for the FenlaVio library.
// Usage: FenlaVioExample.exe toolbox
//        FenlaVioExample.exe sqlreports REPORT_SERVER_URL [REPORT_NAME]
//        FenlaVioExample.exe crystalreports FOLDER_OR_RPT_FILE
//        FenlaVioExample.exe smtp SERVER PORT FROM TO [ATTACHMENT]
using System;
using System.Collections;
using System.IO;
using System.Xml;
using FenlaVio;
using FenlaVio.Email;

static class Program
{
    static void Main(string[] args)
    {
        var toolbox = new Toolbox();
        switch (args[0])
        {
            case "toolbox":
                var printer = toolbox.GetDefaultPrinterName();
                Console.WriteLine("Default printer: " + printer);
                Console.WriteLine("Paper source: " + toolbox.GetDefaultPaperSource(printer) + ", orientation: " + toolbox.GetDefaultPageOrientation(printer));
                Console.WriteLine("Printers: " + toolbox.GetPrinters());
                Console.WriteLine("Paper sources: " + toolbox.GetPrinterPaperSources(printer));
                Console.WriteLine("Zoom levels: " + toolbox.GetWebBrowserZoomLevels());
                Console.WriteLine("Toolbar options: " + toolbox.GetWebBrowserToolbarOptions());
                Console.WriteLine("SQL viewer options: " + toolbox.GetSqlReportViewerOptions());
                Console.WriteLine("Crystal viewer options: " + toolbox.GetCrystalReportViewerOptions());
                Console.WriteLine("SQL export types: " + toolbox.GetSqlReportExportFileTypes());
                Console.WriteLine("Crystal export types: " + toolbox.GetCrystalReportExportFileTypes());
                var doc = new XmlDocument();
                var node = doc.AppendChild(toolbox.BuildElementNode(doc, "Report", ""));
                node.AppendChild(toolbox.BuildElementNode(doc, "FileName", "Sales & Margin.rpt"));
                node.AppendChild(toolbox.BuildElementCdataNode(doc, "Title", "<Q1>"));
                Console.WriteLine("XML: " + doc.OuterXml + ", FileName: " + toolbox.GetNodeValue(node, "FileName", ""));
                Console.WriteLine("Escaped: " + toolbox.EscapeXmlChars("\"A\" & <B>"));
                var credentials = (System.Net.NetworkCredential)toolbox.ConfigureAuthentication(@"FABRIKAM\sa", "pass");
                Console.WriteLine("Credentials: " + credentials.Domain + " / " + credentials.UserName);
                var encrypted = toolbox.Encrypt("secret");
                Console.WriteLine("Encrypt: " + encrypted + " -> " + new BelroLor.Cryptography().DecryptData(encrypted));
                Console.WriteLine("Version: " + toolbox.GetVersion());
                break;
            case "sqlreports":
                Console.WriteLine(args.Length > 2 ? toolbox.GetSingleSqlReport(args[1], args[2], "", "", "") : toolbox.GetAllSqlReports(args[1], "", "", ""));
                break;
            case "crystalreports":
                Console.WriteLine(File.Exists(args[1]) ? toolbox.GetSingleCrystalReport(args[1]) : toolbox.GetAllCrystalReports(args[1]));
                break;
            case "smtp":
                var options = new XmlDocument();
                options.LoadXml("<EmailOptions><FromAddress>" + args[3] + "</FromAddress><ToRecipients><Recipient>" + args[4] + "</Recipient></ToRecipients>" +
                                "<Subject>FenlaVio example</Subject><Body>&lt;b&gt;Report attached.&lt;/b&gt;</Body><ServerName>" + args[1] + "</ServerName><Port>" + args[2] + "</Port></EmailOptions>");
                var smtp = new SmtpMessage { EmailOptionsNode = options.DocumentElement, Attachments = new ArrayList(args.Length > 5 ? new[] { args[5] } : new string[0]) };
                smtp.Create();
                Console.WriteLine(smtp.Error == "" ? "Sent." : smtp.Error);
                break;
        }
        if (toolbox.Error != "")
            Console.WriteLine("Error: " + toolbox.Error);
    }
}
