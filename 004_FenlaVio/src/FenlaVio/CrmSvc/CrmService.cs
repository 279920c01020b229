/*
 * Maps three calls of the CRM web service onto SOAP and defines the entity, request and response
 * shapes the XmlSerializer writes and reads for them. Each call goes to the Url taken from
 * application settings and sends whatever CrmAuthenticationTokenValue holds as a SOAP header.
 * Execute accepts any listed Request subtype and returns a Response base reference that the caller
 * casts.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy for the CRM 4.0 core web service (CrmService.asmx), with the members CrmToolbox and
// CrmMessage call.
namespace FenlaVio.CrmSvc
{
    [WebServiceBinding(Name = "CrmServiceSoap", Namespace = CrmService.Ns)]
    [XmlInclude(typeof(BusinessEntity))]
    public class CrmService : SoapHttpClientProtocol
    {
        public const string Ns = "http://schemas.microsoft.com/crm/2007/WebServices";

        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public CrmService()
        {
            // This is the starting address only; setting Url after construction replaces it.
            Url = Properties.Settings.Default.FenlaVio_CrmSvc_CrmService;
        }

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(Ns + "/Fetch", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string Fetch(string fetchXml)
        {
            // Invoke returns the reply's values as an array, with the method result at index 0.
            return (string)Invoke("Fetch", new object[] { fetchXml })[0];
        }

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(Ns + "/Create", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public Guid Create(BusinessEntity entity)
        {
            return (Guid)Invoke("Create", new object[] { entity })[0];
        }

        /// <summary>
        /// The return element is named Response, and the serializer matches that name when reading
        /// the reply.
        /// </summary>
        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(Ns + "/Execute", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Response")]
        public Response Execute(Request Request)
        {
            return (Response)Invoke("Execute", new object[] { Request })[0];
        }
    }

    /// <summary>
    /// The type sits in the CoreTypes namespace, while XmlRoot writes the header element itself in
    /// the web services namespace.
    /// </summary>
    [XmlType(Namespace = "http://schemas.microsoft.com/crm/2007/CoreTypes")]
    [XmlRoot(Namespace = CrmService.Ns, IsNullable = false)]
    public class CrmAuthenticationToken : SoapHeader
    {
        public int AuthenticationType;
        public string OrganizationName;
    }

    /// <summary>
    /// XmlInclude lists the subclasses the serializer may write in place of BusinessEntity, marked
    /// by xsi:type. An entity class not listed here cannot be serialized.
    /// </summary>
    [XmlType(Namespace = CrmService.Ns)]
    [XmlInclude(typeof(email))]
    [XmlInclude(typeof(activityparty))]
    [XmlInclude(typeof(activitymimeattachment))]
    public abstract class BusinessEntity
    {
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class email : BusinessEntity
    {
        public string subject;
        public string description;
        public activityparty[] from;
        public activityparty[] to;
        public activityparty[] cc;
        public activityparty[] bcc;
        public string category;
        public string subcategory;
        /// <summary>
        /// Null fields of reference type are left out of the XML rather than sent empty.
        /// </summary>
        public Picklist prioritycode;
        public CrmBoolean readreceiptrequested;
        public Lookup regardingobjectid;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class activityparty : BusinessEntity
    {
        public Lookup partyid;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class activitymimeattachment : BusinessEntity
    {
        public Lookup activityid;
        public string filename;
        public string mimetype;
        public string body;
    }

    /// <summary>
    /// Serializes as a single element with a type attribute and the Guid as its text.
    /// </summary>
    [XmlType(Namespace = CrmService.Ns)]
    public class Lookup
    {
        [XmlAttribute]
        public string type;

        [XmlText]
        public Guid Value;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class Picklist
    {
        [XmlAttribute]
        public string name;

        /// <summary>
        /// The integer is the element text, and name is written as an attribute only when it is not
        /// null.
        /// </summary>
        [XmlText]
        public int Value;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class CrmBoolean
    {
        [XmlText]
        public bool Value;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class BusinessEntityCollection
    {
        public BusinessEntity[] BusinessEntities;
    }

    /// <summary>
    /// Only these three request classes can pass through Execute; any other subclass fails to
    /// serialize.
    /// </summary>
    [XmlType(Namespace = CrmService.Ns)]
    [XmlInclude(typeof(WhoAmIRequest))]
    [XmlInclude(typeof(InstantiateTemplateRequest))]
    [XmlInclude(typeof(SendEmailRequest))]
    public abstract class Request
    {
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class WhoAmIRequest : Request
    {
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class InstantiateTemplateRequest : Request
    {
        public Guid TemplateId;
        public string ObjectType;
        public Guid ObjectId;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class SendEmailRequest : Request
    {
        public Guid EmailId;
        public string TrackingToken;
        public bool IssueSend;
    }

    /// <summary>
    /// The reply's xsi:type picks which listed subclass is created, and the caller casts to the one
    /// it expects.
    /// </summary>
    [XmlType(Namespace = CrmService.Ns)]
    [XmlInclude(typeof(WhoAmIResponse))]
    [XmlInclude(typeof(InstantiateTemplateResponse))]
    [XmlInclude(typeof(SendEmailResponse))]
    public abstract class Response
    {
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class WhoAmIResponse : Response
    {
        public Guid UserId;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class InstantiateTemplateResponse : Response
    {
        public BusinessEntityCollection BusinessEntityCollection;
    }

    [XmlType(Namespace = CrmService.Ns)]
    public class SendEmailResponse : Response
    {
    }
}
