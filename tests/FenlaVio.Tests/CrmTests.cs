/*
 * Tests CrmToolbox queries and CrmMessage.Create against CrmServerStub, which serves SOAP on a
 * local port from the data file it ships. CrmServerFixture starts one server per test class and
 * closes it afterwards. Each test gets a new instance, so the constructors build and connect a
 * fresh toolbox or read the URL each time. ConnectToCrm must run before any query, because it
 * creates the CRM, metadata and discovery service clients. Failures are never thrown to the test;
 * they show up as an empty result and a message in Error.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using FenlaVio.Email;
using Xunit;

namespace FenlaVio.Tests
{
    /// <summary>Starts the CRM stand-in once, with the data file it ships.</summary>
    public sealed class CrmServerFixture : IDisposable
    {
        /// <summary>
        /// The listener is kept only so Dispose can close it once every test in the class has run.
        /// </summary>
        private readonly HttpListener server;
        public string Url { get; }

        public CrmServerFixture()
        {
            var port = TestFolder.FreePort();
            server = CrmServerStub.Program.Start(port);
            // The path must end in CrmService.asmx, because ConnectToCrm derives the metadata and
            // discovery URLs by replacing that file name.
            Url = "http://127.0.0.1:" + port + "/MSCrmServices/2007/CrmService.asmx";
        }

        public void Dispose() => server.Close();
    }

    public class CrmToolboxTests : TestFolder, IClassFixture<CrmServerFixture>
    {
        private readonly CrmToolbox crm;

        public CrmToolboxTests(CrmServerFixture server)
        {
            // OrganizationName ends up in the authentication token of the CRM service, and the
            // server checks it on each call.
            crm = new CrmToolbox { WebServiceUrl = server.Url, OrganizationName = "Fabrikam" };
            crm.ConnectToCrm();
        }

        /// <summary>
        /// Returns the Display text of every Entity in document order, so assertions also check the
        /// sorting of the lists.
        /// </summary>
        private static string[] Displays(string entities) =>
            XElement.Parse(entities).Elements("Entity").Select(e => (string)e.Element("Display")).ToArray();

        [Fact]
        public void ConnectToCrm_derives_the_service_urls_and_credentials()
        {
            // After a successful connect, Error is an empty string, not null.
            Assert.Equal("", crm.Error);
            Assert.True(crm.CrmSvc.UseDefaultCredentials);
            Assert.Equal(crm.WebServiceUrl.Replace("CrmService.asmx", "MetadataService.asmx"), crm.MetadataSvc.Url);
            Assert.Equal(crm.WebServiceUrl.Replace("CrmService.asmx", "AD/CrmDiscoveryService.asmx"), crm.DiscoverySvc.Url);
            Assert.Equal("Fabrikam", crm.CrmSvc.CrmAuthenticationTokenValue.OrganizationName);

            // Giving a user name, password and domain switches off default credentials in favour
            // of a NetworkCredential built from them. With no OrganizationName set, the token's
            // organization name is null.
            var named = new CrmToolbox { WebServiceUrl = crm.WebServiceUrl, UserName = "gparker", Password = "pw", Domain = "FABRIKAM" };
            named.ConnectToCrm();
            Assert.False(named.CrmSvc.UseDefaultCredentials);
            var credential = (NetworkCredential)named.DiscoverySvc.Credentials;
            Assert.Equal(new[] { "FABRIKAM", "gparker", "pw" }, new[] { credential.Domain, credential.UserName, credential.Password });
            Assert.Null(named.CrmSvc.CrmAuthenticationTokenValue.OrganizationName);

            // Without a URL, ConnectToCrm does not throw. It sets Error and leaves the service
            // clients null.
            var none = new CrmToolbox();
            none.ConnectToCrm();
            Assert.Equal("CRM Web Service URL was not specified.", none.Error);
            Assert.Null(none.CrmSvc);
        }

        [Fact]
        public void GetAccounts_filters_by_prefix_and_leaves_out_dead_and_obsolete_accounts()
        {
            // An empty prefix lists every remaining account, sorted by name. The lower-case prefix
            // "a" below still matches names starting with "A", so the filter ignores case.
            Assert.Equal(new[] { "A. Datum & Sons <Retail>", "Adventure Works", "Coho Winery" }, Displays(crm.GetAccounts("")));
            var filtered = crm.GetAccounts("a");
            Assert.Equal(new[] { "A. Datum & Sons <Retail>", "Adventure Works" }, Displays(filtered));
            // A display text containing & and < is wrapped in CDATA. Each entity also carries the
            // account's e-mail address and its id without braces.
            Assert.Contains("<Display><![CDATA[A. Datum & Sons <Retail>]]></Display><Email>orders@adatum.example</Email><Value>ac000001-0000-4000-8000-000000000001</Value>", filtered);
        }

        [Fact]
        public void Lists_past_the_size_limit_end_with_the_MoreRecords_marker()
        {
            // The shipped data file is copied into this test's folder with 400 extra accounts. A
            // second server runs on it, so the shared server's data is left unchanged.
            var data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crm-data.xml"));
            for (int i = 0; i < 400; i++)
                data.Element("Records").Add(new XElement("account", new XAttribute("accountid", Guid.NewGuid().ToString("B")),
                    new XAttribute("name", $"Bulk Customer {i:000}"), new XAttribute("emailaddress1", $"bulk{i:000}@example.com")));
            var file = Path.Combine(Dir, "crm-data.xml");
            data.Save(file);
            var port = FreePort();
            // Disposing the listener returned by Start stops this extra server even when an
            // assertion fails.
            using (CrmServerStub.Program.Start(port, file))
            {
                var big = new CrmToolbox { WebServiceUrl = "http://127.0.0.1:" + port + "/MSCrmServices/2007/CrmService.asmx" };
                big.ConnectToCrm();

                var accounts = big.GetAccounts("Bulk");

                // With 400 matches, the list is cut off by size rather than count. It stays under
                // 32000 characters, holds between 200 and 399 entries and ends with the
                // MoreRecords marker.
                Assert.EndsWith("<MoreRecords>True</MoreRecords></Entities>", accounts);
                Assert.True(accounts.Length < 32000);
                Assert.InRange(Displays(accounts).Length, 200, 399);
            }
        }

        [Fact]
        public void Details_read_plain_lookup_and_picklist_values()
        {
            // The id is accepted both with braces (here) and without them (the calls below).
            // Detail fields come in a fixed order, and the company name is wrapped in CDATA.
            Assert.Equal("<Details><Detail><CompanyName><![CDATA[A. Datum & Sons <Retail>]]></CompanyName><EmailAddress>orders@adatum.example</EmailAddress><BusinessPhone>425-555-0100</BusinessPhone>" +
                         "<City>Redmond</City><StateOrProvince>WA</StateOrProvince><PostalCode>98052</PostalCode><Country>USA</Country></Detail></Details>",
                crm.GetAccountDetails("{ac000001-0000-4000-8000-000000000001}"));
            Assert.Contains("<ContactName>Nancy Anderson</ContactName><CompanyName><![CDATA[A. Datum & Sons <Retail>]]></CompanyName><JobTitle>Buyer</JobTitle>",
                crm.GetContactDetails("c0000001-0000-4000-8000-000000000001"));
            // A description containing & is wrapped in CDATA like the names.
            Assert.Contains("<LeadSource>Web</LeadSource><StatusCode>Contacted</StatusCode><Description><![CDATA[Asked for a quote & a demo]]></Description>",
                crm.GetLeadDetails("1e000001-0000-4000-8000-000000000001"));
            Assert.Equal("<Details><Detail><SystemUserName>Gary Parker</SystemUserName><JobTitle>Controller</JobTitle><BusinessPhone>555-0150</BusinessPhone><HomePhone>555-0151</HomePhone><MobilePhone>555-0152</MobilePhone></Detail></Details>",
                crm.GetSystemUserDetails("5a1e0001-0000-4000-8000-000000000001"));
            // None of the detail lookups touched Error.
            Assert.Equal("", crm.Error);
        }

        [Fact]
        public void People_lists_filter_by_name_prefix_and_their_own_exclusions()
        {
            // GetContacts with an empty prefix returns two contacts. GetEntityInstances("contact",
            // "Na") below also returns a third contact, so GetContacts applies exclusions of its
            // own on top of the prefix.
            Assert.Equal(new[] { "Nancy Anderson" }, Displays(crm.GetContacts("N")));
            Assert.Equal(new[] { "Nancy Anderson", "Paul West" }, Displays(crm.GetContacts("")));
            Assert.Equal(new[] { "Lisa Gill", "Mark Lee" }, Displays(crm.GetLeads("")));
            // The lower-case "m" matches a lead whose name starts with "M", so lead filtering also
            // ignores case.
            Assert.Equal(new[] { "Mark Lee" }, Displays(crm.GetLeads("m")));
            Assert.Equal(new[] { "Sales Inbox", "Support Inbox" }, Displays(crm.GetQueues("")));
            Assert.Equal(new[] { "Support Inbox" }, Displays(crm.GetQueues("Sup")));
            Assert.Equal(new[] { "Gary Parker", "Greta Kline" }, Displays(crm.GetSystemUsers("G")));
        }

        [Fact]
        public void GetEntityInstances_queries_the_primary_field_of_any_entity()
        {
            // The generic query returns only Display and Value, with no Email element, for
            // whatever entity name is passed.
            Assert.Equal("<Entities><Entity><Display>Q1 Renewal</Display><Value>0b000001-0000-4000-8000-000000000001</Value></Entity></Entities>", crm.GetEntityInstances("opportunity", "Q"));
            // Both sides are sorted by name, so this compares the set of contacts found regardless
            // of the server's order.
            Assert.Equal(new[] { "Nate Sun", "Nancy Anderson" }.OrderBy(n => n), Displays(crm.GetEntityInstances("contact", "Na")));
        }

        [Fact]
        public void Email_templates_by_type()
        {
            // Template types come back with numeric values, and those values are what
            // GetEmailTemplates filters on. An empty type returns all three templates.
            Assert.Equal("<Entities><Entity><Display>Account</Display><Value>1</Value></Entity><Entity><Display>Contact</Display><Value>2</Value></Entity></Entities>", crm.GetEmailTemplateTypes());
            Assert.Equal(new[] { "Account Reminder", "Account Statement" }, Displays(crm.GetEmailTemplates("1")));
            Assert.Equal(3, Displays(crm.GetEmailTemplates("")).Length);
        }

        [Fact]
        public void Organizations_and_regarding_entities_come_from_discovery_and_metadata()
        {
            // Organizations are listed with their names and ids as the discovery service reports
            // them.
            Assert.Equal("<Entities><Entity><Display>Fabrikam</Display><Value>3f2f8a10-6c44-4d0e-9b8a-1a2b3c4d5e60</Value></Entity>" +
                         "<Entity><Display>Contoso</Display><Value>3f2f8a10-6c44-4d0e-9b8a-1a2b3c4d5e61</Value></Entity></Entities>", crm.GetOrganizations());
            // Regarding entities for "email" come from the metadata service, with display names
            // shown and logical names as values.
            Assert.Equal("<Entities><Entity><Display>Account</Display><Value>account</Value></Entity><Entity><Display>Contact</Display><Value>contact</Value></Entity>" +
                         "<Entity><Display>Opportunity</Display><Value>opportunity</Value></Entity></Entities>", crm.GetRegardingEntities("email"));
        }

        [Fact]
        public void Soap_faults_land_in_Error()
        {
            // An unknown entity gives an empty result, and the SOAP fault text is copied into
            // Error.
            Assert.Equal("", crm.GetEntityInstances("invoice", ""));
            Assert.Equal("The entity with a name = 'invoice' was not found in the MetadataCache.", crm.Error);

            // An organization the server does not know still connects without error. The fault
            // only appears on the first call that sends the token.
            var wrongOrganization = new CrmToolbox { WebServiceUrl = crm.WebServiceUrl, OrganizationName = "Northwind" };
            wrongOrganization.ConnectToCrm();
            Assert.Equal("", wrongOrganization.GetQueues(""));
            Assert.Equal("Invalid organization name: Northwind", wrongOrganization.Error);
        }
    }

    public class CrmMessageTests : TestFolder, IClassFixture<CrmServerFixture>
    {
        /// <summary>
        /// The URL of the shared server, kept so each helper can build its own toolbox.
        /// </summary>
        private readonly string url;

        public CrmMessageTests(CrmServerFixture server) => url = server.Url;

        /// <summary>
        /// Builds an EmailOptions node with the server URL and organization name placed before the
        /// test's options. Attachments are file paths held in an ArrayList.
        /// </summary>
        private CrmMessage Message(string options, params string[] attachments)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<EmailOptions><WebServiceUrl>" + url + "</WebServiceUrl><OrganizationName>Fabrikam</OrganizationName>" + options + "</EmailOptions>");
            return new CrmMessage { EmailOptionsNode = doc.DocumentElement, Attachments = new ArrayList(attachments) };
        }

        /// <summary>
        /// Reads the record back through the service. Single fails unless exactly one record
        /// matches, which is why tests use unique categories and subjects.
        /// </summary>
        private XElement Stored(string entity, string attribute, string value)
        {
            var crm = new CrmToolbox { WebServiceUrl = url };
            crm.ConnectToCrm();
            var results = XElement.Parse(crm.CrmSvc.Fetch($"<fetch mapping='logical'><entity name='{entity}'><filter><condition attribute='{attribute}' operator='eq' value='{value}' /></filter></entity></fetch>"));
            return results.Elements("result").Single();
        }

        /// <summary>
        /// Builds one Recipient entry, giving the CRM entity type and the record id.
        /// </summary>
        private static string Recipient(string type, string id) => $"<Recipient><Type>{type}</Type><Guid>{id}</Guid></Recipient>";

        [Fact]
        public void Create_makes_the_email_from_a_template_attaches_the_files_and_sends_it()
        {
            // The server outlives each test, so a unique category keeps Stored from finding emails
            // created by other tests.
            var category = "Statements " + Guid.NewGuid().ToString("N");
            var pdf = WriteFile("Statement.pdf", "%PDF-1.4");
            var sheet = WriteFile("Aging.xlsx", "sheet");
            // With a template set, the template supplies the subject and the given Subject is
            // ignored. The missing file at the end of the attachment list is skipped without
            // setting Error.
            var message = Message(
                "<ToRecipients>" + Recipient("contact", "c0000001-0000-4000-8000-000000000001") + "</ToRecipients>" +
                "<CcRecipients>" + Recipient("systemuser", "5a1e0002-0000-4000-8000-000000000002") + "</CcRecipients>" +
                "<Regarding><Type>account</Type><Guid>ac000001-0000-4000-8000-000000000001</Guid></Regarding>" +
                "<EmailTemplate><Guid>7e000001-0000-4000-8000-000000000001</Guid></EmailTemplate>" +
                "<Subject>not used</Subject><Importance>High</Importance><SendReadNotification>True</SendReadNotification>" +
                "<Category>" + category + "</Category><SubCategory>Monthly</SubCategory>",
                pdf, sheet, Path.Combine(Dir, "missing.pdf"));

            message.Create();

            Assert.Equal("", message.Error);
            var email = Stored("email", "category", category);
            Assert.Equal("Statement for A. Datum & Sons <Retail>", (string)email.Element("subject"));
            // SendImmediately is not given here, and the email ends up sent rather than left as a
            // draft.
            Assert.Equal("Sent", (string)email.Element("statuscode").Attribute("name"));
            // No SendFrom is given, yet the sender is stored as a system user.
            Assert.Equal("systemuser:{5a1e0001-0000-4000-8000-000000000001}", (string)email.Element("from"));
            Assert.Equal("contact:{c0000001-0000-4000-8000-000000000001}", (string)email.Element("to"));
            Assert.Equal("systemuser:{5a1e0002-0000-4000-8000-000000000002}", (string)email.Element("cc"));
            Assert.Null(email.Element("bcc"));
            Assert.Equal("account:{ac000001-0000-4000-8000-000000000001}", (string)email.Element("regardingobjectid"));
            Assert.Equal("High", (string)email.Element("prioritycode").Attribute("name"));
            Assert.Equal("true", (string)email.Element("readreceiptrequested"));
            Assert.Equal("Monthly", (string)email.Element("subcategory"));

            var crm = new CrmToolbox { WebServiceUrl = url };
            crm.ConnectToCrm();
            var attachments = XElement.Parse(crm.CrmSvc.Fetch("<fetch mapping='logical'><entity name='activitymimeattachment'><filter><condition attribute='activityid' operator='eq' value='" +
                (string)email.Element("activityid") + "' /></filter></entity></fetch>")).Elements("result").ToList();
            // Only the two existing files are attached, in list order. Each MIME type matches its
            // file extension.
            Assert.Equal(new[] { "application/pdf", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }, attachments.Select(a => (string)a.Element("mimetype")));
            // The attachment body is stored as the Base64 of the file's bytes.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(pdf)), (string)attachments[0].Element("body"));
        }

        [Fact]
        public void Create_with_SendFrom_and_SendImmediately_False_keeps_a_draft()
        {
            var subject = "Draft " + Guid.NewGuid().ToString("N");
            var message = Message(
                "<SendFrom><Type>queue</Type><Guid>90000001-0000-4000-8000-000000000001</Guid></SendFrom>" +
                "<BccRecipients>" + Recipient("systemuser", "5a1e0002-0000-4000-8000-000000000002") + Recipient("contact", "c0000003-0000-4000-8000-000000000003") + "</BccRecipients>" +
                "<Subject>" + subject + "</Subject><Body>See the attached report.</Body><Importance>Low</Importance><SendImmediately>False</SendImmediately>");

            message.Create();

            Assert.Equal("", message.Error);
            var email = Stored("email", "subject", subject);
            // SendImmediately False leaves the email as a draft. SendFrom sets the sender, and
            // several Bcc recipients are stored joined by ";" in their given order.
            Assert.Equal("Draft", (string)email.Element("statuscode").Attribute("name"));
            Assert.Equal("queue:{90000001-0000-4000-8000-000000000001}", (string)email.Element("from"));
            Assert.Equal("systemuser:{5a1e0002-0000-4000-8000-000000000002};contact:{c0000003-0000-4000-8000-000000000003}", (string)email.Element("bcc"));
            // With no template, the given Body is stored as the email description.
            Assert.Equal("See the attached report.", (string)email.Element("description"));
            Assert.Equal("Low", (string)email.Element("prioritycode").Attribute("name"));
            // When read notification is not requested, no readreceiptrequested value is stored at
            // all.
            Assert.Null(email.Element("readreceiptrequested"));
        }

        [Fact]
        public void Create_reports_what_stopped_it()
        {
            // A template id the server does not know stops Create, and the server's fault text is
            // reported in Error.
            var unknownTemplate = Message("<EmailTemplate><Guid>7e000009-0000-4000-8000-000000000009</Guid></EmailTemplate>");
            unknownTemplate.Create();
            Assert.Contains("template With Id = 7e000009-0000-4000-8000-000000000009 Does Not Exist", unknownTemplate.Error);

            var noRecipients = Message("<Subject>Nobody</Subject>");
            noRecipients.Create();
            Assert.Contains("at least one recipient", noRecipients.Error);

            // The options node exists but has no WebServiceUrl, so Create stops with the same
            // message ConnectToCrm gives.
            var doc = new XmlDocument();
            doc.LoadXml("<EmailOptions />");
            var noUrl = new CrmMessage { EmailOptionsNode = doc.DocumentElement };
            noUrl.Create();
            Assert.Equal("CRM Web Service URL was not specified.", noUrl.Error);

            // With no options node at all, Create stops before any connection is attempted.
            var noOptions = new CrmMessage();
            noOptions.Create();
            Assert.Equal("Email options were not specified.", noOptions.Error);
        }
    }
}
