/*
 * Creates a mail item through the Outlook interop API from an XML options node, then sends it or
 * saves it. Create first makes sure an Outlook process exists, starting one minimized when the
 * Outlook.Application class is registered and then waiting five seconds. It builds the item from
 * To, Cc and Bcc entries, read receipt, on-behalf-of sender, subject, body format, importance and
 * attachments. Entries beginning with EX:/ are resolved to addresses through one ActiveDirectory
 * instance that is created on first need. Errors are stored in Error rather than thrown.
 */
using System;
using System.Xml;
using System.Collections;
using System.DirectoryServices;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.Diagnostics;

namespace FenlaVio.Email
{
    public class OutlookMessage
    {
        private XmlNode emailOptionsNode;
        private ArrayList attachments;
        private string error = "";

        //Properties
        public XmlNode EmailOptionsNode { get { return emailOptionsNode; } set { emailOptionsNode = value; } }
        public ArrayList Attachments { get { return attachments; } set { attachments = value; } }
        public string Error { get { return error; } set { error = value; } }


        //Constructor
        public OutlookMessage()
        {
        }

        //Methods
        public void Create()
        {
            Toolbox t = new Toolbox();

            try
            {

                //verify Outlook is running
                Process[] instances = Process.GetProcessesByName("Outlook");
                // Any running process named Outlook counts; in that case the registry is not
                // consulted and nothing is started.
                if (instances.Length == 0)
                {

                    //verify that Outlook is installed
                    RegistryKey cr = Registry.ClassesRoot;
                    // A registered Outlook.Application key under HKEY_CLASSES_ROOT is taken as
                    // evidence of installation before OUTLOOK.EXE is started.
                    RegistryKey myKey = cr.OpenSubKey("Outlook.Application");
                    if (myKey != null)
                    {

                        //start Outlook
                        ProcessStartInfo info = new ProcessStartInfo("OUTLOOK.EXE");
                        info.WindowStyle = ProcessWindowStyle.Minimized;
                        Process.Start(info);
                        // The fixed five-second sleep below gives the new process time to start
                        // before the Application object is created; nothing checks that startup
                        // actually finished.
                        myKey.Close();

                        //wait while it starts up
                        Thread.Sleep(5000);

                    }
                    else
                    {
                        error = "Outlook must be installed in order to email a report using Outlook.";
                        return;
                    }

                }

                // ad stays null until the first EX:/ entry, so plain addresses never create an
                // ActiveDirectory object; once created it is reused across all three recipient
                // lists.
                ActiveDirectory ad = null;
                string emailAddress = "";

                //validate email options
                if (emailOptionsNode == null) { error = "Email options were not specified."; return; }

                //create new Outlook object
                Microsoft.Office.Interop.Outlook.Application app = new Microsoft.Office.Interop.Outlook.Application();
                Microsoft.Office.Interop.Outlook.MailItem mail = (Microsoft.Office.Interop.Outlook.MailItem)app.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);

                //set recipients, to
                XmlNode recipientsNode = emailOptionsNode.SelectSingleNode("ToRecipients");
                if (recipientsNode != null)
                {
                    // Every child node of the recipients node is used regardless of its element
                    // name, and its InnerText is taken as the address.
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        emailAddress = recipientsNode.ChildNodes[i].InnerText;
                        // The prefix test is ordinal and case-sensitive, so an entry starting with
                        // ex:/ is passed to Outlook unchanged.
                        if (emailAddress.StartsWith("EX:/", StringComparison.Ordinal))
                        {
                            if (ad == null)
                            {
                                ad = new ActiveDirectory();
                            }
                            emailAddress = ad.GetEmailAddress(emailAddress);
                        }
                        Recipient recipient = mail.Recipients.Add(emailAddress);
                        recipient.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olTo;
                    }
                }

                //set recipients, cc
                recipientsNode = emailOptionsNode.SelectSingleNode("CcRecipients");
                if (recipientsNode != null)
                {
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        emailAddress = recipientsNode.ChildNodes[i].InnerText;
                        if (emailAddress.StartsWith("EX:/", StringComparison.Ordinal))
                        {
                            if (ad == null)
                            {
                                ad = new ActiveDirectory();
                            }
                            emailAddress = ad.GetEmailAddress(emailAddress);
                        }
                        Recipient recipient = mail.Recipients.Add(emailAddress);
                        recipient.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC;
                    }
                }

                //set recipients, bcc
                recipientsNode = emailOptionsNode.SelectSingleNode("BccRecipients");
                if (recipientsNode != null)
                {
                    for (int i = 0; i < recipientsNode.ChildNodes.Count; i++)
                    {
                        emailAddress = recipientsNode.ChildNodes[i].InnerText;
                        if (emailAddress.StartsWith("EX:/", StringComparison.Ordinal))
                        {
                            if (ad == null)
                            {
                                ad = new ActiveDirectory();
                            }
                            emailAddress = ad.GetEmailAddress(emailAddress);
                        }
                        Recipient recipient = mail.Recipients.Add(emailAddress);
                        recipient.Type = (int)Microsoft.Office.Interop.Outlook.OlMailRecipientType.olBCC;
                    }
                }

                //set send notification
                if (t.GetNodeValue(emailOptionsNode, "SendReadNotification", "") == "True")
                {
                    mail.ReadReceiptRequested = true;
                }

                //set send from
                if (t.GetNodeValue(emailOptionsNode, "SendOnBehalfOfName", "") != "")
                {
                    // The on-behalf-of name is applied only when the option is non-empty.
                    mail.SentOnBehalfOfName = t.GetNodeValue(emailOptionsNode, "SendOnBehalfOfName", "");
                }

                //set subject
                mail.Subject = t.GetNodeValue(emailOptionsNode, "Subject", "");

                //set body
                string bodyIsHtml = t.GetNodeValue(emailOptionsNode, "BodyIsHtml", "");
                string body = t.GetNodeValue(emailOptionsNode, "Body", "");
                // Only the exact text "False" gives a plain-text body; anything else, including a
                // missing BodyIsHtml, switches the item to HTML and fills HTMLBody.
                if (bodyIsHtml == "False")
                {
                    mail.Body = body;
                }
                else
                {
                    mail.BodyFormat = OlBodyFormat.olFormatHTML;
                    mail.HTMLBody = body;
                }

                //set priority
                switch (t.GetNodeValue(emailOptionsNode, "Importance", ""))
                {
                    // Only High, Low and Normal, matched exactly, change Importance; any other
                    // value leaves the item's importance as it was created.
                    case "High":
                        mail.Importance = OlImportance.olImportanceHigh;
                        break;
                    case "Low":
                        mail.Importance = OlImportance.olImportanceLow;
                        break;
                    case "Normal":
                        mail.Importance = OlImportance.olImportanceNormal;
                        break;
                }

                //add attachments
                if (attachments != null)
                {
                    // pos grows only for files that exist, so the positions passed to
                    // Attachments.Add run 1, 2, 3 with no gaps when paths are skipped.
                    int pos = 1;
                    foreach (string attachment in attachments)
                    {
                        if (System.IO.File.Exists(attachment))
                        {
                            // The display name is the text after the last backslash of the path.
                            string attachName = attachment.Substring(attachment.LastIndexOf("\\") + 1);
                            int attachType = (int)Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue;
                            mail.Attachments.Add(attachment, attachType, pos, attachName);
                            pos++;
                        }
                    }
                }

                //send or preview email
                if (t.GetNodeValue(emailOptionsNode, "SendImmediately", "") == "False")
                {
                    // Exactly "False" saves the item through Close with olSave instead of sending;
                    // any other value, including a missing SendImmediately, sends it.
                    mail.Close(Microsoft.Office.Interop.Outlook.OlInspectorClose.olSave);
                }
                else
                {
                    mail.Send();
                }


            }
            catch (System.Exception err)
            {
                error = err.ToString();
            }

        }

    }
}
