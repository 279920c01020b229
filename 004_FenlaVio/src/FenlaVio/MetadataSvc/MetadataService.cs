/*
 * Sends metadata requests with the same kind of token header and wrapped Execute call as the core
 * service proxy, and maps entity, relationship and picklist metadata onto typed classes. Its types
 * are declared again in this namespace. A CrmAuthenticationToken or CrmBoolean from the core proxy
 * is therefore a different type and cannot be assigned to these fields.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy for the CRM 4.0 metadata web service (MetadataService.asmx), with the members
// CrmToolbox calls.
namespace FenlaVio.MetadataSvc
{
    [WebServiceBinding(Name = "MetadataServiceSoap", Namespace = MetadataService.Ns)]
    public class MetadataService : SoapHttpClientProtocol
    {
        public const string Ns = "http://schemas.microsoft.com/crm/2007/WebServices";

        /// <summary>
        /// Whatever this field holds is sent as the header on each Execute call.
        /// </summary>
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public MetadataService()
        {
            Url = Properties.Settings.Default.FenlaVio_MetadataSvc_MetadataService;
        }

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(Ns + "/Execute", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Response")]
        public MetadataServiceResponse Execute(MetadataServiceRequest Request)
        {
            // The result at index 0 is the reply, which callers cast to RetrieveEntityResponse or
            // RetrieveAttributeResponse.
            return (MetadataServiceResponse)Invoke("Execute", new object[] { Request })[0];
        }
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/crm/2007/CoreTypes")]
    [XmlRoot(Namespace = MetadataService.Ns, IsNullable = false)]
    public class CrmAuthenticationToken : SoapHeader
    {
        public int AuthenticationType;
        public string OrganizationName;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    [XmlInclude(typeof(RetrieveEntityRequest))]
    [XmlInclude(typeof(RetrieveAttributeRequest))]
    public abstract class MetadataServiceRequest
    {
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class RetrieveEntityRequest : MetadataServiceRequest
    {
        /// <summary>
        /// Written as the enum member's name, EntityOnly or IncludeRelationships.
        /// </summary>
        public EntityItems EntityItems;
        public string LogicalName;
        public bool RetrieveAsIfPublished;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class RetrieveAttributeRequest : MetadataServiceRequest
    {
        public string EntityLogicalName;
        public string LogicalName;
        public bool RetrieveAsIfPublished;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public enum EntityItems
    {
        EntityOnly,
        IncludeRelationships,
    }

    [XmlType(Namespace = MetadataService.Ns)]
    [XmlInclude(typeof(RetrieveEntityResponse))]
    [XmlInclude(typeof(RetrieveAttributeResponse))]
    public abstract class MetadataServiceResponse
    {
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class RetrieveEntityResponse : MetadataServiceResponse
    {
        public EntityMetadata EntityMetadata;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class RetrieveAttributeResponse : MetadataServiceResponse
    {
        public AttributeMetadata AttributeMetadata;
    }

    /// <summary>
    /// Elements the server sends beyond these three fields are skipped when the reply is read.
    /// </summary>
    [XmlType(Namespace = MetadataService.Ns)]
    public class EntityMetadata
    {
        public string PrimaryField;
        public CrmLabel DisplayName;
        public OneToManyMetadata[] ManyToOneRelationships;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class OneToManyMetadata
    {
        public string ReferencedEntity;
        public CrmBoolean IsValidForAdvancedFind;
        public SecurityTypes SecurityType;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public enum SecurityTypes
    {
        None,
        Append,
        ParentChild,
    }

    /// <summary>
    /// Picklist is the only subclass listed. A reply typed as a picklist yields
    /// PicklistAttributeMetadata, and a cast to it reaches Options.
    /// </summary>
    [XmlType(Namespace = MetadataService.Ns)]
    [XmlInclude(typeof(PicklistAttributeMetadata))]
    public class AttributeMetadata
    {
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class PicklistAttributeMetadata : AttributeMetadata
    {
        public Option[] Options;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class Option
    {
        public CrmLabel Label;
        /// <summary>
        /// The option's integer is read as Value.Value, from the element text.
        /// </summary>
        public CrmNumber Value;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class CrmLabel
    {
        public LocLabel[] LocLabels;
        /// <summary>
        /// LocLabels takes every label element returned, while UserLocLabel holds a single one and
        /// is null when absent.
        /// </summary>
        public LocLabel UserLocLabel;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class LocLabel
    {
        public string Label;
    }

    /// <summary>
    /// Writes the bool as element text, true or false, like the core proxy's class of the same
    /// name.
    /// </summary>
    [XmlType(Namespace = MetadataService.Ns)]
    public class CrmBoolean
    {
        [XmlText]
        public bool Value;
    }

    [XmlType(Namespace = MetadataService.Ns)]
    public class CrmNumber
    {
        [XmlText]
        public int Value;
    }
}
