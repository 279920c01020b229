/*
 * Sends a message through System.Net.Mail's SmtpClient using settings from an XML options node and
 * the Password property. Create requires FromAddress and ServerName and adds To, Cc and Bcc from
 * the children of their nodes. It then sets the read-notification header, subject, body format,
 * port, credentials, SSL, priority and attachments before a single Send call. The MailMessage is
 * created before the try, so the finally block disposes it and its attachments on every path,
 * including the early returns for missing settings.
 */
using System;
using System.Xml;
using System.Net.Mail;
using System.Collections;
using System.Net;

namespace FenlaVio.Email
{
    public class SmtpMessage
    {
        private string password = "";
        private string error = "";
        private XmlNode emailOptionsNode;
        private ArrayList attachments;

        //Properties
        public XmlNode EmailOptionsNode { get { return emailOptionsNode; } set { emailOptionsNode = value; } }
        public ArrayList Attachments { get { return attachments; } set { attachments = value; } }
        public string Error { get { return error; } set { error = value; } }
        public string Password { get { return password; } set { password = value; } }

        //Constructor
        public SmtpMessage()
        {
        }

        //Methods
        public void Create()
        {
            Toolbox t = new Toolbox();
            MailMessage mail = new MailMessage();

            try
            {

                //validate email options
                if (emailOptionsNode == null) { error = "Email options were not specified."; return; }

                //set from
                string fromAddress = t.GetNodeValue(emailOptionsNode, "FromAddress", "");
                // An empty FromAddress ends Create before any recipient is read; a malformed one
                // makes the MailAddress constructor throw FormatException, which the catch stores
                // in Error.
                if (fromAddress != "")
                {
                    mail.From = new MailAddress(fromAddress);
                }
                else
                {
                    error = "The FROM address was not specified.";
                    return;
                }

                //set recipients, to
                XmlNode recipientsNode = emailOptionsNode.SelectSingleNode("ToRecipients");
                if (recipientsNode != null)
                {
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        // Each child's InnerText goes to MailAddressCollection.Add, which also
                        // accepts several comma-separated addresses in one node; an invalid
                        // address throws and ends Create.
                        mail.To.Add(recipientsNode.ChildNodes[i].InnerText);
                    }
                }

                //set recipients, cc
                recipientsNode = emailOptionsNode.SelectSingleNode("CcRecipients");
                if (recipientsNode != null)
                {
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        mail.CC.Add(recipientsNode.ChildNodes[i].InnerText);
                    }
                }

                //set recipients, bcc
                recipientsNode = emailOptionsNode.SelectSingleNode("BccRecipients");
                if (recipientsNode != null)
                {
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        mail.Bcc.Add(recipientsNode.ChildNodes[i].InnerText);
                    }
                }

                //set send notification TO
                if (t.GetNodeValue(emailOptionsNode, "SendReadNotification", "") == "True")
                {
                    // The header names the From address as the target for a read notice; it is
                    // added only for the exact text "True".
                    mail.Headers.Add("Disposition-Notification-To", fromAddress);
                }

                //set subject
                if (t.GetNodeValue(emailOptionsNode, "Subject", "") != "")
                {
                    // Subject is assigned only when non-empty, so an empty value leaves the
                    // message's own initial subject.
                    mail.Subject = t.GetNodeValue(emailOptionsNode, "Subject", "");
                }

                //set body
                string bodyIsHtml = t.GetNodeValue(emailOptionsNode, "BodyIsHtml", "");
                // Any value but exactly "False", including a missing BodyIsHtml, marks the body as
                // HTML.
                if (bodyIsHtml == "False")
                {
                    mail.IsBodyHtml = false;
                }
                else
                {
                    mail.IsBodyHtml = true;
                }
                mail.Body = t.GetNodeValue(emailOptionsNode, "Body", "");

                //get server info
                string server = t.GetNodeValue(emailOptionsNode, "ServerName", "");
                if (server == "")
                {
                    error = "SMTP Server was not specified.";
                    return;
                }
                // Port stays 25 unless a Port value is given, e.g. "587" gives 587; non-numeric
                // text makes Convert.ToInt32 throw FormatException, which is stored in Error.
                int port = 25;
                if (t.GetNodeValue(emailOptionsNode, "Port", "") != "")
                {
                    port = Convert.ToInt32(t.GetNodeValue(emailOptionsNode, "Port", ""));
                }

                //set up smtp
                using SmtpClient smtp = new SmtpClient(server,port);
                string userName = t.GetNodeValue(emailOptionsNode, "UserName", "");
                // Credentials are assigned even when UserName is empty, pairing an empty user name
                // with the Password property.
                smtp.Credentials = new NetworkCredential(userName, password);

                //establish secure connection
                string useSecureConnection = t.GetNodeValue(emailOptionsNode, "UseSecureConnection", "");
                // SSL is enabled only for the exact text "True"; otherwise EnableSsl keeps
                // SmtpClient's initial setting.
                if (useSecureConnection == "True")
                {
                    smtp.EnableSsl = true;
                }

                //set priority
                switch (t.GetNodeValue(emailOptionsNode, "Importance", ""))
                {
                    // Only High, Low and Normal change Priority; any other value leaves it as the
                    // MailMessage was created.
                    case "High":
                        mail.Priority = MailPriority.High;
                        break;
                    case "Low":
                        mail.Priority = MailPriority.Low;
                        break;
                    case "Normal":
                        mail.Priority = MailPriority.Normal;
                        break;
                }

                //add attachments
                if (attachments != null)
                {
                    foreach (string attachment in attachments)
                    {
                        if (System.IO.File.Exists(attachment))
                        {
                            // Each Attachment is opened from its path here; paths that do not
                            // exist are skipped without error.
                            mail.Attachments.Add(new Attachment(attachment));
                        }
                    }
                }

                // send mail
                smtp.Send(mail);

            }
            catch (System.Exception ex)
            {
                error = ex.ToString();
            }
            finally
            {
                // Closes the attachment files; Mono's MailMessage.Dispose leaves them open.
                mail.Attachments.Dispose();
                mail.Dispose();
            }

        }

    }
}
