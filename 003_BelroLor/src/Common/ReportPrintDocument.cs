/*
 * Printing runs in three steps that share the pages list and currentPage: OnBeginPrint resets both
 * and renders pages 1, 2, ... until the server returns an empty array, OnPrintPage draws the next
 * image and says whether more follow, and OnEndPrint disposes the images.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using Microsoft.Reporting.WinForms;

namespace BelroLor.Common
{
	/// <summary>
	/// Prints a server report: renders it page by page as PNG images and prints one image a page,
	/// landscape when the orientation is "Landscape".
	/// </summary>
	public class ReportPrintDocument : PrintDocument
	{
		private readonly ServerReport serverReport;
		private readonly bool landscape;
		private readonly List<Image> pages = new List<Image>();
		private int currentPage;

		public ReportPrintDocument(ServerReport serverReport, string orientation)
		{
			this.serverReport = serverReport;
			landscape = orientation == "Landscape";
			DefaultPageSettings.Landscape = landscape;
		}

		protected override void OnBeginPrint(PrintEventArgs e)
		{
			base.OnBeginPrint(e);
			pages.Clear();
			currentPage = 0;
			for (int page = 1; ; page++)
			{
				string deviceInfo = "<DeviceInfo><OutputFormat>PNG</OutputFormat><StartPage>" + page + "</StartPage></DeviceInfo>";
				byte[] image = serverReport.Render("IMAGE", deviceInfo, out _, out _, out _, out _, out _);
				// Past the last page the server renders nothing.
				if (image.Length == 0)
				{
					break;
				}
				pages.Add(Image.FromStream(new MemoryStream(image)));
			}
		}

		protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
		{
			base.OnQueryPageSettings(e);
			// Set on each page as well as in the defaults, so every page keeps the orientation.
			e.PageSettings.Landscape = landscape;
		}

		protected override void OnPrintPage(PrintPageEventArgs e)
		{
			base.OnPrintPage(e);
			// DrawImage stretches the image to the margins; with no rendered page one blank page
			// still prints, and with three, calls draw images 0, 1 and 2, the third setting
			// HasMorePages false as currentPage reaches 3.
			if (pages.Count > 0)
			{
				e.Graphics.DrawImage(pages[currentPage], e.MarginBounds);
			}
			currentPage++;
			e.HasMorePages = currentPage < pages.Count;
		}

		protected override void OnEndPrint(PrintEventArgs e)
		{
			base.OnEndPrint(e);
			foreach (Image page in pages)
			{
				page.Dispose();
			}
			pages.Clear();
		}
	}
}
