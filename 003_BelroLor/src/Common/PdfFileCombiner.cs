using System;
using System.Collections;
using System.Xml;
using System.IO;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using PdfSharpCore.Pdf.Security;

namespace BelroLor.Common
{
	/// <summary>
	/// Merges every existing PDF exported by a batch into the file of the first such report,
	/// numbers all pages and deletes the other files once the merged file is saved. A failed merge
	/// leaves every file in place and is told to the caller through Error.
	/// </summary>
	public class PdfFileCombiner
	{

    private FenlaVio.Toolbox tools;

		public PdfFileCombiner()
		{
		}

		#region Public Members

    /// <summary>
    /// The XML node containing the information on the report batch.
    /// </summary>
		public System.Xml.XmlNode ReportBatchNode
		{
      get{return reportBatchNode;}
      set{reportBatchNode=value;}
		}

		private System.Xml.XmlNode reportBatchNode=null;

    /// <summary>
    /// Why the files could not be combined or protected, or empty.
    /// </summary>
		public string Error
		{
			get{return error;}
		}

		private string error="";

    /// <summary>
    /// Combines the exported pdf files of the batch into the first one.
    /// </summary>
		public void Combine()
		{
			tools = new FenlaVio.Toolbox();

			try
			{
        //
        // Get the report node information to start the combining process.
        //
        // The reportNodeList will contain all the XML root nodes for all 
        // the requested reports.
        //
        System.Xml.XmlNodeList reportNodeList = reportBatchNode.SelectNodes("Reports/Report");

        if(reportNodeList==null)
        {
           return;
        }

        ArrayList pdfFiles = new ArrayList();
        string firstFile="";

        // Find the PDF file to combine with the others.  If we can't find one, then its over.
        foreach(XmlNode reportNode in reportNodeList)
        {
          firstFile = GetFileName(reportNode);
          if(firstFile!="")
          {
            pdfFiles.Add(firstFile);
          }
        }

        // With one file or none, nothing changes: no footer and no protection is added here.
        if(pdfFiles.Count>1)
        {
          firstFile="";
          // Numbering runs across files, so a 3-page first file and a 2-page second file give
          // pages 1 to 5.
          int pageNo = 1;

          // Pages are copied into a fresh document because PDFsharp only adds pages taken from
          // documents opened in Import mode.
          PdfDocument resultPdf = new PdfDocument();
          resultPdf.PageLayout = PdfPageLayout.SinglePage;

          foreach(string fileName in pdfFiles)
          {
            if(firstFile == "")
            {
              // Open the first file and get it ready to add more files to it
              firstFile = fileName;
              PdfDocument inPdf = PdfReader.Open(firstFile,PdfDocumentOpenMode.Import);

              for(int pageIndex=0;pageIndex<inPdf.PageCount;pageIndex++)
              {
                PdfPage page  = resultPdf.AddPage(inPdf.Pages[pageIndex]);
                AddFooter(page,pageNo);
                pageNo++;
              }
            }
            else
            {
              // Add on the other file to this primary file
              PdfDocument inPdf = PdfReader.Open(fileName,PdfDocumentOpenMode.Import);
              for(int pageIndex=0;pageIndex<inPdf.PageCount;pageIndex++)
              {
                PdfPage page  = resultPdf.AddPage(inPdf.Pages[pageIndex]);
                AddFooter(page,pageNo);
                pageNo++;
              }
            }
          }

          // Save the results to the original file
          resultPdf.Save(firstFile);

          // time to delete the other files now since the resulting file holds their contents
          foreach(string fileName in pdfFiles)
          {
            if(fileName != firstFile)
            {
              File.Delete(fileName);
            }
          }

          // security settings weren't carried over from last read
          // read the file settings again to add the security
          foreach(XmlNode reportNode in reportNodeList)
          {
            string tempName = GetFileName(reportNode);
            // Only the report whose file became the result is protected, so its protection options
            // apply to the whole merged file and the other reports' options are ignored.
            if(tempName == firstFile)
            {          
              PdfFileProtector protector = new PdfFileProtector();
              protector.ReportNode = reportNode;
              protector.Protect();
              error = protector.Error;
              break;
            }
          }



        }
			}
			catch(Exception e)
			{
        error = e.ToString();
			}
		}

    /// <summary>
    /// Draws "Page: N" in 10-point Verdana, centred and bottom-aligned inside the page box shrunk
    /// by 10 points at top and bottom. The text therefore ends 10 points above the lower edge,
    /// drawn over any existing content.
    /// </summary>
    private void AddFooter(PdfPage page,int pageNo)
    {
      try
      {
        XFont font = new XFont("Verdana", 10, XFontStyle.Regular);
        XStringFormat format = new XStringFormat();
        format.Alignment = XStringAlignment.Center;
        format.LineAlignment = XLineAlignment.Far;

        XGraphics gfx = XGraphics.FromPdfPage(page);
        XRect layout = page.MediaBox.ToXRect();
        layout.Inflate(0,-10);
        gfx.DrawString("Page: " + pageNo.ToString(),font,XBrushes.Black,layout,format);
      }
      catch(Exception)
      {
        // not big deal if this doesn't work
        // any errors are eaten here.
      }
    }

    /// <summary>
    /// Determines if the report should be included in the pdf file combining.
    /// </summary>
    /// <param name="reportNode">The report XML node</param>
    /// <returns>The filename for this report or an empty string otherwise.</returns>
    private string GetFileName(System.Xml.XmlNode reportNode)
    {
      // Returns a path only for a FileExport report whose export name ends in .pdf, in any case,
      // and already exists on disk; otherwise an empty string.
      string fileName = "";
      try
      {
        // Test for the report's destination
        if(tools.GetNodeValue(reportNode,"Destination","")!="FileExport")
        {
          return "";
        }

        // Test for file export options for this report
        System.Xml.XmlNode exportOptions = reportNode.SelectSingleNode("FileExportOptions");
        if(exportOptions==null)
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
