/*
 * Builds an email activity through the CRM web service from an XML options node, optionally
 * attaches files to it and then sends it. Create connects with CrmToolbox using the node's
 * WebServiceUrl, OrganizationName and UserName plus the Password property. It then reads the
 * sender, regarding record, To/Cc/Bcc parties, importance, read receipt, category, subject and
 * body from child nodes of EmailOptionsNode. The email is either instantiated from a template or
 * built directly, then saved with crmSvc.Create, and the returned id links each attachment and
 * drives the send request. Callers set EmailOptionsNode, Password and Attachments before Create
 * and read Error afterwards, because failures are stored there rather than thrown.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using FenlaVio.CrmSvc;

namespace FenlaVio.Email
{
    public class CrmMessage
    {
        /// <summary>
        /// Service proxy taken from CrmToolbox after ConnectToCrm and used for every later request
        /// in the same Create call.
        /// </summary>
        private FenlaVio.CrmSvc.CrmService crmSvc;
        /// <summary>
        /// Handed to CrmToolbox as the connection password; unlike the other connection settings it
        /// is not read from the options node.
        /// </summary>
        private string password = "";
        /// <summary>
        /// Stays empty when Create succeeds; every failure path stores a fixed message or the full
        /// exception text here instead of throwing.
        /// </summary>
        private string error = "";
        private XmlNode emailOptionsNode;
        /// <summary>
        /// Expected to hold file paths; the attachment loop casts each item to string, so any other
        /// element type raises InvalidCastException, which ends up in Error.
        /// </summary>
        private ArrayList attachments;

        //Properties
        public XmlNode EmailOptionsNode { get { return emailOptionsNode; } set { emailOptionsNode = value; } }
        public ArrayList Attachments { get { return attachments; } set { attachments = value; } }
        public string Password { get { return password; } set { password = value; } }
        public string Error { get { return error; } set { error = value; } }

        //Constructor
        public CrmMessage()
        {
        }

        //Methods
        public void Create()
        {

            Toolbox t = new Toolbox();
            CrmToolbox ct = new CrmToolbox();

            try
            {

                //validate email options
                if (emailOptionsNode == null) { error = "Email options were not specified."; return; }

                //connect to crm server
                ct.WebServiceUrl = t.GetNodeValue(emailOptionsNode, "WebServiceUrl", "");
                ct.OrganizationName = t.GetNodeValue(emailOptionsNode, "OrganizationName", "");
                ct.UserName = t.GetNodeValue(emailOptionsNode, "UserName", "");
                ct.Password = password;
                ct.ConnectToCrm();
                crmSvc = ct.CrmSvc;
                // The ct.Error check comes right after connecting, so nothing below runs against
                // the service when the connection reported a problem.
                if (ct.Error != "") { error = ct.Error; return; }

                //get "from" user
                activityparty from = new activityparty();
                // An explicit SendFrom node needs Type and Guid children; Guid text that is not a
                // valid GUID makes new Guid throw FormatException, which the catch at the end
                // stores in Error.
                XmlNode fromNode = emailOptionsNode.SelectSingleNode("SendFrom");
                if (fromNode != null)
                {
                    from.partyid = new Lookup();
                    from.partyid.type = t.GetNodeValue(fromNode, "Type", "");
                    from.partyid.Value = new System.Guid(t.GetNodeValue(fromNode, "Guid", ""));
                }
                else
                {
                    // Without SendFrom, the sender is the user the service connection runs as,
                    // found with a WhoAmI request and typed as systemuser.
                    WhoAmIRequest whoAmIRequest = new WhoAmIRequest();
                    WhoAmIResponse whoAmIResponse = (WhoAmIResponse)crmSvc.Execute(whoAmIRequest);
                    from = new activityparty();
                    from.partyid = new Lookup();
                    from.partyid.type = "systemuser";
                    from.partyid.Value = whoAmIResponse.UserId;
                }

                //get "regarding" object
                Lookup regarding = null;
                // Regarding is optional; when present it is stored on the email and also passed to
                // template instantiation as the object type and id.
                XmlNode regardingNode = emailOptionsNode.SelectSingleNode("Regarding");
                if (regardingNode != null)
                {
                    regarding = new Lookup();
                    regarding.type = t.GetNodeValue(regardingNode, "Type", "");
                    regarding.Value = new System.Guid(t.GetNodeValue(regardingNode, "Guid", ""));
                }

                //get "to" recipients
                activityparty[] recipientsTo = null;
                XmlNode recipientsNode = emailOptionsNode.SelectSingleNode("ToRecipients");
                if (recipientsNode != null)
                {
                    XmlNodeList recipients = recipientsNode.SelectNodes("Recipient");
                    // The array is sized from the Recipient count, so a ToRecipients node without
                    // Recipient children gives a zero-length array rather than null; i fills it in
                    // document order.
                    recipientsTo = new activityparty[recipients.Count];
                    int i = 0;
                    foreach (XmlNode recipientNode in recipients)
                    {
                        Lookup recipient = new Lookup();
                        recipient.type = t.GetNodeValue(recipientNode, "Type", "");
                        recipient.Value = new System.Guid(t.GetNodeValue(recipientNode, "Guid", ""));
                        recipientsTo[i] = new activityparty();
                        recipientsTo[i].partyid = recipient;
                        i++;
                    }
                }

                //get "cc" recipients
                activityparty[] recipientsCc = null;
                // Cc and Bcc use the same parsing as To; when their node is missing the array
                // stays null and the email's cc or bcc field is left unset further down.
                recipientsNode = emailOptionsNode.SelectSingleNode("CcRecipients");
                if (recipientsNode != null)
                {
                    XmlNodeList recipients = recipientsNode.SelectNodes("Recipient");
                    recipientsCc = new activityparty[recipients.Count];
                    int i = 0;
                    foreach (XmlNode recipientNode in recipients)
                    {
                        Lookup recipient = new Lookup();
                        recipient.type = t.GetNodeValue(recipientNode, "Type", "");
                        recipient.Value = new System.Guid(t.GetNodeValue(recipientNode, "Guid", ""));
                        recipientsCc[i] = new activityparty();
                        recipientsCc[i].partyid = recipient;
                        i++;
                    }
                }

                //get "bcc" recipients
                activityparty[] recipientsBcc = null;
                recipientsNode = emailOptionsNode.SelectSingleNode("BccRecipients");
                if (recipientsNode != null)
                {
                    XmlNodeList recipients = recipientsNode.SelectNodes("Recipient");
                    recipientsBcc = new activityparty[recipients.Count];
                    int i = 0;
                    foreach (XmlNode recipientNode in recipients)
                    {
                        Lookup recipient = new Lookup();
                        recipient.type = t.GetNodeValue(recipientNode, "Type", "");
                        recipient.Value = new System.Guid(t.GetNodeValue(recipientNode, "Guid", ""));
                        recipientsBcc[i] = new activityparty();
                        recipientsBcc[i].partyid = recipient;
                        i++;
                    }
                }

                //get "importance"
                Picklist importance = null;
                // Maps Importance to the prioritycode picklist: exactly "High" gives 2, "Low"
                // gives 0, and anything else, including "Normal" or an empty value, gives 1, so
                // importance is never null after the switch.
                switch (t.GetNodeValue(emailOptionsNode, "Importance", ""))
                {
                    case "High":
                        importance = new Picklist();
                        importance.name = "prioritycode";
                        importance.Value = 2;
                        break;
                    case "Low":
                        importance = new Picklist();
                        importance.name = "prioritycode";
                        importance.Value = 0;
                        break;
                    default:
                        importance = new Picklist();
                        importance.name = "prioritycode";
                        importance.Value = 1;
                        break;
                }

                //get "send read notification"
                CrmBoolean read = null;
                // Only the exact text "True" requests a read receipt; "true" or any other value
                // leaves read null and the field unset.
                if (t.GetNodeValue(emailOptionsNode, "SendReadNotification", "") == "True")
                {
                    read = new CrmBoolean();
                    read.Value = true;
                }

                //get "category"
                string category = t.GetNodeValue(emailOptionsNode, "Category", "");

                //get "subcategory"
                string subcategory = t.GetNodeValue(emailOptionsNode, "SubCategory", "");

                //get "subject"
                string subject = t.GetNodeValue(emailOptionsNode, "Subject", "");

                //get "body"
                string body = t.GetNodeValue(emailOptionsNode, "Body", "");

                //get message object based on "email template"
                email newEmail = null;
                // With an EmailTemplate node, subject and body come from the instantiated template
                // and the Subject and Body option values are not applied; only the first entity of
                // the returned collection is used.
                XmlNode templateNode = emailOptionsNode.SelectSingleNode("EmailTemplate");
                if (templateNode != null)
                {
                    InstantiateTemplateRequest templateRequest = new InstantiateTemplateRequest();
                    templateRequest.TemplateId = new System.Guid(t.GetNodeValue(templateNode, "Guid", ""));
                    if (regarding != null)
                    {
                        templateRequest.ObjectType = regarding.type;
                        templateRequest.ObjectId = regarding.Value;
                    }
                    InstantiateTemplateResponse templateResponse = (InstantiateTemplateResponse)crmSvc.Execute(templateRequest);
                    newEmail = (email)templateResponse.BusinessEntityCollection.BusinessEntities[0];
                }
                else
                {
                    // Without a template, a bare email is built from the Subject and Body option
                    // values.
                    newEmail = new email();
                    newEmail.subject = subject;
                    newEmail.description = body;
                }

                //set message props
                newEmail.from = new activityparty[1] { from };
                newEmail.to = recipientsTo;
                newEmail.category = category;
                newEmail.subcategory = subcategory;
                // Cc, bcc, priority, read receipt and regarding are assigned only when non-null,
                // so fields the options leave out keep whatever the template entity carried.
                if (recipientsCc != null)
                {
                    newEmail.cc = recipientsCc;
                }
                if (recipientsBcc != null)
                {
                    newEmail.bcc = recipientsBcc;
                }
                if (importance != null)
                {
                    newEmail.prioritycode = importance;
                }
                if (read != null)
                {
                    newEmail.readreceiptrequested = read;
                }
                if (regarding != null)
                {
                    newEmail.regardingobjectid = regarding;
                }

                //create message
                System.Guid emailId = crmSvc.Create(newEmail);

                //attach files
                if (attachments != null)
                {
                    // Runs after crmSvc.Create because every attachment is linked to emailId; if
                    // an attachment or the send throws, the email record already created stays on
                    // the server.
                    foreach (string attachment in attachments)
                    {
                        // Paths that do not exist are skipped without any error.
                        if (File.Exists(attachment))
                        {
                            Lookup attachEntity = new Lookup();
                            attachEntity.type = "email";
                            attachEntity.Value = emailId;
                            // The name is the text after the last backslash, e.g. C:\Out\Sales.pdf
                            // gives Sales.pdf; a path without a backslash is used whole because
                            // LastIndexOf returns -1 and the substring starts at 0.
                            string attachName = attachment.Substring(attachment.LastIndexOf("\\") + 1);
                            string attachFileType = GetMimeType(attachName);
                            byte[] attachByteStream = File.ReadAllBytes(attachment);
                            // The body field is a string here, so the file bytes are
                            // Base64-encoded; the whole file is held in memory both as bytes and
                            // as encoded text.
                            string attachBodyString = Convert.ToBase64String(attachByteStream);
                            activitymimeattachment attach = new activitymimeattachment();
                            attach.activityid = attachEntity;
                            attach.filename = attachName;
                            attach.mimetype = attachFileType;
                            attach.body = attachBodyString;
                            crmSvc.Create(attach);
                        }
                    }
                }

                //send email
                if (t.GetNodeValue(emailOptionsNode, "SendImmediately", "") != "False")
                {
                    // Any value other than exactly "False", including a missing SendImmediately,
                    // issues the send; "False" leaves the created email unsent.
                    SendEmailRequest sendEmail = new SendEmailRequest();
                    sendEmail.EmailId = emailId;
                    sendEmail.TrackingToken = "";
                    sendEmail.IssueSend = true;
                    crmSvc.Execute(sendEmail);
                }

            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // SoapException must be caught before System.Exception, which would also match it;
                // both handlers keep the full ToString text, stack trace included.
                error = ex.ToString();
            }
            catch (System.Exception ex)
            {
                error = ex.ToString();
            }

        }

        /// <summary>
        /// Picks a MIME type from the lower-cased extension, so Report.PDF gives application/pdf;
        /// an unknown extension, or a name without one, returns an empty string.
        /// </summary>
        private string GetMimeType(string filename)
        {
            //get mimetype using extension
            string mimetype = "";
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".doc": mimetype = "application/vnd.ms-msword"; break;
                case ".docx": mimetype = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                case ".pdf": mimetype = "application/pdf"; break;
                case ".htm": mimetype = "text/html"; break;
                case ".html": mimetype = "text/html"; break;
                case ".tif": mimetype = "image/tiff"; break;
                case ".tiff": mimetype = "image/tiff"; break;
                case ".bmp": mimetype = "image/bmp"; break;
                case ".gif": mimetype = "image/gif"; break;
                case ".jpg": mimetype = "image/jpeg"; break;
                case ".jpeg": mimetype = "image/jpeg"; break;
                case ".png": mimetype = "image/png"; break;
                case ".emf": mimetype = "image/x-emf"; break;
                case ".wmf": mimetype = "image/wmf"; break;
                case ".xml": mimetype = "text/xml"; break;
                case ".xls": mimetype = "application/vnd.ms-excel"; break;
                case ".xlsx": mimetype = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
            }
            return mimetype;
        }

    }
}
