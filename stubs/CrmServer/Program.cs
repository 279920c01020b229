// Stand-in for a Microsoft CRM 4.0 server, a host these machines lack. On 127.0.0.1 at the port
// given on its command line it answers the SOAP calls of FenlaVio's CrmSvc, MetadataSvc and
// DiscoverySvc proxies at .../CrmService.asmx, .../MetadataService.asmx and
// .../AD/CrmDiscoveryService.asmx, from the records and metadata of crm-data.xml (or the data file
// named after the port):
//   Fetch evaluates the FetchXML (entity, attributes, order, distinct, filter conditions eq, ne and
//   like with a trailing %); Execute answers WhoAmI, InstantiateTemplate, SendEmail, RetrieveEntity,
//   RetrieveAttribute and RetrieveOrganizationExtendedDetails; Create stores email and
//   activitymimeattachment records, which later Fetches return. An unknown entity, id or
//   organization answers a SOAP fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CrmServerStub
{
    public class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly XNamespace Ws = "http://schemas.microsoft.com/crm/2007/WebServices";
        private static readonly XNamespace Core = "http://schemas.microsoft.com/crm/2007/CoreTypes";
        private static readonly XNamespace Discovery = "http://schemas.microsoft.com/crm/2007/CrmDiscoveryService";

        private readonly XElement data;
        private readonly XElement records;
        private readonly object sync = new object();

        private Program(string dataFile)
        {
            data = XElement.Load(dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crm-data.xml"));
            records = data.Element("Records");
        }

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Console.WriteLine("CRM stand-in listening on http://127.0.0.1:" + args[0] + "/MSCrmServices/2007/CrmService.asmx");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string dataFile = null)
        {
            var server = new Program(dataFile);
            return StandInListener.Start(port, server.Handle);
        }

        private sealed class Fault : Exception
        {
            public Fault(string message) : base(message) { }
        }

        private void Handle(HttpListenerContext context)
        {
            XElement answer;
            int status = 200;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var envelope = XDocument.Parse(body).Root;
                var call = envelope.Element(Soap + "Body").Elements().First();
                var path = context.Request.Url.AbsolutePath.ToLowerInvariant();
                lock (sync)
                {
                    if (path.EndsWith("/crmdiscoveryservice.asmx"))
                        answer = Answer(Discovery, "Execute", DiscoveryExecute(call.Element(Discovery + "Request")));
                    else
                    {
                        // A missing token or an empty organization name passes, and no credentials
                        // are checked anywhere, whereas a CRM server refuses a caller it cannot
                        // authenticate.
                        CheckOrganization(envelope.Element(Soap + "Header")?.Element(Ws + "CrmAuthenticationToken")?.Element(Core + "OrganizationName")?.Value);
                        if (path.EndsWith("/metadataservice.asmx"))
                            answer = Answer(Ws, "Execute", MetadataExecute(call.Element(Ws + "Request")));
                        else if (call.Name == Ws + "Fetch")
                            answer = Answer(Ws, "Fetch", new XElement(Ws + "FetchResult", Fetch(XElement.Parse(call.Element(Ws + "fetchXml").Value)).ToString(SaveOptions.DisableFormatting)));
                        else if (call.Name == Ws + "Create")
                            answer = Answer(Ws, "Create", new XElement(Ws + "CreateResult", Create(call.Element(Ws + "entity"))));
                        else if (call.Name == Ws + "Execute")
                            answer = Answer(Ws, "Execute", CrmExecute(call.Element(Ws + "Request")));
                        else
                            throw new Fault("The operation " + call.Name.LocalName + " is not supported.");
                    }
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message),
                    new XElement("detail", new XElement("error", new XElement("description", ex.Message))));
            }
            var bytes = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi), new XElement(Soap + "Body", answer))).ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static XElement Answer(XNamespace ns, string operation, XElement result) =>
            new XElement(ns + (operation + "Response"), new XAttribute("xmlns", ns.NamespaceName), result);

        private static XElement Response(XNamespace ns, string type, params object[] content) =>
            new XElement(ns + "Response", new XAttribute(Xsi + "type", type), content);

        private void CheckOrganization(string organization)
        {
            if (!string.IsNullOrEmpty(organization) && !data.Element("Organizations").Elements().Any(o => (string)o.Attribute("Name") == organization))
                throw new Fault("Invalid organization name: " + organization);
        }

        private XElement Entity(string name) =>
            data.Element("Metadata").Elements("Entity").FirstOrDefault(e => (string)e.Attribute("Name") == name)
            ?? throw new Fault("The entity with a name = '" + name + "' was not found in the MetadataCache.");

        private string IdAttribute(string entity) => (string)Entity(entity).Attribute("IdAttribute") ?? entity + "id";

        private static bool SameId(string a, string b) => a != null && b != null && a.Trim('{', '}').Equals(b.Trim('{', '}'), StringComparison.OrdinalIgnoreCase);

        private XElement Record(string entity, string id) =>
            records.Elements(entity).FirstOrDefault(r => SameId((string)r.Attribute(IdAttribute(entity)), id))
            ?? throw new Fault(entity + " With Id = " + id + " Does Not Exist");

        // ---- Fetch -------------------------------------------------------------------------

        private XElement Fetch(XElement fetch)
        {
            var query = fetch.Element("entity");
            var entity = (string)query.Attribute("name");
            var metadata = Entity(entity);
            var attributes = query.Elements("attribute").Select(a => (string)a.Attribute("name")).ToList();
            IEnumerable<XElement> rows = records.Elements(entity);
            // All conditions are ANDed, and only the direct conditions of top-level filters are
            // read. A CRM server honours filter type="or", nested filters and link-entity, which
            // are ignored here.
            foreach (var condition in query.Elements("filter").Elements("condition"))
            {
                var attribute = (string)condition.Attribute("attribute");
                var value = (string)condition.Attribute("value");
                var op = (string)condition.Attribute("operator");
                Func<string, bool> test;
                switch (op)
                {
                    case "eq": test = v => v != null && (v == value || SameId(v, value)); break;
                    case "ne": test = v => v == null || !(v == value || SameId(v, value)); break;
                    // Only a prefix match is done: trailing % signs are trimmed, and any other %
                    // is compared as a literal character. FetchXML like, in contrast, allows
                    // wildcards anywhere in the value.
                    case "like": test = v => v != null && v.StartsWith(value.TrimEnd('%'), StringComparison.OrdinalIgnoreCase); break;
                    default: throw new Fault("The condition operator " + op + " is not supported.");
                }
                rows = rows.Where(r => test((string)r.Attribute(attribute))).ToList();
            }
            foreach (var order in query.Elements("order"))
                rows = rows.OrderBy(r => (string)r.Attribute((string)order.Attribute("attribute")) ?? "", StringComparer.OrdinalIgnoreCase);
            var results = rows.Select(r => new XElement("result",
                (attributes.Count == 0 ? r.Attributes().Select(a => a.Name.LocalName) : attributes)
                    .Where(a => r.Attribute(a) != null).Select(a => Value(metadata, a, (string)r.Attribute(a))))).ToList();
            if ((string)fetch.Attribute("distinct") == "true")
                results = results.GroupBy(r => r.ToString()).Select(g => g.First()).ToList();
            // morerecords is always 0 and every matching row is returned, because count and page
            // attributes are not read, unlike a CRM server's paging.
            return new XElement("resultset", new XAttribute("morerecords", "0"), results);
        }

        /// <summary>One attribute of a result; picklists and lookups carry the readable name.</summary>
        private XElement Value(XElement metadata, string attribute, string value)
        {
            var element = new XElement(attribute, value);
            var definition = metadata.Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("Name") == attribute);
            if (definition?.Attribute("Target") != null)
            {
                var target = (string)definition.Attribute("Target");
                var referenced = records.Elements(target).FirstOrDefault(r => SameId((string)r.Attribute(IdAttribute(target)), value));
                element.Add(new XAttribute("type", target), new XAttribute("name", (string)referenced?.Attribute((string)Entity(target).Attribute("PrimaryField")) ?? ""));
            }
            else if (definition != null)
                element.Add(new XAttribute("name", (string)definition.Elements("Option").FirstOrDefault(o => (string)o.Attribute("Value") == value)?.Attribute("Label") ?? ""));
            return element;
        }

        // ---- Create and Execute --------------------------------------------------------------

        private static string Text(XElement parent, string name) => parent.Element(Ws + name)?.Value;

        private static string Party(XElement lookup) => lookup == null ? null : (string)lookup.Attribute("type") + ":{" + lookup.Value + "}";

        private static string Parties(XElement entity, string name) =>
            entity.Element(Ws + name) == null ? null : string.Join(";", entity.Element(Ws + name).Elements().Select(p => Party(p.Element(Ws + "partyid"))));

        private Guid Create(XElement entity)
        {
            var type = entity.Attribute(Xsi + "type").Value.Split(':').Last();
            var id = Guid.NewGuid();
            XElement record;
            switch (type)
            {
                case "email":
                    record = new XElement("email", new XAttribute("activityid", "{" + id + "}"), new XAttribute("statuscode", "1"));
                    foreach (var name in new[] { "subject", "description", "category", "subcategory" })
                        record.SetAttributeValue(name, Text(entity, name));
                    foreach (var name in new[] { "from", "to", "cc", "bcc" })
                        record.SetAttributeValue(name, Parties(entity, name));
                    record.SetAttributeValue("prioritycode", Text(entity, "prioritycode"));
                    record.SetAttributeValue("readreceiptrequested", Text(entity, "readreceiptrequested"));
                    record.SetAttributeValue("regardingobjectid", Party(entity.Element(Ws + "regardingobjectid")));
                    break;
                case "activitymimeattachment":
                    var activity = entity.Element(Ws + "activityid");
                    Record((string)activity.Attribute("type"), activity.Value);
                    record = new XElement("activitymimeattachment", new XAttribute("activitymimeattachmentid", "{" + id + "}"), new XAttribute("activityid", "{" + activity.Value + "}"));
                    foreach (var name in new[] { "filename", "mimetype", "body" })
                        record.SetAttributeValue(name, Text(entity, name));
                    break;
                default:
                    throw new Fault("Create is not supported for the entity " + type + ".");
            }
            // Created records live only in memory and are lost when the process ends, while a CRM
            // server keeps them.
            records.Add(record);
            return id;
        }

        private XElement CrmExecute(XElement request)
        {
            switch (request.Attribute(Xsi + "type").Value.Split(':').Last())
            {
                case "WhoAmIRequest":
                    // Only UserId is returned, whereas CRM's WhoAmI also returns the business unit
                    // and organization ids.
                    return Response(Ws, "WhoAmIResponse", new XElement(Ws + "UserId", data.Attribute("Caller").Value.Trim('{', '}')));
                case "InstantiateTemplateRequest":
                    var template = Record("template", Text(request, "TemplateId"));
                    var objectType = Text(request, "ObjectType");
                    var regarding = string.IsNullOrEmpty(objectType) ? null : Record(objectType, Text(request, "ObjectId"));
                    string fill(string text) => regarding == null ? text : regarding.Attributes().Aggregate(text, (t, a) => t.Replace("{!" + a.Name.LocalName + "}", a.Value));
                    return Response(Ws, "InstantiateTemplateResponse", new XElement(Ws + "BusinessEntityCollection", new XElement(Ws + "BusinessEntities",
                        new XElement(Ws + "BusinessEntity", new XAttribute(Xsi + "type", "email"),
                            new XElement(Ws + "subject", fill((string)template.Attribute("subject"))),
                            new XElement(Ws + "description", fill((string)template.Attribute("description")))))));
                case "SendEmailRequest":
                    var email = Record("email", Text(request, "EmailId"));
                    if (string.IsNullOrEmpty((string)email.Attribute("to")) && string.IsNullOrEmpty((string)email.Attribute("cc")) && string.IsNullOrEmpty((string)email.Attribute("bcc")))
                        throw new Fault("The e-mail must have at least one recipient before it can be sent");
                    // Nothing is sent here: the stored record only has its statuscode set to 3,
                    // while CRM's SendEmail sends the message.
                    email.SetAttributeValue("statuscode", "3");
                    return Response(Ws, "SendEmailResponse", new XElement(Ws + "Subject", (string)email.Attribute("subject")));
                default:
                    throw new Fault("The request " + request.Attribute(Xsi + "type").Value + " is not supported.");
            }
        }

        // ---- Metadata and discovery ----------------------------------------------------------

        private static XElement Label(string name, string text)
        {
            XElement locLabel(string element) => new XElement(Ws + element, new XElement(Ws + "Label", text), new XElement(Ws + "LanguageCode", 1033));
            return new XElement(Ws + name, new XElement(Ws + "LocLabels", locLabel("LocLabel")), locLabel("UserLocLabel"));
        }

        private XElement MetadataExecute(XElement request)
        {
            switch (request.Attribute(Xsi + "type").Value.Split(':').Last())
            {
                case "RetrieveEntityRequest":
                    var entity = Entity(Text(request, "LogicalName"));
                    var relationships = Text(request, "EntityItems") == "IncludeRelationships"
                        ? new XElement(Ws + "ManyToOneRelationships", entity.Elements("ManyToOne").Select(m => new XElement(Ws + "OneToManyMetadata",
                            new XElement(Ws + "ReferencedEntity", (string)m.Attribute("Entity")),
                            new XElement(Ws + "ReferencingEntity", (string)entity.Attribute("Name")),
                            new XElement(Ws + "IsValidForAdvancedFind", (string)m.Attribute("AdvancedFind")),
                            new XElement(Ws + "SecurityType", (string)m.Attribute("Security")))))
                        : null;
                    return Response(Ws, "RetrieveEntityResponse", new XElement(Ws + "EntityMetadata",
                        new XElement(Ws + "LogicalName", (string)entity.Attribute("Name")),
                        new XElement(Ws + "PrimaryField", (string)entity.Attribute("PrimaryField")),
                        Label("DisplayName", (string)entity.Attribute("DisplayName")), relationships));
                case "RetrieveAttributeRequest":
                    var name = Text(request, "LogicalName");
                    var attribute = Entity(Text(request, "EntityLogicalName")).Elements("Attribute").FirstOrDefault(a => (string)a.Attribute("Name") == name)
                        ?? throw new Fault("Could not find attribute " + name + ".");
                    // The metadata is always typed PicklistAttributeMetadata with options, even
                    // for attributes that are not picklists. A CRM server returns the attribute's
                    // own metadata type.
                    return Response(Ws, "RetrieveAttributeResponse", new XElement(Ws + "AttributeMetadata", new XAttribute(Xsi + "type", "PicklistAttributeMetadata"),
                        new XElement(Ws + "LogicalName", name),
                        new XElement(Ws + "Options", attribute.Elements("Option").Select(o => new XElement(Ws + "Option",
                            Label("Label", (string)o.Attribute("Label")), new XElement(Ws + "Value", (string)o.Attribute("Value")))))));
                default:
                    throw new Fault("The request " + request.Attribute(Xsi + "type").Value + " is not supported.");
            }
        }

        private XElement DiscoveryExecute(XElement request)
        {
            if (request.Attribute(Xsi + "type").Value.Split(':').Last() != "RetrieveOrganizationExtendedDetailsRequest")
                throw new Fault("The request " + request.Attribute(Xsi + "type").Value + " is not supported.");
            return Response(Discovery, "RetrieveOrganizationExtendedDetailsResponse", new XElement(Discovery + "OrganizationExtendedDetails",
                data.Element("Organizations").Elements().Select(o => new XElement(Discovery + "OrganizationExtendedDetail",
                    new XElement(Discovery + "OrganizationId", (string)o.Attribute("Id")),
                    new XElement(Discovery + "OrganizationName", (string)o.Attribute("Name")),
                    new XElement(Discovery + "FriendlyName", (string)o.Attribute("FriendlyName"))))));
        }
    }
}
