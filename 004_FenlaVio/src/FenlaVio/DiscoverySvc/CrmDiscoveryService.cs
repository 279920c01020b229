/*
 * Sends discovery requests to the address from application settings and maps the replies onto
 * typed classes. Unlike the other two proxies, its call carries no authentication header.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy for the CRM 4.0 discovery web service (AD/CrmDiscoveryService.asmx), with the
// members CrmToolbox calls.
namespace FenlaVio.DiscoverySvc
{
    [WebServiceBinding(Name = "CrmDiscoveryServiceSoap", Namespace = CrmDiscoveryService.Ns)]
    public class CrmDiscoveryService : SoapHttpClientProtocol
    {
        public const string Ns = "http://schemas.microsoft.com/crm/2007/CrmDiscoveryService";

        public CrmDiscoveryService()
        {
            Url = Properties.Settings.Default.FenlaVio_DiscoverySvc_CrmDiscoveryService;
        }

        [SoapDocumentMethod(Ns + "/Execute", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Response")]
        public DiscoveryResponse Execute(DiscoveryRequest Request)
        {
            // Returns the base type; a caller casts to RetrieveOrganizationExtendedDetailsResponse
            // to reach the details array.
            return (DiscoveryResponse)Invoke("Execute", new object[] { Request })[0];
        }
    }

    [XmlType(Namespace = CrmDiscoveryService.Ns)]
    [XmlInclude(typeof(RetrieveOrganizationExtendedDetailsRequest))]
    public abstract class DiscoveryRequest
    {
    }

    /// <summary>
    /// Has no fields, so the request element carries only its xsi:type.
    /// </summary>
    [XmlType(Namespace = CrmDiscoveryService.Ns)]
    public class RetrieveOrganizationExtendedDetailsRequest : DiscoveryRequest
    {
    }

    [XmlType(Namespace = CrmDiscoveryService.Ns)]
    [XmlInclude(typeof(RetrieveOrganizationExtendedDetailsResponse))]
    public abstract class DiscoveryResponse
    {
    }

    [XmlType(Namespace = CrmDiscoveryService.Ns)]
    public class RetrieveOrganizationExtendedDetailsResponse : DiscoveryResponse
    {
        /// <summary>
        /// Stays null when the reply has no OrganizationExtendedDetails element.
        /// </summary>
        public OrganizationExtendedDetail[] OrganizationExtendedDetails;
    }

    /// <summary>
    /// Only these two fields are read; other child elements of each detail are skipped by the
    /// serializer.
    /// </summary>
    [XmlType(Namespace = CrmDiscoveryService.Ns)]
    public class OrganizationExtendedDetail
    {
        public Guid OrganizationId;
        public string OrganizationName;
    }
}
