// Plays the COM caller's part (GP) for the FenlaVio library.
// Usage: FenlaVioExample.exe toolbox
//        FenlaVioExample.exe sqlreports REPORT_SERVER_URL [REPORT_NAME]
//        FenlaVioExample.exe crystalreports FOLDER_OR_RPT_FILE
//        FenlaVioExample.exe smtp SERVER PORT FROM TO [ATTACHMENT]
//        FenlaVioExample.exe crm CRM_SERVICE_URL [ORGANIZATION] [USER]
//        FenlaVioExample.exe crmmail EMAIL_OPTIONS_XML_FILE [ATTACHMENT]
//        FenlaVioExample.exe outlook EMAIL_OPTIONS_XML_FILE [ATTACHMENT]
using System;
using System.Collections;
using System.IO;
using System.Xml;
using FenlaVio;
using FenlaVio.Email;

/// <summary>
/// Drives the library from the command line. The first argument picks one branch of the switch,
/// which calls a group of methods on Toolbox, a mail message class or CrmToolbox and prints each
/// result. All three mail branches follow the same order: set EmailOptionsNode and Attachments,
/// call Create, then read Error, where an empty string counts as success. A Toolbox is built for
/// every command, and its Error is printed at the end whichever branch ran.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        var toolbox = new Toolbox();
        // With no arguments, args[0] throws IndexOutOfRangeException. An unknown command matches
        // no case and only reaches the closing Error check.
        switch (args[0])
        {
            case "toolbox":
                // The default printer's name feeds the per-printer queries that follow, so paper
                // source, orientation and paper sources all describe the same printer.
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
                // The Report node becomes the document's root, and the two children below are
                // added to it. Their values hold an ampersand and angle brackets, so the printed
                // XML shows how each builder writes such characters.
                var node = doc.AppendChild(toolbox.BuildElementNode(doc, "Report", ""));
                node.AppendChild(toolbox.BuildElementNode(doc, "FileName", "Sales & Margin.rpt"));
                node.AppendChild(toolbox.BuildElementCdataNode(doc, "Title", "<Q1>"));
                Console.WriteLine("XML: " + doc.OuterXml + ", FileName: " + toolbox.GetNodeValue(node, "FileName", ""));
                Console.WriteLine("Escaped: " + toolbox.EscapeXmlChars("\"A\" & <B>"));
                // The cast expects ConfigureAuthentication to return a NetworkCredential, and any
                // other object throws InvalidCastException before anything is printed. The printed
                // domain and user name show where each part of the combined name ended up.
                var credentials = (System.Net.NetworkCredential)toolbox.ConfigureAuthentication(@"FABRIKAM\sa", "pass");
                Console.WriteLine("Credentials: " + credentials.Domain + " / " + credentials.UserName);
                var encrypted = toolbox.Encrypt("secret");
                // The encrypted text is passed to BelroLor.Cryptography.DecryptData and both are
                // printed, so the round trip can be checked by eye.
                Console.WriteLine("Encrypt: " + encrypted + " -> " + new BelroLor.Cryptography().DecryptData(encrypted));
                Console.WriteLine("Version: " + toolbox.GetVersion());
                break;
            case "sqlreports":
                // A third argument selects the single named report; otherwise every report the
                // server lists is printed.
                Console.WriteLine(args.Length > 2 ? toolbox.GetSingleSqlReport(args[1], args[2], "", "", "") : toolbox.GetAllSqlReports(args[1], "", "", ""));
                break;
            case "crystalreports":
                // An existing file path gets the single-report call, and anything else, such as a
                // folder, goes to the call that lists all reports.
                Console.WriteLine(File.Exists(args[1]) ? toolbox.GetSingleCrystalReport(args[1]) : toolbox.GetAllCrystalReports(args[1]));
                break;
            case "smtp":
                var options = new XmlDocument();
                // The arguments are pasted into the XML unescaped, so each must be valid element
                // text: an & or < in one makes LoadXml throw. The Body is written with entities,
                // so its text is the markup <b>Report attached.</b>.
                options.LoadXml("<EmailOptions><FromAddress>" + args[3] + "</FromAddress><ToRecipients><Recipient>" + args[4] + "</Recipient></ToRecipients>" +
                                "<Subject>FenlaVio example</Subject><Body>&lt;b&gt;Report attached.&lt;/b&gt;</Body><ServerName>" + args[1] + "</ServerName><Port>" + args[2] + "</Port></EmailOptions>");
                // Attachments gets the sixth argument when it is present, and an empty list
                // otherwise.
                var smtp = new SmtpMessage { EmailOptionsNode = options.DocumentElement, Attachments = new ArrayList(args.Length > 5 ? new[] { args[5] } : new string[0]) };
                smtp.Create();
                Console.WriteLine(smtp.Error == "" ? "Sent." : smtp.Error);
                break;
            case "crm":
                // The organization and user name default to empty strings when their arguments are
                // absent. ConnectToCrm runs before any query, and the null-conditional reads below
                // print nothing for a service proxy that is still null.
                var crm = new CrmToolbox { WebServiceUrl = args[1], OrganizationName = args.Length > 2 ? args[2] : "", UserName = args.Length > 3 ? args[3] : "" };
                crm.ConnectToCrm();
                Console.WriteLine("Services: " + crm.CrmSvc?.Url + " " + crm.MetadataSvc?.Url + " " + crm.DiscoverySvc?.Url);
                Console.WriteLine("Organizations: " + crm.GetOrganizations());
                Console.WriteLine("Accounts: " + crm.GetAccounts(""));
                // The detail calls use fixed ids, so what they print depends on the records the
                // server holds.
                Console.WriteLine("Account: " + crm.GetAccountDetails("ac000001-0000-4000-8000-000000000001"));
                Console.WriteLine("Contacts: " + crm.GetContacts("N"));
                Console.WriteLine("Contact: " + crm.GetContactDetails("c0000001-0000-4000-8000-000000000001"));
                Console.WriteLine("Leads: " + crm.GetLeads(""));
                Console.WriteLine("Lead: " + crm.GetLeadDetails("1e000001-0000-4000-8000-000000000001"));
                Console.WriteLine("Queues: " + crm.GetQueues(""));
                Console.WriteLine("Users: " + crm.GetSystemUsers(""));
                Console.WriteLine("User: " + crm.GetSystemUserDetails("5a1e0001-0000-4000-8000-000000000001"));
                Console.WriteLine("Opportunities: " + crm.GetEntityInstances("opportunity", ""));
                Console.WriteLine("Template types: " + crm.GetEmailTemplateTypes());
                Console.WriteLine("Templates: " + crm.GetEmailTemplates("1"));
                Console.WriteLine("Regarding: " + crm.GetRegardingEntities("email"));
                Console.WriteLine("Error: " + crm.Error);
                break;
            case "crmmail":
                var crmMessage = new CrmMessage { EmailOptionsNode = Load(args[1]), Attachments = new ArrayList(args.Length > 2 ? new[] { args[2] } : new string[0]) };
                crmMessage.Create();
                Console.WriteLine(crmMessage.Error == "" ? "Created." : crmMessage.Error);
                break;
            case "outlook":
                var outlookMessage = new OutlookMessage { EmailOptionsNode = Load(args[1]), Attachments = new ArrayList(args.Length > 2 ? new[] { args[2] } : new string[0]) };
                outlookMessage.Create();
                Console.WriteLine(outlookMessage.Error == "" ? "Created." : outlookMessage.Error);
                break;
        }
        // Only the Toolbox's own Error is checked here. The mail and CRM objects report through
        // their own Error properties, printed above.
        if (toolbox.Error != "")
            Console.WriteLine("Error: " + toolbox.Error);
    }

    /// <summary>
    /// Returns the file's root element. A missing or malformed file throws from XmlDocument.Load
    /// and ends the program.
    /// </summary>
    static XmlNode Load(string emailOptionsFile)
    {
        var options = new XmlDocument();
        options.Load(emailOptionsFile);
        return options.DocumentElement;
    }
}
