using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Collections;
using System.Security;

using System.Xml;

using System.Net;
using System.Web.Services.Protocols;

using FenlaVio.CrmSvc;
using FenlaVio.MetadataSvc;
using FenlaVio.DiscoverySvc;

namespace FenlaVio
{

  /// <summary>
  /// COM-visible entry point. The Guid is the class identity that COM clients are registered
  /// against, so changing it breaks existing clients. No public method throws. Each one catches its
  /// failure, writes the message to Error and returns "" (or leaves the service unset). Nothing
  /// here clears Error, so a caller that needs to know whether a given call failed has to reset
  /// Error before making it.
  /// </summary>
  [
  Guid("4CC8EB27-32CD-4858-8B15-2D42FCE492DA"),
  ClassInterface(ClassInterfaceType.None),
  ComVisible(true)
  ]
  public class CrmToolbox
  {

    /// <summary>
    /// CrmService is the class responsible for all Web services
    /// calls to the Microsoft CRM Web services over HTTP.
    /// </summary>
    private FenlaVio.CrmSvc.CrmService crmSvc = null;
    /// <summary>
    /// Set by ConnectToCrm. Every Fetch-based method uses it, so it must be connected before they
    /// are called. Assigning it directly bypasses the URL and credential setup.
    /// </summary>
    public FenlaVio.CrmSvc.CrmService CrmSvc
    {
      get { return crmSvc; }
      set { crmSvc = value; }
    }

    /// <summary>
    /// MetadataSvc is the class responsible for all metadata Web service
    /// calls to the Microsoft CRM Web services over HTTP.
    /// </summary>
    private FenlaVio.MetadataSvc.MetadataService metadataSvc = null;
    /// <summary>
    /// Used for picklist, primary-attribute and display-name lookups and by GetRegardingEntities.
    /// </summary>
    public FenlaVio.MetadataSvc.MetadataService MetadataSvc
    {
      get { return metadataSvc; }
      set { metadataSvc = value; }
    }

    /// <summary>
    /// DiscoverySvc is the class responsible for all Discovery Service calls
    /// to the Microsoft CRM Web services over HTTP.
    /// </summary>
    private FenlaVio.DiscoverySvc.CrmDiscoveryService discoverySvc = null;
    /// <summary>
    /// Used only by GetOrganizations.
    /// </summary>
    public FenlaVio.DiscoverySvc.CrmDiscoveryService DiscoverySvc
    {
      get { return discoverySvc; }
      set { discoverySvc = value; }
    }

    /// <summary>
    /// Holds the URL to the CRM Web services.
    /// </summary>
    private string webServiceUrl = "";
    /// <summary>
    /// Must be the full address of the core service file. The metadata and discovery URLs are built
    /// by replacing the part after its last "/".
    /// </summary>
    public string WebServiceUrl
    {
      get { return webServiceUrl; }
      set { webServiceUrl = value; }
    }

    /// <summary>
    /// Holds the CRM organization name.
    /// </summary>
    private string organizationName = "";
    public string OrganizationName
    {
      get { return organizationName; }
      set { organizationName = value; }
    }

    /// <summary>
    /// Holds the user's CRM user name.
    /// </summary>
    private string userName = "";
    public string UserName
    {
      get { return userName; }
      set { userName = value; }
    }

    /// <summary>
    /// Holds the user's CRM password.
    /// </summary>
    private string password = "";
    public string Password
    {
      get { return password; }
      set { password = value; }
    }

    /// <summary>
    /// Holds the user's CRM authentication domain.
    /// </summary>
    private string domain = "";
    public string Domain
    {
      get { return domain; }
      set { domain = value; }
    }

    /// <summary>
    /// If the Connect method fails, this holds the error description.
    /// </summary>
    private string error = "";
    /// <summary>
    /// Holds the message of the most recent failure from any method, not only Connect.
    /// </summary>
    public string Error
    {
      get { return error; }
      set { error = value; }
    }


    #region "Constructors"

    /// <summary>
    /// Default Class constructor.
    /// </summary>
    public CrmToolbox()
    {
    }

    #endregion

    #region "Methods"

    /// <summary>
    /// Connects to the Microsoft CRM Core and Metadata Web services.
    /// </summary>
    public void ConnectToCrm()
    {
      try
      {
        // Returns before any service is created. crmSvc then stays at its earlier value, or null,
        // and a later Fetch on a null service throws into Error.
        if (webServiceUrl == "")
        {
          error = "CRM Web Service URL was not specified.";
          return;
        }

        FenlaVio.CrmSvc.CrmAuthenticationToken token = new FenlaVio.CrmSvc.CrmAuthenticationToken();
        token.AuthenticationType = 0; // Active Directory Authentication
        // An empty organization name leaves the token's OrganizationName unset.
        if (organizationName != "") 
        {
          token.OrganizationName = organizationName;
        }
        
        crmSvc = new FenlaVio.CrmSvc.CrmService();
        crmSvc.Url = webServiceUrl;
        crmSvc.CrmAuthenticationTokenValue = token;

        // An empty user name means the process's own Windows identity is used. Otherwise an
        // explicit credential is built, and password and domain are passed even when they are
        // empty.
        if (userName == "")
        {
          crmSvc.UseDefaultCredentials = true;
          crmSvc.Credentials = CredentialCache.DefaultCredentials;
        }
        else
        {
          crmSvc.UseDefaultCredentials = false;
          NetworkCredential cred = new NetworkCredential();
          cred.UserName = userName;
          cred.Password = password; 
          cred.Domain = domain;
          crmSvc.Credentials = cred;
        }

        // Both calls derive their URLs from webServiceUrl and catch their own exceptions. A
        // failure in either one shows up only through Error, and ConnectToCrm still returns
        // normally.
        ConnectMetadataService();
        ConnectCrmDiscoveryService();
      }
      catch (SoapException ex)
      {
        // The SOAP fault detail carries the server's own error text, which is more specific than
        // the exception message.
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
    }

    /// <summary>
    /// Connects to the Metadata Web service.
    /// </summary>
    public void ConnectMetadataService()
    {
      try
      {
        FenlaVio.MetadataSvc.CrmAuthenticationToken token = new FenlaVio.MetadataSvc.CrmAuthenticationToken();
        token.AuthenticationType = 0; // Active Directory Authentication
        // This method has no empty-URL guard. When called directly with an empty URL, it fails in
        // the Substring below and reports through Error.
        if (organizationName != "") 
        {
          token.OrganizationName = organizationName;
        }
        
        metadataSvc = new FenlaVio.MetadataSvc.MetadataService();
        metadataSvc.CrmAuthenticationTokenValue = token;
        
        string metadataUrl;
        metadataUrl = webServiceUrl.Substring(0, webServiceUrl.LastIndexOf("/"));
        metadataUrl += @"/MetadataService.asmx";
        metadataSvc.Url = metadataUrl;

        if (userName == "")
        {
          metadataSvc.Credentials = CredentialCache.DefaultCredentials;
        }
        else
        {
          NetworkCredential cred = new NetworkCredential();
          cred.UserName = userName;
          cred.Password = password; 
          cred.Domain = domain;
          metadataSvc.Credentials = cred;
        }

      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
    }


    /// <summary>
    /// Connect to the Discovery Service to retrieve the list of organizations.
    /// </summary>
    public void ConnectCrmDiscoveryService()
    {
      try
      {
        if (webServiceUrl == "") {
          error = "CRM Web Service URL was not specified.";
          return;
        }

        discoverySvc = new FenlaVio.DiscoverySvc.CrmDiscoveryService();

        string discoveryUrl;
        discoveryUrl = webServiceUrl.Substring(0, webServiceUrl.LastIndexOf("/"));
        discoveryUrl += @"/AD/CrmDiscoveryService.asmx";
        discoverySvc.Url = discoveryUrl;

        if (userName == "")
        {
          discoverySvc.Credentials = CredentialCache.DefaultCredentials;
        }
        else
        {
          NetworkCredential cred = new NetworkCredential();
          cred.UserName = userName;
          cred.Password = password; 
          cred.Domain = domain;
          discoverySvc.Credentials = cred;
        }
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
    }

    
    /// <summary>
    /// Retrieves the accounts used to build the list of accounts.
    /// </summary>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of accounts.</returns>
    public string GetAccounts(string filter) {

      string result = "";

      try {
        // Prepare the query for accounts
        // Get the picklist values for the customer type code picklist we want to exclude
        string dead = GetPicklistValue("account", "customertypecode", "Dead");
        // Each call is a metadata round trip. An empty return means "no such label" and leads to
        // the matching exclusion being left out, not to an error.
        string obsolete = GetPicklistValue("account", "customertypecode", "Obsolete");

        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='account'>");
        fetchXml.Append("<attribute name='accountid' />");
        fetchXml.Append("<attribute name='name' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        fetchXml.Append("<order attribute='name' />");

        // The filter element is written only when it has at least one condition. Conditions inside
        // a FetchXML filter combine with "and", so a record must match the name prefix and differ
        // from both excluded codes.
        if ((filter != "") || (dead != "") || (obsolete != ""))
        {
          fetchXml.Append("<filter>");
          if (filter != "")
          {
            // Escaping keeps a quote in the user's text from ending the single-quoted value. The
            // trailing % makes this a prefix match, so filter "Ab" becomes value 'Ab%'.
            fetchXml.Append("<condition attribute='name' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
          }
          if (dead != "")
          {
            // dead and obsolete come from the picklist metadata as numeric strings, not from the
            // caller.
            fetchXml.Append("<condition attribute='customertypecode' operator='ne' value='" + dead + "' />");
          }
          if (obsolete != "")
          {
            fetchXml.Append("<condition attribute='customertypecode' operator='ne' value='" + obsolete + "' />");
          }
          fetchXml.Append("</filter>");
        }

        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());

        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, emailAddress, id, entity;
        foreach (XmlNode node in resultNodes)
        {
          name = GetNodeValue(node, "name", "");
          emailAddress = GetNodeValue(node, "emailaddress1", "");

          id = GetNodeValue(node, "accountid", "");
          // Removes the braces so Value holds the bare GUID text, for example "{1A2B}" becomes
          // "1A2B".
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Email>" + FormatSpecialChars(emailAddress) + "</Email>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else  // Add an element indicating there are more records
          {
            // The marker is placed inside <Entities> after the last entity. Any reader of this
            // list must skip it when collecting <Entity> elements.
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex) {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex) {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the details of an account in a String output format.
    /// </summary>
    /// <param name="accountID">The ID of the account</param>
    /// <returns>string output format</returns>
    public string GetAccountDetails(string accountID) {
      string result = "";
      try {

        // Prepare the query for accounts
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='account'>");
        fetchXml.Append("<attribute name='name' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        fetchXml.Append("<attribute name='address1_city' />");
        fetchXml.Append("<attribute name='address1_country' />");
        fetchXml.Append("<attribute name='address1_stateorprovince' />");
        fetchXml.Append("<attribute name='address1_telephone1' />");
        fetchXml.Append("<attribute name='address1_postalcode' />");
        
        fetchXml.Append("<filter>");
        // The ID is matched with eq, so at most one Detail is produced, and an unknown ID yields
        // "<Details></Details>". Braces around the ID are left as given.
        fetchXml.Append("<condition attribute='accountid' operator='eq' value='" + SecurityElement.Escape(accountID) + "' />");
        fetchXml.Append("</filter>");

        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder details = new StringBuilder();
        details.Append("<Details>");

        foreach (XmlNode node in resultNodes) {
          details.Append("<Detail>");
          // Each field goes through FormatSpecialChars, so it may arrive as plain text or as a
          // CDATA section.
          details.Append("<CompanyName>" + FormatSpecialChars(GetNodeValue(node, "name", "")) + "</CompanyName>");
          details.Append("<EmailAddress>" + FormatSpecialChars(GetNodeValue(node, "emailaddress1", "")) + "</EmailAddress>");
          details.Append("<BusinessPhone>" + FormatSpecialChars(GetNodeValue(node, "address1_telephone1", "")) + "</BusinessPhone>");
          details.Append("<City>" + FormatSpecialChars(GetNodeValue(node, "address1_city", "")) + "</City>");
          details.Append("<StateOrProvince>" + FormatSpecialChars(GetNodeValue(node, "address1_stateorprovince", "")) + "</StateOrProvince>");
          details.Append("<PostalCode>" + FormatSpecialChars(GetNodeValue(node, "address1_postalcode", "")) + "</PostalCode>");
          details.Append("<Country>" + FormatSpecialChars(GetNodeValue(node, "address1_country", "")) + "</Country>");
          details.Append("</Detail>");
        }
        details.Append("</Details>");
        result = details.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Retrieves the contacts used to build the list of contacts.
    /// </summary>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of contacts.</returns>
    public string GetContacts(string filter)
    {
      string result = "";
      try
      {
        // Prepare the query for contacts
        // Get the picklist values for the customer type code picklist we want to exclude
        string dead = GetPicklistValue("contact", "customertypecode", "Dead");
        string obsolete = GetPicklistValue("contact", "customertypecode", "Obsolete");


        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='contact'>");
        fetchXml.Append("<attribute name='contactid' />");
        fetchXml.Append("<attribute name='fullname' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        fetchXml.Append("<order attribute='fullname' />");

        if ((filter != "") || (dead != "") || (obsolete != ""))
        {
          fetchXml.Append("<filter>");
          if (filter != "")
          {
            fetchXml.Append("<condition attribute='fullname' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
          }
          if (dead != "")
          {
            fetchXml.Append("<condition attribute='customertypecode' operator='ne' value='" + dead + "' />");
          }
          if (obsolete != "")
          {
            fetchXml.Append("<condition attribute='customertypecode' operator='ne' value='" + obsolete + "' />");
          }
          fetchXml.Append("</filter>");
        }

        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, emailAddress, id, entity;
        foreach (XmlNode node in resultNodes)
        {
          name = GetNodeValue(node, "fullname", "");
          emailAddress = GetNodeValue(node, "emailaddress1", "");

          id = GetNodeValue(node, "contactid", "");
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Email>" + FormatSpecialChars(emailAddress) + "</Email>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the details of a contact in a String output format.
    /// </summary>
    /// <param name="contactID">The ID of the contact</param>
    /// <returns>string output format</returns>
    public string GetContactDetails(string contactID)
    {
      string result = "";
      try
      {

        // Prepare the query for contacts
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='contact'>");
        fetchXml.Append("<attribute name='jobtitle' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        fetchXml.Append("<attribute name='parentcustomerid' />");
        fetchXml.Append("<attribute name='address1_city' />");
        fetchXml.Append("<attribute name='address1_country' />");
        fetchXml.Append("<attribute name='address1_stateorprovince' />");
        fetchXml.Append("<attribute name='address1_telephone1' />");
        fetchXml.Append("<attribute name='address1_postalcode' />");

        fetchXml.Append("<attribute name='fullname' />");

        fetchXml.Append("<filter>");
        fetchXml.Append("<condition attribute='contactid' operator='eq' value='" + SecurityElement.Escape(contactID) + "' />");
        fetchXml.Append("</filter>");

        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder details = new StringBuilder();
        details.Append("<Details>");

        foreach (XmlNode node in resultNodes)
        {
          details.Append("<Detail>");
          details.Append("<ContactName>" + FormatSpecialChars(GetNodeValue(node, "fullname", "")) + "</ContactName>");
          // parentcustomerid is a lookup. Its "name" attribute holds the parent's name, while the
          // element text would be the parent's ID.
          details.Append("<CompanyName>" + FormatSpecialChars(GetNodeValue(node, "parentcustomerid", "name")) + "</CompanyName>");
          details.Append("<JobTitle>" + FormatSpecialChars(GetNodeValue(node, "jobtitle", "")) + "</JobTitle>");
          details.Append("<EmailAddress>" + FormatSpecialChars(GetNodeValue(node, "emailaddress1", "")) + "</EmailAddress>");
          details.Append("<BusinessPhone>" + FormatSpecialChars(GetNodeValue(node, "address1_telephone1", "")) + "</BusinessPhone>");
          details.Append("<City>" + FormatSpecialChars(GetNodeValue(node, "address1_city", "")) + "</City>");
          details.Append("<StateOrProvince>" + FormatSpecialChars(GetNodeValue(node, "address1_stateorprovince", "")) + "</StateOrProvince>");
          details.Append("<PostalCode>" + FormatSpecialChars(GetNodeValue(node, "address1_postalcode", "")) + "</PostalCode>");
          details.Append("<Country>" + FormatSpecialChars(GetNodeValue(node, "address1_country", "")) + "</Country>");
          details.Append("</Detail>");
        }
        details.Append("</Details>");
        result = details.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Retrieves the leads used to build the list of leads.
    /// </summary>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of leads.</returns>
    public string GetLeads(string filter)
    {
      string result = "";
      try
      {
        // Prepare the query for leads
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='lead'>");
        fetchXml.Append("<attribute name='leadid' />");
        fetchXml.Append("<attribute name='fullname' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        // Unlike accounts and contacts, leads are not filtered by customer type, so the filter
        // appears only when a prefix is given.
        if (filter != "")
        {
          fetchXml.Append("<filter>");
          fetchXml.Append("<condition attribute='fullname' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
          fetchXml.Append("</filter>");
        }
        fetchXml.Append("<order attribute='fullname' />");
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, emailAddress, id, entity;
        foreach (XmlNode node in resultNodes)
        {
          name = GetNodeValue(node, "fullname", "");
          emailAddress = GetNodeValue(node, "emailaddress1", "");

          id = GetNodeValue(node, "leadid", "");
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Email>" + FormatSpecialChars(emailAddress) + "</Email>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the details of a lead in a String output format.
    /// </summary>
    /// <param name="leadID">The ID of the lead</param>
    /// <returns>string output format</returns>
    public string GetLeadDetails(string leadID)
    {
      string result = "";
      try
      {

        // Prepare the query for leads
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='lead'>");
        fetchXml.Append("<attribute name='fullname' />");
        fetchXml.Append("<attribute name='emailaddress1' />");
        fetchXml.Append("<attribute name='companyname' />");
        fetchXml.Append("<attribute name='address1_telephone1' />");
        fetchXml.Append("<attribute name='leadsourcecode' />");
        fetchXml.Append("<attribute name='statuscode' />");
        fetchXml.Append("<attribute name='description' />");

        fetchXml.Append("<filter>");
        fetchXml.Append("<condition attribute='leadid' operator='eq' value='" + SecurityElement.Escape(leadID) + "' />");
        fetchXml.Append("</filter>");

        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder details = new StringBuilder();
        details.Append("<Details>");

        foreach (XmlNode node in resultNodes)
        {
          details.Append("<Detail>");
          details.Append("<LeadName>" + FormatSpecialChars(GetNodeValue(node, "fullname", "")) + "</LeadName>");
          details.Append("<CompanyName>" + FormatSpecialChars(GetNodeValue(node, "companyname", "")) + "</CompanyName>");
          details.Append("<EmailAddress>" + FormatSpecialChars(GetNodeValue(node, "emailaddress1", "")) + "</EmailAddress>");
          details.Append("<BusinessPhone>" + FormatSpecialChars(GetNodeValue(node, "address1_telephone1", "")) + "</BusinessPhone>");
          // Reads the label from the "name" attribute rather than the stored numeric code, and the
          // status code on the next line is read the same way.
          details.Append("<LeadSource>" + FormatSpecialChars(GetNodeValue(node, "leadsourcecode", "name")) + "</LeadSource>");
          details.Append("<StatusCode>" + FormatSpecialChars(GetNodeValue(node, "statuscode", "name")) + "</StatusCode>");
          details.Append("<Description>" + FormatSpecialChars(GetNodeValue(node, "description", "")) + "</Description>");
          details.Append("</Detail>");
        }
        details.Append("</Details>");
        result = details.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Retrieves the queues used to build the list of queues.
    /// </summary>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of queues.</returns>
    public string GetQueues(string filter)
    {
      string result = "";
      try {
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='queue'>");
        fetchXml.Append("<attribute name='queueid' />");
        fetchXml.Append("<attribute name='name' />");
        fetchXml.Append("<filter>");
        // Only retrieve public queues - type 1
        fetchXml.Append("<condition attribute='queuetypecode' operator='eq' value='1' />");
        if (filter != "")
        {
          fetchXml.Append("<condition attribute='name' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
        }
        fetchXml.Append("</filter>");
        fetchXml.Append("<order attribute='name' />");
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());

        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, id, entity;
        foreach (XmlNode node in resultNodes)
        {
          name = GetNodeValue(node, "name", "");

          id = GetNodeValue(node, "queueid", "");
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex) {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex) {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Retrieves the users used to build the list of users.
    /// </summary>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of users.</returns>
    public string GetSystemUsers(string filter)
    {
      string result = "";
      try {
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='systemuser'>");
        fetchXml.Append("<attribute name='fullname' />");
        fetchXml.Append("<attribute name='systemuserid' />");
        fetchXml.Append("<attribute name='internalemailaddress' />");
        fetchXml.Append("<order attribute='fullname' />");
        fetchXml.Append("<filter>");
        // Only enabled users are listed. The prefix condition below is added alongside it.
        fetchXml.Append("<condition attribute='isdisabled' operator='eq' value='0' />");
        if (filter != "")
        {
          fetchXml.Append("<condition attribute='fullname' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
        }
        fetchXml.Append("</filter>");
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());

        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, emailAddress, id, entity;
        foreach (XmlNode node in resultNodes)
        {
          name = GetNodeValue(node, "fullname", "");
          // Users carry their address in internalemailaddress rather than emailaddress1.
          emailAddress = GetNodeValue(node, "internalemailaddress", "");

          id = GetNodeValue(node, "systemuserid", "");
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Email>" + FormatSpecialChars(emailAddress) + "</Email>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex) {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex) {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the details of a system user in a String output format.
    /// </summary>
    /// <param name="systemUserID">The ID of the system user</param>
    /// <returns>string output format</returns>
    public string GetSystemUserDetails(string systemUserID) {
      string result = "";
      try {

        // Prepare the query for system users
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='systemuser'>");
        fetchXml.Append("<attribute name='fullname' />");
        fetchXml.Append("<attribute name='jobtitle' />");
        fetchXml.Append("<attribute name='address1_telephone1' />");
        fetchXml.Append("<attribute name='homephone' />");
        fetchXml.Append("<attribute name='mobilephone' />");
        fetchXml.Append("<filter>");
        fetchXml.Append("<condition attribute='systemuserid' operator='eq' value='" + SecurityElement.Escape(systemUserID) + "' />");
        fetchXml.Append("</filter>");
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder details = new StringBuilder();
        details.Append("<Details>");

        foreach (XmlNode node in resultNodes) {
          details.Append("<Detail>");
          details.Append("<SystemUserName>" + FormatSpecialChars(GetNodeValue(node, "fullname", "")) + "</SystemUserName>");
          details.Append("<JobTitle>" + FormatSpecialChars(GetNodeValue(node, "jobtitle", "")) + "</JobTitle>");
          details.Append("<BusinessPhone>" + FormatSpecialChars(GetNodeValue(node, "address1_telephone1", "")) + "</BusinessPhone>");
          details.Append("<HomePhone>" + FormatSpecialChars(GetNodeValue(node, "homephone", "")) + "</HomePhone>");
          details.Append("<MobilePhone>" + FormatSpecialChars(GetNodeValue(node, "mobilephone", "")) + "</MobilePhone>");
          details.Append("</Detail>");
        }
        details.Append("</Details>");
        result = details.ToString();
      }
      catch (SoapException ex) {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex) {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Generic routine to return a list of entities of a certain entity type.
    /// </summary>
    /// <param name="entityType">The entity type to retrieve.</param>
    /// <param name="filter">contains the initial characters of a range to filter on.</param>
    /// <returns>String formatted containing the list of entities.</returns>
    /// <remarks>Due to large number of possible entity types we downselect
    /// the list to only the most high usage ones.</remarks>
    public string GetEntityInstances(string entityType, string filter) {
      string result = "";
      try
      {

        // The primary attribute name to retrieve varies per entity type
        string name = GetPrimaryAttributeName(entityType);

        // Prepare the query for the entity type
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='" + SecurityElement.Escape(entityType) + "'>");
        // The ID attribute is formed as the entity type plus "id", for example "account" gives
        // "accountid". The same name is read back when the results are parsed below.
        fetchXml.Append("<attribute name='" + SecurityElement.Escape(entityType) + "id' />");
        fetchXml.Append("<attribute name='" + SecurityElement.Escape(name) + "' />");
        fetchXml.Append("<order attribute='" + SecurityElement.Escape(name) + "' />");
        if (filter != "")
        {
          fetchXml.Append("<filter>");
          fetchXml.Append("<condition attribute='" + SecurityElement.Escape(name) + "' operator='like' value='" + SecurityElement.Escape(filter) + "%' />");
          fetchXml.Append("</filter>");
        }
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());
        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        foreach (XmlNode node in resultNodes)
        {
          string display = GetNodeValue(node, name, "");
          // Must match the attribute name requested in the query above, or every Value will be "".
          string id = GetNodeValue(node, entityType + "id", "");
          id = FormatGuidString(id);

          string entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(display) + "</Display>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the template types used to build the list of template types.
    /// </summary>
    /// <returns>String formatted containing the list of template types.</returns>
    public string GetEmailTemplateTypes()
    {
      string result = "";
      try
      {
        // Prepare the query for template types
        StringBuilder fetchXml = new StringBuilder();
        // distinct='true' returns one row per template type code that at least one template uses.
        // Types with no templates never appear.
        fetchXml.Append("<fetch mapping='logical' distinct='true'>");
        fetchXml.Append("<entity name='template'>");
        fetchXml.Append("<attribute name='templatetypecode' />");
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());

        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        ArrayList templateTypes = new ArrayList();

        EmailTemplateType ett;
        foreach (XmlNode node in resultNodes)
        {
          ett = new EmailTemplateType();
          // display is the picklist label, taken from the "name" attribute, and value is the
          // numeric code held in the element text. The code is what GetEmailTemplates expects as
          // its filter.
          ett.display = GetNodeValue(node, "templatetypecode", "name");
          ett.value = GetNodeValue(node, "templatetypecode", "");
          templateTypes.Add(ett);
        }

        // Sort the array
        templateTypes.Sort();

        string entity;
        foreach (EmailTemplateType templateType in templateTypes)
        {
          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(templateType.display) + "</Display>";
          entity += "<Value>" + templateType.value + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Get the templates used to build the list of templates.
    /// </summary>
    /// <param name="filter">contains the template type.</param>
    /// <returns>String formatted containing the list of templates.</returns>
    public string GetEmailTemplates(string filter)
    {
      string result = "";
      try
      {
        // Prepare the query for templates
        StringBuilder fetchXml = new StringBuilder();
        fetchXml.Append("<fetch mapping='logical'>");
        fetchXml.Append("<entity name='template'>");
        fetchXml.Append("<attribute name='templateid' />");
        fetchXml.Append("<attribute name='title' />");
        fetchXml.Append("<order attribute='title' />");
        if (filter != "")
        {
          fetchXml.Append("<filter>");
          // Unlike the other list methods, the filter here is an exact template type code rather
          // than a name prefix. An empty filter lists all templates.
          fetchXml.Append("<condition attribute='templatetypecode' operator='eq' value='" + SecurityElement.Escape(filter) + "' />");
          fetchXml.Append("</filter>");
        }
        fetchXml.Append("</entity>");
        fetchXml.Append("</fetch>");

        string fetchResult = crmSvc.Fetch(fetchXml.ToString());

        XmlDocument resultXml = new XmlDocument();
        resultXml.LoadXml(fetchResult);
        XmlNodeList resultNodes = resultXml.SelectNodes("/resultset/result");

        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");

        string name, id, entity;

        foreach (XmlNode node in resultNodes)
        {
          //display name of template in dialog popup
          name = GetNodeValue(node, "title", "");
          //ID of template
          id = GetNodeValue(node, "templateid", "");
          id = FormatGuidString(id);

          entity = "<Entity>";
          entity += "<Display>" + FormatSpecialChars(name) + "</Display>";
          entity += "<Value>" + id + "</Value></Entity>";

          // Only include the element if it does not go over the size limit
          // for a managed property.
          if (results.Length + entity.Length < 31900)
          {
            results.Append(entity);
          }
          else // Add an element indicating there are more records
          {
            entity = "<MoreRecords>True</MoreRecords>";
            results.Append(entity);
            break;
          }
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Use the discovery Web service to retrieve the list of organizations in the server.
    /// </summary>
    /// <returns>String formatted containing the list of organizations.</returns>
    public string GetOrganizations()
    {
      string result = "";

      try
      {
        RetrieveOrganizationExtendedDetailsRequest request = new RetrieveOrganizationExtendedDetailsRequest();
        // discoverySvc is only set by ConnectCrmDiscoveryService. Before that, this call throws,
        // and the exception ends up in Error. Unlike the other list methods, this one applies no
        // size limit.
        RetrieveOrganizationExtendedDetailsResponse response = (RetrieveOrganizationExtendedDetailsResponse) discoverySvc.Execute(request);
        
        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");
        foreach (OrganizationExtendedDetail organizationDetail in response.OrganizationExtendedDetails)
        {
          results.Append("<Entity>");
          results.Append("<Display>" + FormatSpecialChars(organizationDetail.OrganizationName) + "</Display>");
          // OrganizationId is written as is, without FormatGuidString.
          results.Append("<Value>" + organizationDetail.OrganizationId + "</Value>");
          results.Append("</Entity>");
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// Retrieves the entities used for regarding an activity and need to be
    /// displayed in the font end Email dialog.
    /// </summary>
    /// <param name="entityType">The entity type to get the related entities for.</param>
    /// <returns>The string containing the list of entities..</returns>
    public string GetRegardingEntities(string entityType)
    {
      string result = "";
      try
      {
        RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest();
        // Includes unpublished customizations, so relationships that have not yet been published
        // also count.
        retrieveEntityRequest.RetrieveAsIfPublished = true;
        //The type of metadata to retrieve.
        retrieveEntityRequest.EntityItems = EntityItems.IncludeRelationships;
        
        retrieveEntityRequest.LogicalName = entityType;
        RetrieveEntityResponse response = (RetrieveEntityResponse)metadataSvc.Execute(retrieveEntityRequest);

        // Look through all ManyToOneRelationships to find relationships
        // with an IsValidForAdvancedFind attribute value of true and
        // a SecurityType attribute value of Append.
        ArrayList entities = new ArrayList();
        for (int i = 0; i < response.EntityMetadata.ManyToOneRelationships.Length; i++)
        {
          // ManyToOne relationships are those where this entity holds the lookup, so
          // ReferencedEntity is the entity on the "one" side that can be picked as the regarding
          // record. Only relationships that are both valid for Advanced Find and have Append
          // security are kept.
          if (response.EntityMetadata.ManyToOneRelationships[i].IsValidForAdvancedFind.Value == true)
          {
            if (response.EntityMetadata.ManyToOneRelationships[i].SecurityType == SecurityTypes.Append)
            {
              //File the ReferencedEntity value for entities that are appendable and available for Advanced Find
              if (!entities.Contains(response.EntityMetadata.ManyToOneRelationships[i].ReferencedEntity))
                entities.Add(response.EntityMetadata.ManyToOneRelationships[i].ReferencedEntity);
            }
          }
        }
        //Sort the entities alphabetically
        entities.Sort();
        
        // Prepare Web service response format
        StringBuilder results = new StringBuilder();
        results.Append("<Entities>");
        foreach (string entity in entities)
        {
          results.Append("<Entity>");
          // Makes one metadata call per entity. If one lookup fails, its Display is "" and Error
          // is set, but the remaining entities are still listed.
          results.Append("<Display>" + FormatSpecialChars(GetEntityDisplayName(entity)) + "</Display>");
          results.Append("<Value>" + entity + "</Value>");
          results.Append("</Entity>");
        }
        results.Append("</Entities>");
        result = results.ToString();
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }

    
    /// <summary>
    /// This internal function retrieves the attribute that is the primary
    /// attribute for the specified entity type.
    /// </summary>
    /// <param name="entityType">The entity type to retrieve information for.</param>
    /// <returns>filter name of the primary attribute</returns>
    private string GetPrimaryAttributeName(string entityType)
    {
      string result = "";

      try
      {
        RetrieveEntityRequest request = new RetrieveEntityRequest();
        // Reads published metadata only, whereas GetRegardingEntities and GetEntityDisplayName
        // read as if unpublished changes were published.
        request.RetrieveAsIfPublished = false;
        //Indicates that only the entity metadata and not attribute metadata is returned.
        request.EntityItems = EntityItems.EntityOnly;
        request.LogicalName = entityType;
        RetrieveEntityResponse response = (RetrieveEntityResponse) metadataSvc.Execute(request);
        EntityMetadata emd = response.EntityMetadata;
        // On failure the result is "" and Error is set. GetEntityInstances then builds its query
        // with an empty attribute name.
        result = emd.PrimaryField;
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// This internal function retrieves the entity display name that corresponds to the 
    /// specified entity type.
    /// </summary>
    /// <param name="entityName">The entity name to retrieve information for.</param>
    /// <returns>display name of the entity</returns>
    private string GetEntityDisplayName(string entityName)
    {
      string result = "";

      try
      {
        RetrieveEntityRequest request = new RetrieveEntityRequest();
        request.RetrieveAsIfPublished = true;
        //Indicates that only the entity metadata and not attribute metadata is returned.
        request.EntityItems = EntityItems.EntityOnly;
        request.LogicalName = entityName;
        RetrieveEntityResponse response = (RetrieveEntityResponse) metadataSvc.Execute(request);
        EntityMetadata emd = response.EntityMetadata;
        // Takes the first localized label, whichever language the server lists first. An empty
        // label array throws, which gives "" and sets Error.
        result = emd.DisplayName.LocLabels[0].Label;
      }
      catch (SoapException ex)
      {
        error = ex.Detail.InnerText;
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      return result;
    }


    /// <summary>
    /// This internal routine returns the value of a picklist registered with the
    /// specified label.
    /// </summary>
    /// <param name="entityName">The picklist's entity name.</param>
    /// <param name="attribName">The picklist's attribute name.</param>
    /// <param name="label">The label registered to the picklist value.</param>
    /// <returns>value of the picklist option</returns>
    private string GetPicklistValue(string entityName, string attribName, string label)
    {
      string result = "";

      try
      {
        RetrieveAttributeRequest attribReq = new RetrieveAttributeRequest();
        attribReq.EntityLogicalName = entityName;
        attribReq.LogicalName = attribName;
        attribReq.RetrieveAsIfPublished = false;

        RetrieveAttributeResponse attribResp = 
          (RetrieveAttributeResponse)metadataSvc.Execute(attribReq);

        PicklistAttributeMetadata picklistMetadata = 
          (PicklistAttributeMetadata)attribResp.AttributeMetadata;

        foreach( Option option in picklistMetadata.Options )
        {
          // Compares against the label in the calling user's language, exact and case-sensitive.
          // The first matching option wins, and if no label matches, the result stays "".
          if (option.Label.UserLocLabel.Label == label)
          {
            result = option.Value.Value.ToString();
            break;
          }
        }
      }
      catch (Exception)
      {
      }
      return result;
    }


    /// <summary>
    /// This routine returns the indicated XML attribute or empty
    /// string if the indicated node does not exist.
    /// </summary>
    /// <param name="parentNode">Parent XmlElement node</param>
    /// <param name="childNode">Child node of the indicated parent</param>
    /// <param name="attribName">Name of XML attribute of the indicated XmlElement</param>
    /// <returns>the value of the element.</returns>
    private string GetNodeValue(XmlNode parentNode, string childNode, string attribName)
    {
      string value = "";

      try
      {
        if (parentNode == null)
        {
          return "";
        }
        // childNode is treated as an XPath relative to the result row. For the field names used
        // here, it selects the direct child element.
        if (parentNode.SelectSingleNode(childNode) == null)
        {
          return "";
        }
        if (attribName == "")
        {
          value = parentNode.SelectSingleNode(childNode).InnerText;
        }
        else
        {
          // With an attribute name, this reads an XML attribute of the result element rather than
          // its text. For lookups and picklists, "name" holds the readable label instead of the ID
          // or number. If the attribute is absent, the indexer yields null, and the resulting
          // exception is swallowed, so "" comes back.
          value = parentNode.SelectSingleNode(childNode).Attributes[attribName].InnerText;
        }

      }
      catch (Exception)
      {
      }
      return value;
    }

    /// <summary>
    /// This routine removes the brackets from a GUID
    /// represented in a string.
    /// </summary>
    /// <param name="stringGuid">The string format of a GUID</param>
    /// <returns>The GUID without brackets</returns>
    private string FormatGuidString(string stringGuid)
    {
      string formattedGuid = stringGuid;
      formattedGuid = formattedGuid.Replace("{", "");
      formattedGuid = formattedGuid.Replace("}", "");
      return formattedGuid;
    }

    /// <summary>
    /// This routine formats the xml text if
    /// the string contains special characters.
    /// </summary>
    /// <param name="xml">The text to format</param>
    /// <returns>properly formatted xml string</returns>
    private string FormatSpecialChars(string xml) {
      // Handle special characters in the XML
      if ((xml.IndexOf("&") != -1) || (xml.IndexOf("'") != -1) || (xml.IndexOf("<") != -1) || (xml.IndexOf(">") != -1) || (xml.IndexOf("\"") != -1)) {
        xml = "<![CDATA[" + xml + "]]>";
      }
      return xml;
    }

    /// <summary>
    /// This class implements the email template type
    /// list sorting and is used by the CrmToolbox.GetEmailTemplateTypes
    /// routine.
    /// </summary>
    public class EmailTemplateType : IComparable
    {
      public string display;
      public string value;

      /// <summary>
      /// This function implements the sorting algorithm to sort the list.
      /// </summary>
      public int CompareTo(Object obj)
      {
        EmailTemplateType ett = (EmailTemplateType) obj;
        int sameValue = this.display.CompareTo(ett.display);
        if (sameValue == 0)
        {
          sameValue = string.Compare(this.value, ett.value);
        }
        return sameValue;
      }
    }

    #endregion
  }
}
