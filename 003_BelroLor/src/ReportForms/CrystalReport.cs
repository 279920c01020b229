using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;


namespace BelroLor.ReportForms
{
	/// <summary>
	/// Form that loads one report described by an XML node and then shows it in the viewer, exports
	/// it or prints it. Failures are not thrown to the caller but left as text in Error, and an
	/// empty Error means every step succeeded.
	/// </summary>
	public class CrystalReport : System.Windows.Forms.Form
	{
		#region Class Members

		private BelroLor.ParentForm mainForm;
		private System.Xml.XmlNode reportNode=null;

		private FenlaVio.Toolbox tools;
		private CrystalDecisions.CrystalReports.Engine.ReportDocument reportDoc;
		private bool rememberParameterValues=false;

		private string error="";

    private CrystalDecisions.Windows.Forms.CrystalReportViewer reportViewer1;
		private System.ComponentModel.Container components = null;

		#endregion

		#region Class Constructor

		public CrystalReport(BelroLor.ParentForm form)
		{
			InitializeComponent();
      mainForm = form;
		}

		#endregion

		#region Public Members

    /// <summary>
    /// The XML node containing the information on the report.
    /// </summary>
		public System.Xml.XmlNode ReportNode
		{
      get{return reportNode;}
      set{reportNode=value;}
		}

    /// <summary>
    /// Error that may have occured during processing.
    /// </summary>
		public string Error
		{
			get{return error;}
			set{error=value;}
		}


    /// <summary>
    /// Prepares and loads the report.
    /// </summary>
		public void LoadReport()
		{
			// The toolbox is created here and not in the constructor, so LoadReport has to run
			// before any other member that reads XML values.
			tools = new FenlaVio.Toolbox();
			
			if(reportNode==null)
			{
				error="Report node could not be found.";
				return;
			}
			
			string fileName = tools.GetNodeValue(reportNode,"FileName","");

			if(fileName=="")
			{
				error="Report filename was not specified.";
				return;
			}

			InitalizeReportViewer(fileName);
			// Each step reports failure through error instead of throwing. The check after each
			// call is what stops later steps from running on a report that failed to load or got
			// wrong parameters.
			if(error!="")
				return;

			ProcessReportParameters(); 
			if(error!="")
				return;

			// Export and print use the document once, so it is closed and disposed afterwards,
			// even when they set an error. The viewer path keeps it open because the viewer reads
			// from it while it is shown; Dispose closes it with the form.
			bool docClosed=false;
			string destination = tools.GetNodeValue(reportNode,"Destination","");
			// Any other destination, including a missing one, shows the report in the viewer.
			switch(destination)
			{
				case "FileExport":
					ExportReport();
          docClosed=true;
          break;
				case "Printer":
					PrintReport();
          docClosed=true;
          break;
				default:
					reportViewer1.ReportSource= reportDoc;
					break;
			}
      if(docClosed)
      {
        reportDoc.Close();
        reportDoc.Dispose();
        reportDoc = null;
        // an attempt to ensure memory is freed up - instead of waiting for the garbage collector.
        GC.Collect();
      }
		}

    /// <summary>
    /// Initializes the report for viewing.
    /// The filename is loaded and the database connectivity is set.
    /// The report viewer options are also set.
    /// </summary>
    /// <param name="fileName">
    /// The location and name of the report file name (*.rpt)
    /// </param>
    private void InitalizeReportViewer(string fileName)
		{
			try
			{
				reportDoc = new CrystalDecisions.CrystalReports.Engine.ReportDocument();
				reportDoc.Load(fileName);

				// Only the exact text "True" turns this on, so "true" or "1" leave it off.
				if(tools.GetNodeValue(reportNode,"RememberParameterValues","") == "True")
					rememberParameterValues=true;

				string orientation = tools.GetNodeValue(reportNode,"Orientation","");
				// "Portrait" keeps whatever orientation is saved in the report file, while a
				// missing or unknown value forces portrait. Only "Landscape" forces landscape.
				switch(orientation)
				{
					case "Landscape":
						reportDoc.PrintOptions.PaperOrientation = CrystalDecisions.Shared.PaperOrientation.Landscape;
						break;
					case "Portrait":
						break;
					default:
						reportDoc.PrintOptions.PaperOrientation = CrystalDecisions.Shared.PaperOrientation.Portrait;
						break;
				}

        string serverName = tools.GetNodeValue(reportNode,"ServerName","");
        string databaseName = tools.GetNodeValue(reportNode,"CompanyDatabaseName","");
        string userName = tools.GetNodeValue(reportNode,"UserName","");
        string password = tools.GetNodeValue(reportNode,"Password","");
				
        if(password!="") // password will be encrypted when passed to this routine
        {
          Cryptography crypto = new Cryptography();
          password = crypto.DecryptData(password);
        }

				CrystalDecisions.Shared.DataSourceConnections dataSourceConnections;
				CrystalDecisions.Shared.IConnectionInfo connectionInfo;
				dataSourceConnections = reportDoc.DataSourceConnections;

				// Empty settings are filled from the connection being visited and then keep that
				// value. The first non-empty server, database, user and password found are reused for
				// every later connection and for all subreports. For example, with
				// CompanyDatabaseName empty and a first connection on database A, every later
				// connection is pointed at A too.
				for(int i =0; i < dataSourceConnections.Count; i++)
				{
          connectionInfo = dataSourceConnections[i];
          serverName = (serverName == "") ? connectionInfo.ServerName : serverName;
          databaseName = (databaseName == "") ? connectionInfo.DatabaseName : databaseName;
          userName = (userName == "") ? connectionInfo.UserID : userName;
          password = (password == "") ? connectionInfo.Password : password;
				
					// With neither server nor database given, only the logon changes. With no user
					// name, SetConnection is called with integrated security turned on.
					if(serverName!="" || databaseName!="")
					{
            if(userName!="")
						  connectionInfo.SetConnection(serverName,databaseName,userName,password);
            else
              connectionInfo.SetConnection(serverName,databaseName,true);
					}
					else
					{
            if(userName!="")
						  connectionInfo.SetLogon(userName,password);
					}
				}
 
        // check to see if any subreports need database connections
				foreach(Section appsection in reportDoc.ReportDefinition.Sections)
				{
					foreach(CrystalDecisions.CrystalReports.Engine.ReportObject reportObj in appsection.ReportObjects)
					{
						if(reportObj.Kind == CrystalDecisions.Shared.ReportObjectKind.SubreportObject)
						{
							CrystalDecisions.CrystalReports.Engine.SubreportObject subReport = (CrystalDecisions.CrystalReports.Engine.SubreportObject) reportObj;
							// A subreport has its own data source connections that the loop above
							// does not reach, so each one is opened and given the same values.
							CrystalDecisions.CrystalReports.Engine.ReportDocument subRepDoc = subReport.OpenSubreport(subReport.SubreportName);

							dataSourceConnections = subRepDoc.DataSourceConnections;

							for(int i =0; i < dataSourceConnections.Count; i++)
							{
								connectionInfo = dataSourceConnections[i];
                serverName = (serverName == "") ? connectionInfo.ServerName : serverName;
                databaseName = (databaseName == "") ? connectionInfo.DatabaseName : databaseName;
                userName = (userName == "") ? connectionInfo.UserID : userName;
                password = (password == "") ? connectionInfo.Password : password;
				
								if(serverName!="" || databaseName!="")
								{
                  if(userName!="")
									  connectionInfo.SetConnection(serverName,databaseName,userName,password);
                  else
                    connectionInfo.SetConnection(serverName,databaseName,true);
								}
								else
								{
									connectionInfo.SetLogon(userName,password);
								}
							}
						}
					}
				}

				// get the CrystalReportViewer options      
        System.Xml.XmlNode viewNode = reportNode.SelectSingleNode("CrystalReportViewerOptions");
        // Without this node the viewer keeps its default buttons.
        if(viewNode!=null)
        {
          // Only the exact text "False" hides a button; a missing or any other value shows it.
          string buttonState = tools.GetNodeValue(viewNode,"ShowCloseButton","");
          reportViewer1.ShowCloseButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowExportButton","");
          reportViewer1.ShowExportButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowGotoPageButton","");
          reportViewer1.ShowGotoPageButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowGroupTreeButton","");
          reportViewer1.ShowGroupTreeButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowPageNavigateButtons","");
          reportViewer1.ShowPageNavigateButtons = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowPrintButton","");
          reportViewer1.ShowPrintButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowRefreshButton","");
          reportViewer1.ShowRefreshButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowTextSearchButton","");
          reportViewer1.ShowTextSearchButton = (buttonState=="False") ? false:true;

          buttonState = tools.GetNodeValue(viewNode,"ShowZoomButton","");
          reportViewer1.ShowZoomButton = (buttonState=="False") ? false:true;
        }
			}
			catch(System.DllNotFoundException )
			{
        // A missing native library gets a plain message, while all other failures keep the full
        // exception text.
        error = "InitalizeReportViewer()" + Environment.NewLine;
				error += "Unable to initialize the report.\n\nThe Crystal Report Engine is not installed.";
			}
			catch(CrystalDecisions.Shared.CrystalReportsException e)
			{
				error = "InitalizeReportViewer()" + Environment.NewLine + e.ToString();
			}
			catch(Exception e)
			{
				error = "InitalizeReportViewer()" + Environment.NewLine + e.ToString();
			}
		}

    /// <summary>
    /// Checks all report paramters to see if the report contains the parameters.
    /// </summary>
    /// <param name="parameterNodes">List of parameters for the report.</param>
    /// <returns>Empty string or, the name of a parameter not found in the report</returns>
    private string AllParametersExist(System.Xml.XmlNodeList parameterNodes)
		{
			// Returns the name of the first XML parameter the report does not define, or an empty
			// string when all match or the list is empty. The match is exact and case-sensitive.
			string parameterNotFound = "";

			foreach(System.Xml.XmlNode node in parameterNodes)
			{
				bool found = false;
				string parameterName = tools.GetNodeValue(node,"Name","");

				foreach(CrystalDecisions.CrystalReports.Engine.ParameterFieldDefinition parameterFieldDef in reportDoc.DataDefinition.ParameterFields)
				{
					if(parameterFieldDef.Name==parameterName)
					{
						found=true;
						break;
					}
				}

				if(found==false)
				{
					parameterNotFound = parameterName;
					break;
				}
			}

			return parameterNotFound;
		}

    /// <summary>
    /// Sets the report parameter values found in the XML node.
    /// Parameters may be descrete values and/or range values.
    /// parameters are assigned to the report.
    /// </summary>
		private void ProcessReportParameters()
		{
			// clear these parameter to display later as the values used for this report
			mainForm.StoreParameters(null,null);

			System.Xml.XmlNodeList parameterNodes = reportNode.SelectNodes("Parameters/Parameter");
			if(parameterNodes==null)
			{
				mainForm.StoreParameters("Report has no parameters","");
				return;
			}

			// Every name is checked before any value is set, so a single unknown name leaves all
			// parameters of the report unchanged.
			string parameterNotFound = AllParametersExist(parameterNodes);
			if(parameterNotFound!="")
			{
				error = "Report does not contain a parameter named " + parameterNotFound + ".";
				return;
			}

			try
			{
				string nameAttribute="";

				foreach(System.Xml.XmlNode node in parameterNodes)
				{
					nameAttribute = tools.GetNodeValue(node,"Name","");

					CrystalDecisions.CrystalReports.Engine.ParameterFieldDefinition parameterFieldDef = reportDoc.DataDefinition.ParameterFields[nameAttribute];
					// Values are added to this collection and only reach the report through
					// ApplyCurrentValues after the inner loop.
					CrystalDecisions.Shared.ParameterValues paramValues = parameterFieldDef.CurrentValues;

					// A Parameter element without ParameterValues makes the loop below throw, and
					// the catch turns that into error.
					System.Xml.XmlNode valueNodes = node.SelectSingleNode("ParameterValues");
					
					for(int i =0; i < valueNodes.ChildNodes.Count; i++)
					{
						// Any child not named DiscreteValue is read as a range from its StartValue
						// and EndValue children.
						if(valueNodes.ChildNodes[i].Name=="DiscreteValue")
						{
							string value = valueNodes.ChildNodes[i].InnerText;
							// If conversion fails, error is set but a value with no Value is still
							// returned and added. LoadReport then stops because error is no longer
							// empty.
							CrystalDecisions.Shared.ParameterDiscreteValue discValue = GetDescreteValue(parameterFieldDef,value);
							paramValues.Add(discValue);
							// Stored once per value, so a parameter with three values appears
							// three times. A range is stored as text such as "1 to 10".
							mainForm.StoreParameters(nameAttribute,value);
						}
						else
						{
							string start = tools.GetNodeValue(valueNodes.ChildNodes[i],"StartValue","");
							string end = tools.GetNodeValue(valueNodes.ChildNodes[i],"EndValue","");
							CrystalDecisions.Shared.ParameterRangeValue rangeValue = GetRangeValue(parameterFieldDef,start,end);
							paramValues.Add(rangeValue);
							mainForm.StoreParameters(nameAttribute,start + " to " + end);
						}
					}

					parameterFieldDef.ApplyCurrentValues(paramValues);
				}
			}
			catch(CrystalDecisions.Shared.CrystalReportsException e)
			{
				error = "ProcessReportParameters()" + Environment.NewLine + e.ToString();
			}
			catch(Exception e)
			{
				error = "ProcessReportParameters()" + Environment.NewLine + e.ToString();
			}
		}


    /// <summary>
    /// Converts the parameter string value to the proper datatype
    /// </summary>
    /// <param name="parameterFieldDef">The definition of the report parameter.</param>
    /// <param name="value">The parameter value to convert.</param>
    /// <returns>A descrete parameter value</returns>
		private CrystalDecisions.Shared.ParameterDiscreteValue GetDescreteValue(CrystalDecisions.CrystalReports.Engine.ParameterFieldDefinition parameterFieldDef, string value)
		{
			CrystalDecisions.Shared.ParameterDiscreteValue paramDiscValue=null;

			try
			{
				paramDiscValue = new CrystalDecisions.Shared.ParameterDiscreteValue();
				// Conversions use the current culture, so decimal separators and date order in the
				// XML must match the machine's regional settings. Convert.ToBoolean accepts only
				// "True" or "False", in any case.
				switch(parameterFieldDef.ParameterValueKind)
				{
					case CrystalDecisions.Shared.ParameterValueKind.BooleanParameter:
						paramDiscValue.Value = Convert.ToBoolean(value);
						break;
					case CrystalDecisions.Shared.ParameterValueKind.CurrencyParameter:
					case CrystalDecisions.Shared.ParameterValueKind.NumberParameter:
						paramDiscValue.Value = Convert.ToDouble(value);
						break;
					case CrystalDecisions.Shared.ParameterValueKind.DateParameter:
					case CrystalDecisions.Shared.ParameterValueKind.DateTimeParameter:
					case CrystalDecisions.Shared.ParameterValueKind.TimeParameter:
						paramDiscValue.Value = Convert.ToDateTime(value);
						break;
					case CrystalDecisions.Shared.ParameterValueKind.StringParameter:
          // String parameters and any kind not listed take the XML text unchanged.
          default:
						paramDiscValue.Value = value;
						break;
				}
				return paramDiscValue;		
			}
			catch(Exception e)
			{
				error = "GetDescreteValue()" + Environment.NewLine + e.ToString();
			}
			return paramDiscValue;		
		}

    /// <summary>
    /// Converts the start and end parameter values of type string to the proper datatype
    /// </summary>
    /// <param name="parameterFieldDef">The definition of the report parameter.</param>
    /// <param name="startValue">The start parameter value to convert.</param>
    /// <param name="endValue">The last parameter value to convert.</param>
    /// <returns>A parameter range value</returns>
		private CrystalDecisions.Shared.ParameterRangeValue GetRangeValue(CrystalDecisions.CrystalReports.Engine.ParameterFieldDefinition parameterFieldDef, string startValue, string endValue)
		{
			CrystalDecisions.Shared.ParameterRangeValue paramRangeValue=null;

			try
			{
				paramRangeValue = new CrystalDecisions.Shared.ParameterRangeValue();
				
				// Same conversions and culture rules as GetDescreteValue. If only the end value
				// fails to convert, the start value is already set when the error is recorded.
				switch(parameterFieldDef.ParameterValueKind)
				{
					case CrystalDecisions.Shared.ParameterValueKind.BooleanParameter:
						paramRangeValue.StartValue = Convert.ToBoolean(startValue);
						paramRangeValue.EndValue = Convert.ToBoolean(endValue);
						break;
					case CrystalDecisions.Shared.ParameterValueKind.CurrencyParameter:
					case CrystalDecisions.Shared.ParameterValueKind.NumberParameter:
						paramRangeValue.StartValue = Convert.ToDouble(startValue);
						paramRangeValue.EndValue = Convert.ToDouble(endValue);
						break;
					case CrystalDecisions.Shared.ParameterValueKind.DateParameter:
					case CrystalDecisions.Shared.ParameterValueKind.DateTimeParameter:
					case CrystalDecisions.Shared.ParameterValueKind.TimeParameter:
						paramRangeValue.StartValue = Convert.ToDateTime(startValue);
						paramRangeValue.EndValue = Convert.ToDateTime(endValue);
						break;
					default:
						paramRangeValue.StartValue = startValue;
						paramRangeValue.EndValue = endValue;
						break;
				}
			}
			catch(Exception e)
			{
				error = "GetRangeValue()" + Environment.NewLine + e.ToString();
			}
			return paramRangeValue;		
		}

    /// <summary>
    /// Exports the report to the file named in the export options.
    /// </summary>
		private void ExportReport()
		{
			try
			{
				System.Xml.XmlNode exportOptions = reportNode.SelectSingleNode("FileExportOptions");
				if(exportOptions==null)
				{
					error = "No export options were specified.";
					return;
				}

				string fileNameToExportTo = tools.GetNodeValue(exportOptions,"FileName","");
				if(fileNameToExportTo=="")
				{
					error = "An export filename was not specified.";
					return;
				}

				string outputFolder = Path.GetDirectoryName(fileNameToExportTo);

				// Get the output folder and check to see if it exists; a bare file name goes to the current folder
				if(outputFolder!="" && Directory.Exists(outputFolder)==false)
				{
					// Only "True" asks first; otherwise a missing folder is created without
					// asking.
					string promptToCreateFolder = tools.GetNodeValue(exportOptions,"PromptToCreateFolder","");
					if(promptToCreateFolder=="True")
					{
						DialogResult result = MessageBox.Show(outputFolder + " could not be found.  Would you like to create it?",
							"Missing Folder",
							MessageBoxButtons.YesNo,
							MessageBoxIcon.Question);

						if(result==DialogResult.Yes)
						{
							Directory.CreateDirectory(outputFolder);
						}
						else if(result==DialogResult.No)
						{
							error="Export was canceled by user.";
							return;
						}
					}
					else
					{
						Directory.CreateDirectory(outputFolder);
					}
				}

				// Test to see if the file exists
				if(File.Exists(fileNameToExportTo))
				{
					// Unless this is "True", an existing file is overwritten by the export without
					// asking.
					string promptToReplaceFile = tools.GetNodeValue(exportOptions,"PromptToReplaceFile","");
					if(promptToReplaceFile=="True")
					{
						DialogResult result = MessageBox.Show(fileNameToExportTo + " already exists.  Would you like to replace it?",
							"Existing File Found",
							MessageBoxButtons.YesNo,
							MessageBoxIcon.Question);

						if(result==DialogResult.No)
						{
							error="Export was canceled by user.";
							return;
						}
					}
				}
				
				// Assign the export options
				CrystalDecisions.Shared.DiskFileDestinationOptions destOptions = new CrystalDecisions.Shared.DiskFileDestinationOptions();
				destOptions.DiskFileName=fileNameToExportTo;
				
				CrystalDecisions.Shared.ExportOptions exportOpts = new CrystalDecisions.Shared.ExportOptions();
				exportOpts.ExportDestinationOptions = destOptions;
				exportOpts.ExportDestinationType = CrystalDecisions.Shared.ExportDestinationType.DiskFile;
				
				// The extension alone decides the format, compared without the dot and in lower
				// case, so "Report.PDF" exports as pdf. A name without an extension makes
				// Substring throw, which ends up in error.
				string fileType = Path.GetExtension(fileNameToExportTo).Substring(1);
				fileType = fileType.ToLower();

				switch(fileType)
				{
          case "xls":
						exportOpts.ExportFormatType = CrystalDecisions.Shared.ExportFormatType.Excel;
            break;
					case "doc":
						exportOpts.ExportFormatType = CrystalDecisions.Shared.ExportFormatType.WordForWindows;
            break;
					case "htm":
					case "html":
						exportOpts.ExportFormatType = CrystalDecisions.Shared.ExportFormatType.HTML40;
            CrystalDecisions.Shared.HTMLFormatOptions htmlOptions = new CrystalDecisions.Shared.HTMLFormatOptions();
            htmlOptions.HTMLBaseFolderName = Path.GetDirectoryName(fileNameToExportTo);
            htmlOptions.HTMLFileName = Path.GetFileName(fileNameToExportTo);
            exportOpts.FormatOptions = htmlOptions;

            // crystal reports places html and associated file in a new folder
            // with the same name as the file being created
            // we want to change the file name in the xml node so when the folder
            // saver gets it, it will know where to look to find the files
            string reportFilename = tools.GetNodeValue(reportNode,"FileName","");
            string justFileWithNoExtension = Path.GetFileNameWithoutExtension(reportFilename);
            string justFileWithExtension = Path.GetFileName(fileNameToExportTo);
            // The folder name comes from the report's .rpt name, not the export name. For example,
            // report file C:\Rpt\Sales.rpt exported to C:\Out\s.htm gives C:\Out\Sales\s.htm.
            string newPath = fileNameToExportTo.Replace(justFileWithExtension,justFileWithNoExtension + "\\" + justFileWithExtension);
            XmlNode fileNameNode = exportOptions.SelectSingleNode("FileName");
            // This changes the caller's XML, so later readers of FileExportOptions/FileName see
            // the new path. It is changed even if Export below fails.
            fileNameNode.InnerText = newPath;
            break;
					case "pdf":
						exportOpts.ExportFormatType = CrystalDecisions.Shared.ExportFormatType.PortableDocFormat;
            break;
          default:
            // Returns without exporting, and LoadReport still closes the document.
            error = fileType + " is not a recognized filetype for exporting.";
						return;
				}
				reportDoc.Export(exportOpts);
			}
			catch(Exception e)
			{
				error = "ExportReport()" + Environment.NewLine + e.ToString();
			}
		}

    /// <summary>
    /// Sends the report to the printer.
    /// </summary>
		private void PrintReport()
		{
			try
			{
				string overridePrinter = "";
				string overridePaperSource = "";
        // Copies must be a whole number that fits a short; any other text makes the conversion
        // throw and nothing is printed.
        short copiesToPrint = 1;

				System.Xml.XmlNode printOptions = reportNode.SelectSingleNode("PrinterOptions");
				if(printOptions!=null)
				{
					overridePrinter = tools.GetNodeValue(printOptions,"PrinterName","");					
					overridePaperSource = tools.GetNodeValue(printOptions,"PaperSource","");
          if(tools.GetNodeValue(printOptions,"Copies","")!="")
						copiesToPrint = Convert.ToInt16(tools.GetNodeValue(printOptions,"Copies",""));
				}
 
				// The paper source is applied only together with a printer name. An unrecognised
				// source name leaves the report's own setting.
				if(overridePrinter!="")
				{
					reportDoc.PrintOptions.PrinterName = overridePrinter;
					if(overridePaperSource!="")
					{
						switch(overridePaperSource)
						{
							case "Auto":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Auto;
								break;
							case "Cassette":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Cassette;
								break;
							case "Envelope":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Envelope;
								break;
							case "EnvManual":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.EnvManual;
								break;
							case "FormSource":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.FormSource;
								break;
							case "LargeCapacity":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.LargeCapacity;
								break;
							case "LargeFmt":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.LargeFormat;
								break;
							case "Lower":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Lower;
								break;
							case "Manual":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Manual;
								break;
							case "Middle":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Middle;
								break;
							case "SmallFmt":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.SmallFormat;
								break;
							case "Tractor":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Tractor;
								break;
							case "Upper":
								reportDoc.PrintOptions.PaperSource = CrystalDecisions.Shared.PaperSource.Upper;
								break;
						}
					}
				}
				// Collation off; start and end page 0 print every page.
				reportDoc.PrintToPrinter(copiesToPrint,false,0,0);
			}
			catch(Exception e)
			{
				error = "PrintReport()" + Environment.NewLine + e.ToString();
			}
		}

		#endregion

		#region Events

    /// <summary>
    /// Event needed to maintain report parameter values while using viewing report
    /// on the screen.  The viewer settings toolbar was used to 
    /// refresh the screen rather that selecting parameter values a second time.
    /// </summary>
    /// <param name="source">Crystal Report object.</param>
    /// <param name="e">Event arguments.</param>
		private void reportViewer1_ReportRefresh(object source, CrystalDecisions.Windows.Forms.ViewerEventArgs e)
		{
      if(rememberParameterValues)
			{
				// Assigning the source to itself redisplays the report with the values already
				// applied. Handled stops the viewer from running its own refresh.
				this.reportViewer1.ReportSource = this.reportViewer1.ReportSource;
				e.Handled = true;
			}
		}

		#endregion

    private void CrystalReport_Load(object sender, System.EventArgs e)
    {

    }

		#region Dispose Crystal Report, Crystal Report Viewer

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components!=null)
				{
					components.Dispose();
				}
				// The document is still open when it was shown in the viewer or loading stopped at an error.
				if(reportDoc!=null)
				{
					reportDoc.Close();
					reportDoc.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.reportViewer1 = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
			this.SuspendLayout();
			// 
			// reportViewer1
			// 
			this.reportViewer1.ActiveViewIndex = -1;
			this.reportViewer1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.reportViewer1.Cursor = System.Windows.Forms.Cursors.Default;
			this.reportViewer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.reportViewer1.Location = new System.Drawing.Point(0, 0);
			this.reportViewer1.Name = "reportViewer1";
			this.reportViewer1.Size = new System.Drawing.Size(736, 608);
			this.reportViewer1.TabIndex = 0;
			this.reportViewer1.ReportRefresh += new CrystalDecisions.Windows.Forms.RefreshEventHandler(this.reportViewer1_ReportRefresh);
			// 
			// CrystalReport
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(736, 608);
			this.Controls.Add(this.reportViewer1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "CrystalReport";
			this.Load += new System.EventHandler(this.CrystalReport_Load);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
