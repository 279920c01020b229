using System;
using System.Xml;
using System.IO;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Pdf.Security;

namespace BelroLor.Common
{
	/// <summary>
	/// Encrypts one exported PDF in place using the PdfFileProtectionOptions of its report node.
	/// A file left unprotected is told to the caller through Error.
	/// </summary>
	public class PdfFileProtector
	{

    private FenlaVio.Toolbox tools;

		public PdfFileProtector()
		{
		}

		#region Public Members

    /// <summary>
    /// The XML node containing the information on the report.
    /// </summary>
		public System.Xml.XmlNode ReportNode
		{
      get{return reportNode;}
      set{reportNode=value;}
		}

		private System.Xml.XmlNode reportNode=null;

    /// <summary>
    /// Why the file could not be protected, or empty.
    /// </summary>
		public string Error
		{
			get{return error;}
		}

		private string error="";

    /// <summary>
    /// Applies the protection options to the exported pdf file.
    /// </summary>
		public void Protect()
		{
			tools = new FenlaVio.Toolbox();

			try
			{
        // Empty unless the report is exported to an existing .pdf and has both protection and
        // export option nodes.
        string fileName = GetFileName();

        System.Diagnostics.Debug.WriteLine(fileName);

        if(fileName=="")
        {
          return;
        }

        XmlNode protectOptions = reportNode.SelectSingleNode("PdfFileProtectionOptions");

        // This overload opens the document for modification so it can be saved back with new
        // security settings.
        PdfDocument pdfDoc = PdfReader.Open(fileName,"some text");

        PdfSecuritySettings securitySettings = pdfDoc.SecuritySettings;

				string encryption = tools.GetNodeValue(protectOptions,"Encryption","");

        // Only the exact text "40 bit" selects 40-bit encryption; anything else, including a
        // missing value, gives 128-bit.
        if(encryption!="40 bit")
        {
          securitySettings.DocumentSecurityLevel=PdfDocumentSecurityLevel.Encrypted128Bit;
        }
        else
        {
          securitySettings.DocumentSecurityLevel=PdfDocumentSecurityLevel.Encrypted40Bit;
        }

        // Passwords are kept encrypted in the XML and decrypted just before use. An empty value
        // leaves that password unset.
        string userPassword = tools.GetNodeValue(protectOptions,"UserPassword","");
        if(userPassword!="")
				{
          Cryptography crypto = new Cryptography();
					userPassword = crypto.DecryptData(userPassword);
          // DecryptData answers a value it cannot decrypt with its error text, which must not become the password.
          if(userPassword.StartsWith("Error. "))
          {
            error = "The user password could not be decrypted. " + userPassword;
            return;
          }
					securitySettings.UserPassword = userPassword;
				}

        string ownerPassword = tools.GetNodeValue(protectOptions,"OwnerPassword","");
        if(ownerPassword!="")
				{
          Cryptography crypto = new Cryptography();
					ownerPassword = crypto.DecryptData(ownerPassword);
          if(ownerPassword.StartsWith("Error. "))
          {
            error = "The owner password could not be decrypted. " + ownerPassword;
            return;
          }
					securitySettings.OwnerPassword = ownerPassword;
				}

        // protection settings
        if(tools.GetNodeValue(protectOptions,"PermitAccessibilityExtractContent","")=="False")
        {
          securitySettings.PermitAccessibilityExtractContent=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitAnnotations","")=="False")
        {
          securitySettings.PermitAnnotations=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitAssembleDocument","")=="False")
        {
          securitySettings.PermitAssembleDocument=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitExtractContent","")=="False")
        {
          securitySettings.PermitExtractContent=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitFormsFill","")=="False")
        {
          securitySettings.PermitFormsFill=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitFullQualityPrint","")=="False")
        {
          securitySettings.PermitFullQualityPrint=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitModifyDocument","")=="False")
        {
          securitySettings.PermitModifyDocument=false;
        }

        if(tools.GetNodeValue(protectOptions,"PermitPrint","")=="False")
        {
          securitySettings.PermitPrint=false;
        }

        // Overwrites the file that was read.
        pdfDoc.Save(fileName);
			}
			catch(Exception e)
			{
        error = e.ToString();
			}
    }

    /// <summary>
    /// Determines if the exported pdf file of the report should be protected.
    /// </summary>
    /// <returns>The filename for this report or an empty string otherwise.</returns>
    private string GetFileName()
    {
      string fileName = "";
      try
      {
        // Test for the report's destination
        if(tools.GetNodeValue(reportNode,"Destination","")!="FileExport")
        {
          return "";
        }

        // Test for file protection options for this report
        XmlNode protectOptions = reportNode.SelectSingleNode("PdfFileProtectionOptions");
        XmlNode exportOptions = reportNode.SelectSingleNode("FileExportOptions");

        if(protectOptions==null || exportOptions==null)
        {
          return "";
        }
				
        // Test for a file name export option for this report
        fileName = tools.GetNodeValue(exportOptions,"FileName","");
        if(fileName=="")
        {
          return "";
        }

        // Test to make sure this file is a pdf file
        string extension = Path.GetExtension(fileName);
        if(extension.ToLower()!=".pdf")
        {
          return "";
        }

        // Test to see if the file exists
        if(File.Exists(fileName)==false)
        {
          return "";
        }
      }
      catch(Exception)
      {
        // any errors are eaten here.
      }
      return fileName;
    }
		#endregion
	}
}
