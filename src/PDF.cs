/*
 * Builds a paged PDF report of the DTC entries held in one slot of the shared AppClass instance,
 * using PdfSharp drawing calls, then asks the user where to save it. The constructor resolves a
 * culture from the registry and a resource manager for the localized labels. CreateDTCPDF lays out
 * text at absolute point positions through the DrawText overloads, draws table cells with
 * DrawGridLines, and splits long descriptions with WordWrap so each wrapped line gets its own
 * 15-point row. Rows advance downward in 15-point steps, and a new page starts when the next entry
 * would end below y 790.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Data;

using System.Diagnostics;
using System.Xml.Serialization;

using System.Globalization;


using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;


namespace SelteRio
{
    /// <summary>
    /// Culture and resource manager are fixed when the object is built; each CreateDTCPDF call
    /// creates its own PdfDocument, so one instance can produce several reports.
    /// </summary>
    public class PDF
    {
        protected XColor backColor;
        protected XColor backColor2;
        protected XColor shadowColor;
        protected double borderWidth;
        protected XPen borderPen;

        private System.Resources.ResourceManager res_man;    // declare Resource manager to access to specific cultureinfo
        /// <summary>
        /// Passed to every GetString call, so labels follow the registry-chosen culture rather than
        /// the thread's current UI culture.
        /// </summary>
        private System.Globalization.CultureInfo cul;      // declare culture info

        /// <summary>
        /// Shared AppClass instance, read for the isChinese font and title-case switch and for the
        /// DTC data in dtcInfo.
        /// </summary>
        private AppClass appClass = null;


        /// <summary>
        /// Picks the report language from the registry, trying the native key and then the
        /// Wow6432Node key. It falls back to en-US when neither has "cul" or the read fails.
        /// GetValue returns null when the key itself is missing, which counts as "not_found".
        /// </summary>
        public PDF()
        {
            // Only the reference is kept; isChinese and dtcInfo are read later, at drawing time,
            // so their values at that moment are the ones used.
            appClass = AppClass.Instance;

            // read computer language setting
            String langKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ValteLio Ltd\\DA App Hub\\Lang";
            String langKeyWow6432 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\ValteLio Ltd\\DA App Hub\\Lang";

            String cultureName = String.Empty;
            try
            {
                cultureName = (Microsoft.Win32.Registry.GetValue(langKey, "cul", "not_found") ?? "not_found").ToString();

                if (cultureName == "not_found")
                {
                    cultureName = (Microsoft.Win32.Registry.GetValue(langKeyWow6432, "cul", "not_found") ?? "not_found").ToString();
                }
                if (cultureName == "not_found")
                {
                    cultureName = "en-US";
                }
            }
            catch (Exception ex)
            {
                // The failure is logged to any configured trace listeners and construction carries
                // on with the default culture.
                Trace.WriteLine("PDF() exception: " + ex.ToString());
                cultureName = "en-US";
                Trace.WriteLine("PDF() can't get culture, default to " + cultureName);
            }
            // This call sits outside the try, so a registry value that GetCultureInfo does not
            // recognise makes it throw out of the constructor.
            cul = System.Globalization.CultureInfo.GetCultureInfo(cultureName);  // set current UI language as cultureName (read from registry)

            // GetString falls back through the parent cultures to the neutral resources when a
            // culture-specific entry is absent, and returns null if the name is found nowhere.
            res_man = new System.Resources.ResourceManager("SelteRio.Strings", System.Reflection.Assembly.GetExecutingAssembly());   // declare Resource manager to access to specific cultureinfo
        }

        /// <summary>
        /// Loads the image file on each call and draws it with its top-left corner at (x, y)
        /// points, at the size XImage reports for it.
        /// </summary>
        private void DrawImage(XGraphics gfx, int number, string imagePath, int x, int y)
        {
            XImage image = XImage.FromFile(imagePath);
            gfx.DrawImage(image, x, y);
        }

        /// <summary>
        /// Draws black 7-point Arial in a box offset 2 points right and down from (horizontalPos,
        /// verticalPos), as wide as the page and 10 points tall, anchored top-left; for example
        /// verticalPos 77, horizontalPos 418 puts the text's corner at (420, 79).
        /// </summary>
        private void DrawText(PdfPage page, XGraphics gfx, int verticalPos, int horizontalPos, bool isBold, string text)
        {
            XFont font = null;

            if (isBold)
            {
                font = new XFont("Arial", 7, XFontStyleEx.Bold);
            }
            else
            {
                font = new XFont("Arial", 7, XFontStyleEx.Regular);
            }
            gfx.DrawString(text, font, XBrushes.Black,
              new XRect(horizontalPos + 2, verticalPos + 2, page.Width, 10), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Same placement as the 7-point overload with a caller-chosen size. Only this overload
        /// checks appClass.isChinese, swapping to Arial Unicode MS, whose glyph set covers Chinese
        /// characters, while keeping the bold choice; text drawn through the other overloads stays
        /// in Arial.
        /// </summary>
        private void DrawText(PdfPage page, XGraphics gfx, int verticalPos, int horizontalPos, bool isBold, string text, int fontSize)
        {
            XFont font = null;

            if (isBold)
            {
                font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
            }
            else
            {
                font = new XFont("Arial", fontSize, XFontStyleEx.Regular);
            }

            // The Arial font built above is replaced outright here, so the isBold test has to be
            // repeated for the Unicode font.
            if( appClass.isChinese )
            {
                if (isBold)
                {
                    font = new XFont("Arial Unicode MS", fontSize, XFontStyleEx.Bold);
                }
                else
                {
                    font = new XFont("Arial Unicode MS", fontSize, XFontStyleEx.Regular);
                }
            }

            gfx.DrawString(text, font, XBrushes.Black,
              new XRect(horizontalPos + 2, verticalPos + 2, page.Width, 10), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Bold takes precedence: with both isBold and isItalic true the text is bold only, because
        /// the branches pick a single XFontStyleEx value.
        /// </summary>
        private void DrawText(PdfPage page, XGraphics gfx, int verticalPos, int horizontalPos, bool isBold, string text, int fontSize, bool isItalic)
        {
            XFont font = null;

            if (isBold)
            {
                font = new XFont("Arial", fontSize, XFontStyleEx.Bold);
            }
            else if (isItalic)
            {
                font = new XFont("Arial", fontSize, XFontStyleEx.Italic);
            }
            else
            {
                font = new XFont("Arial", fontSize, XFontStyleEx.Regular);
            }
            gfx.DrawString(text, font, XBrushes.Black,
              new XRect(horizontalPos + 2, verticalPos + 2, page.Width, 10), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Same 7-point layout as the first overload but with a white brush, so the text only shows
        /// against a darker fill behind it.
        /// </summary>
        private void DrawTextWhite(PdfPage page, XGraphics gfx, int verticalPos, int horizontalPos, bool isBold, string text)
        {
            XFont font = null;

            if (isBold)
            {
                font = new XFont("Arial", 7, XFontStyleEx.Bold);
            }
            else
            {
                font = new XFont("Arial", 7, XFontStyleEx.Regular);
            }
            gfx.DrawString(text, font, XBrushes.White,
              new XRect(horizontalPos + 2, verticalPos + 2, page.Width, 10), XStringFormats.TopLeft);
        }

        /// <summary>
        /// Draws the five cells of one table band, left edges 49/124/174/249/489 with widths
        /// 75/50/75/240/60, spanning x 49 to 549, one point left of the column text positions
        /// 50/125/175/250/490 used in CreateDTCPDF. isShaded wins over isGrey; with neither set the
        /// cells are borders only.
        /// </summary>
        private void DrawGridLines(XGraphics gfx, double verticalPosition, double penWidth, bool isShaded, bool isGrey, int numLines)
        {
            XPen xPen = new XPen(XColors.Black, penWidth);

            // Moves the band up one point so its top edge sits just above the text, which DrawText
            // places 2 points below verticalPos.
            verticalPosition--;
            // One 15-point line per wrapped description line, e.g. numLines 3 gives a 45-point
            // tall band.
            int verticalHeight = numLines * 15;

            // Grid lines
            if (isShaded)
            {
                gfx.DrawRectangle(xPen, XBrushes.LightGray, 49, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.LightGray, 124, verticalPosition, 50, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.LightGray, 174, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.LightGray, 249, verticalPosition, 240, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.LightGray, 489, verticalPosition, 60, verticalHeight);
            }
            else if (isGrey)
            {
                gfx.DrawRectangle(xPen, XBrushes.Gray, 49, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Gray, 124, verticalPosition, 50, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Gray, 174, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Gray, 249, verticalPosition, 240, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Gray, 489, verticalPosition, 60, verticalHeight);
            }
            else
            {
                gfx.DrawRectangle(xPen, XBrushes.Transparent, 49, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Transparent, 124, verticalPosition, 50, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Transparent, 174, verticalPosition, 75, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Transparent, 249, verticalPosition, 240, verticalHeight);
                gfx.DrawRectangle(xPen, XBrushes.Transparent, 489, verticalPosition, 60, verticalHeight);
            }
        }

        /// <summary>
        /// Builds the DTC report for one slot of appClass.dtcInfo: the dealer address block,
        /// vehicle and software details, then one table row per DTC, paging as needed. The file is
        /// saved only if the user confirms the save dialog. Any exception, such as a failed save, is
        /// passed on to the caller; a cancelled dialog is not an error.
        /// </summary>
        public void CreateDTCPDF(int dtcSlotNum, string VIN, bool previewPDF, DateTime dtcReadDateTime, string partName, string serialNumber, string dlrCompanyName, string dlrLine1, string dlrLine2, string dlrTown, string dlrCounty, string dlrCountry, string dlrPostCode, string dtcAppVersion, string menuAppVersion, string menuAppType, string registration)
        {
            PdfDocument document = new PdfDocument();
            // The title carries the year of printing from the clock, not the year of
            // dtcReadDateTime.
            document.Info.Title = "ValteLio Ltd " + DateTime.Now.Year.ToString();

            PdfPage page = document.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            // The same logo path is reused for each page added later in the loop.
            string imagePath = AppDomain.CurrentDomain.BaseDirectory + "\\Images\\DA.BMP";
            DrawImage(gfx, 0, imagePath, 400, 30);

            XFont underlineFont = new XFont("Arial", 12, XFontStyleEx.Underline);
            
            try
            {
                DataView vInfo = new DataView();
                if (vInfo != null)
                {
                    // Controls the row stripes; it is reset to false on each new page, so the
                    // first data row of a page is unshaded.
                    bool isShaded = false;
                    DrawText(page, gfx, 77, 418, true, "www.reflash-tools.example");

                    // rowPosition is the y coordinate in points of the next line, growing
                    // downward; each printed line takes 15 points.
                    int rowPosition = 30;
                    // Each dealer field is lower-cased before ToTitleCase because ToTitleCase
                    // leaves words written entirely in capitals unchanged: "HIGH STREET" would
                    // stay as is, while "high street" becomes "High Street".
                    TextInfo textInfo = new CultureInfo("en-GB", false).TextInfo;

                    // zh-CN casing rules apply instead; characters without case pass through
                    // unchanged.
                    if (appClass.isChinese)
                    {
                        textInfo = new CultureInfo("zh-CN", false).TextInfo;
                    }

                    // A dealer field is printed, and the row advanced, only when it is not blank
                    // after trimming, so empty fields leave no gap; a null field makes Trim throw.
                    if (dlrCompanyName.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrCompanyName.ToLower()), 10);
                        rowPosition += 15;
                    }

                    if (dlrLine1.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrLine1.ToLower()), 10);
                        rowPosition += 15;
                    }

                    if (dlrLine2.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrLine2.ToLower()), 10);
                        rowPosition += 15;
                    }

                    if (dlrTown.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrTown.ToLower()), 10);
                        rowPosition += 15;
                    }

                    if (dlrCounty.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrCounty.ToLower()), 10);
                        rowPosition += 15;
                    }

                    if (dlrCountry.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, textInfo.ToTitleCase(dlrCountry.ToLower()), 10);
                        rowPosition += 15;
                    }

                    // The post code is upper-cased instead of title-cased.
                    if (dlrPostCode.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, dlrPostCode.ToUpper(), 10);
                        rowPosition += 15;
                    }

                    // One blank 15-point row separates the address block from the details.
                    rowPosition += 15;

                    // Each details row holds two label/value pairs, labels at x 50 and 330, values
                    // at x 150 and 475.
                    DrawText(page, gfx, rowPosition, 330, true, partName + res_man.GetString("TXT_SERIAL_NUM_COLON", cul), 10);
                    DrawText(page, gfx, rowPosition, 475, false, serialNumber, 10);
                    DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_VEHICLE_VIN_COLON", cul), 10);
                    DrawText(page, gfx, rowPosition, 150, false, VIN, 10);

                    rowPosition += 15;

                    DrawText(page, gfx, rowPosition, 330, true, res_man.GetString("TXT_DTC_RC_COLON", cul), 10);
                    // Versions get a leading V, so a dtcAppVersion of "1.2" prints as V1.2.
                    DrawText(page, gfx, rowPosition, 475, false, "V" + dtcAppVersion, 10);
                    DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_DTCS_READ_COLON", cul), 10);
                    DrawText(page, gfx, rowPosition, 150, false, dtcReadDateTime.ToString(), 10);

                    rowPosition += 15;

                    // Captured once and reused for the continuation page headers and the suggested
                    // file name, so all of them show the same print time.
                    string pDateTime = DateTime.Now.ToString();
                    DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_DTCS_PRINTED_COLON", cul), 10);
                    DrawText(page, gfx, rowPosition, 150, false, pDateTime, 10);

                    DrawText(page, gfx, rowPosition, 330, true, menuAppType + ":", 10);
                    DrawText(page, gfx, rowPosition, 475, false, "V" + menuAppVersion, 10);

                    rowPosition += 15;

                    // The registration row, and its 15-point step, is added only when the value is
                    // non-blank, so the DTC count below moves up when it is absent.
                    if (registration.Trim() != string.Empty)
                    {
                        DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_REGISTRATION_COLON", cul), 10);
                        DrawText(page, gfx, rowPosition, 150, false, registration, 10);

                        rowPosition += 15;
                    }

                    rowPosition += 15;

                    // dtcSlotNum has to select an existing entry of dtcInfo; the count is followed
                    // by the localized suffix.
                    DrawText(page, gfx, rowPosition, 50, true, appClass.dtcInfo[dtcSlotNum].dtcData.Count.ToString() + res_man.GetString("TXT_DTCS_LOGGED", cul), 10);

                    rowPosition += 15;
                    // DrawGridLines hard-codes its cell edges one point left of these x positions,
                    // so moving a column means changing both places.
                    int columnDTC = 50;
                    int columnECU = 125;
                    int columnDist = 175;
                    int columnDesc = 250;
                    int columnStatus = 490;

                    // Header band: isShaded false and isGrey true give the grey fill.
                    DrawGridLines(gfx, rowPosition, 0.75, false, true, 1);
                    DrawText(page, gfx, rowPosition, columnDTC, true, res_man.GetString("TXT_DTC", cul), 10);
                    DrawText(page, gfx, rowPosition, columnECU, true, res_man.GetString("TXT_ECU", cul), 10);
                    DrawText(page, gfx, rowPosition, columnDist, true, res_man.GetString("TXT_DISTANCE", cul), 10);
                    DrawText(page, gfx, rowPosition, columnDesc, true, res_man.GetString("TXT_DESCRIPTION", cul), 10);
                    DrawText(page, gfx, rowPosition, columnStatus, true, res_man.GetString("TXT_STATUS", cul), 10);
                    rowPosition += 15;

                    int dtcNumber = 1;
                    // pageNumber is the page being filled; totalPages grows by one at each page
                    // break, just before the footer of the page being left is drawn.
                    int pageNumber = 1;
                    int totalPages = 1;

                    // Entries are drawn in the order the collection enumerates them.
                    foreach (KeyValuePair<int, AppClass.DTCData> keyValue in appClass.dtcInfo[dtcSlotNum].dtcData)
                    {
                        // Where a description is longer than 50 characters, split it up and append it to the dtc list
                        List<String> description = WordWrap(keyValue.Value.dtcDescription, 50);

                        // The whole wrapped entry must end by y 790, so an entry is not split
                        // across pages; at rowPosition 760 a 3-line description needs 760 + 45 =
                        // 805, which exceeds 790 and moves it to a new page.
                        if ((rowPosition + description.Count() * 15) > 790)
                        {
                            ++totalPages;

                            // The footer goes at y 800 on the page being left, before page and gfx
                            // are replaced below.
                            DrawText(page, gfx, 800, 475, false, res_man.GetString("TXT_PAGE_SPACE", cul) + pageNumber.ToString() + res_man.GetString("TXT_SPACE_OF_SPACE", cul) + totalPages.ToString(), 10);
                            ++pageNumber;

                            // page and gfx are reassigned, so all later draw calls in this method
                            // target the new page.
                            page = document.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            DrawImage(gfx, 0, imagePath, 400, 30);
                            isShaded = false;
                            DrawText(page, gfx, 77, 418, true, "www.reflash-tools.example");

                            // Continuation pages get a shorter header, VIN, read time, print time
                            // and registration, without the dealer address or version details.
                            rowPosition = 30;
                            DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_VEHICLE_VIN_COLON", cul), 10);
                            DrawText(page, gfx, rowPosition, 150, false, VIN, 10);
                            rowPosition += 15;

                            DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_DTCS_READ_COLON", cul), 10);
                            DrawText(page, gfx, rowPosition, 150, false, dtcReadDateTime.ToString(), 10);

                            rowPosition += 15;

                            DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_DTCS_PRINTED_COLON", cul), 10);
                            DrawText(page, gfx, rowPosition, 150, false, pDateTime, 10);

                            rowPosition += 15;

                            // This test compares without trimming, so a whitespace-only
                            // registration still draws the label here.
                            if (registration != string.Empty)
                            {
                                DrawText(page, gfx, rowPosition, 50, true, res_man.GetString("TXT_REGISTRATION_COLON", cul), 10);
                                DrawText(page, gfx, rowPosition, 150, false, registration, 10);
                            }
                            // The 30-point step is taken whether or not the registration was
                            // drawn, so the first table row of a continuation page starts at y 30
                            // + 15 + 15 + 15 + 30 = 105.
                            rowPosition += 30;

                        }

                        // The band is drawn before the text so the text lands on top of the fill;
                        // its height covers all wrapped description lines.
                        DrawGridLines(gfx, rowPosition, 0.75, isShaded, false, description.Count());

                        DrawText(page, gfx, rowPosition, columnDTC, false, keyValue.Value.dtcNumber, 10);
                        DrawText(page, gfx, rowPosition, columnECU, false, keyValue.Value.ecuName, 10);
                        // Distance is left blank when it reads 0km in any letter case.
                        if (keyValue.Value.distance.ToLower() != "0km")
                        {
                            DrawText(page, gfx, rowPosition, columnDist, false, keyValue.Value.distance, 10);
                        }

                        // The status is translated into a copy, so the slot's dtcInfo entry
                        // keeps its raw code for later reports.
                        string dtcStatus = keyValue.Value.dtcStatus;
                        // An empty status skips the lookup and prints nothing. The whole codes 03
                        // and 01235 map to the permanent label; otherwise only the first character
                        // chooses, so "35" gives intermittent, and a first character other than 3,
                        // 2, 5 or 7 clears the status.
                        if (dtcStatus != string.Empty)
                        {
                            if ((dtcStatus == "03") || (dtcStatus == "01235"))
                            {
                                dtcStatus = res_man.GetString("TXT_PERMANENT", cul);
                            }
                            else
                            {
                                switch (dtcStatus[0].ToString())   // take first character
                                {
                                    case "3":
                                        dtcStatus = res_man.GetString("TXT_INTERMITTENT", cul);
                                        break;
                                    case "2":
                                        dtcStatus = res_man.GetString("TXT_TEMPORARY", cul);
                                        break;
                                    case "5":
                                        dtcStatus = res_man.GetString("TXT_HISTORIC", cul);
                                        break;
                                    case "7":
                                        dtcStatus = res_man.GetString("TXT_WARNING_LAMP", cul);
                                        break;
                                    default:
                                        dtcStatus = string.Empty;
                                        break;
                                }
                            }
                        }

                        // The warning-lamp label is drawn at 9 points and the others at 10; the
                        // test compares the translated text, so it relies on the same culture
                        // lookup as the switch above.
                        if (dtcStatus != res_man.GetString("TXT_WARNING_LAMP", cul))
                        {
                            DrawText(page, gfx, rowPosition, columnStatus - 2, false, dtcStatus, 10);
                        }
                        else
                        {
                            DrawText(page, gfx, rowPosition, columnStatus - 2, false, dtcStatus, 9);
                        }
                        // Each wrapped segment gets its own 15-point line in the description
                        // column, while the DTC, ECU, distance and status columns are drawn on the
                        // entry's first line only.
                        foreach (string segment in description)
                        {
                            DrawText(page, gfx, rowPosition, columnDesc, false, segment, 10);
                            rowPosition += 15;
                        }
                        // This step and the next cancel each other; the net advance per entry is
                        // the 15 points per segment added in the loop above.
                        rowPosition -= 15;

                        rowPosition += 15;
                        // Flips the stripe so consecutive rows alternate between light grey and
                        // transparent.
                        isShaded = !isShaded;
                        ++dtcNumber;
                    }

                    // Footer for the last page, drawn after the loop; with no DTCs the page holds
                    // only the header band and this footer.
                    DrawText(page, gfx, 800, 475, false, res_man.GetString("TXT_PAGE_SPACE", cul) + pageNumber.ToString() + res_man.GetString("TXT_SPACE_OF_SPACE", cul) + totalPages.ToString(), 10);

                    // Save the document...
                    SaveFileDialog pDialog = new SaveFileDialog();
                    // Display text and pattern are both PDF masks; DefaultExt appends the
                    // extension when the user types a bare name.
                    pDialog.Filter = "*.pdf|*.PDF";
                    pDialog.DefaultExt = "PDF";
                    pDialog.FilterIndex = 1;
                    // Slashes, colons and spaces that the current culture's date format may
                    // produce are removed, since slashes and colons are not allowed in Windows
                    // file names; other separators such as dots or dashes stay.
                    string editDate = pDateTime.Replace("/", String.Empty);
                    editDate = editDate.Replace(":", String.Empty);
                    editDate = editDate.Replace(" ", String.Empty);
                    pDialog.FileName = VIN +  "_" + editDate + ".pdf";
                    // ShowDialog is modal and blocks this method until the user closes the dialog.
                    DialogResult rs = pDialog.ShowDialog();

                    if (rs == DialogResult.OK)
                    {
                        string filename = pDialog.FileName;
                        // Writing happens only after OK; on Cancel the built document is dropped
                        // and no file is written.
                        document.Save(filename);
                        if (previewPDF)
                        {
                            // Starting the file path opens it in the program the system associates
                            // with the .pdf extension.
                            Process.Start(filename);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace when the exception reaches the
                // caller.
                throw;
            }
        }

        /// <summary>
        /// Draws a 200-point horizontal line from x 350 to x 550 at y 730, near the foot of the
        /// page.
        /// </summary>
        private void DrawSignatureLine(XGraphics gfx)
        {
            XPen xPen = new XPen(XColors.Black, 1);
            gfx.DrawLine(xPen, 350, 730, 550, 730);
        }

        /// <summary>
        /// Splits text into lines of about maxLineLength characters, breaking just after a space or
        /// punctuation mark when one is in range, and trims whitespace from each piece. Tracing
        /// "abc def ghi" with maxLineLength 5: the search back from index 5 finds the space at 3,
        /// giving "abc"; from 9 it finds the space at 7, giving "def"; the remaining "ghi" fits and
        /// ends the loop. An empty text yields one empty string, because the do loop runs once.
        /// </summary>
        public static List<String> WordWrap(string text, int maxLineLength)
        {
            List<String> list = new List<String>();

            int currentIndex;
            int lastWrap = 0;
            char[] charsToTrim = { ' ', '\r', '\n', '\t' };
            do
            {
                // currentIndex is the exclusive end of the next line: the text end when the rest
                // fits, otherwise one past the last break character at or before lastWrap +
                // maxLineLength, so a kept punctuation mark can make a line maxLineLength + 1
                // long.
                currentIndex = lastWrap + maxLineLength > text.Length ? text.Length : (text.LastIndexOfAny(new[] {' ', ',', '.', '?', '!', ':', ';', '-', '\n', '\r', '\t'}, Math.Min(text.Length - 1, lastWrap + maxLineLength)) + 1);
                // When no break character is found in range, LastIndexOfAny returns -1 and
                // currentIndex would not move forward (nor when the break found lies before
                // lastWrap). A hard cut at maxLineLength, made before the slice is taken, keeps the
                // loop advancing.
                if (currentIndex <= lastWrap)
                    currentIndex = Math.Min(lastWrap + maxLineLength, text.Length);
                // A CRLF inside the candidate line cuts it just after the line break, so the report
                // keeps the text's own lines; Trim then removes the CRLF, and a CRLF at the very
                // start gives an empty line.
                if (text.Substring(lastWrap, currentIndex - lastWrap).Contains("\r\n"))
                {
                    // indexOfNewLine is relative to the slice, so lastWrap is added back, and + 2
                    // steps past both characters of the CRLF.
                    int indexOfNewLine = text.Substring(lastWrap, currentIndex - lastWrap).IndexOf("\r\n");
                    currentIndex = lastWrap + indexOfNewLine + 2;
                }

                // Trimming also drops leading spaces left over from the previous break, so a
                // stored line can be shorter than its slice.
                list.Add(text.Substring(lastWrap, currentIndex - lastWrap).Trim(charsToTrim));
                lastWrap = currentIndex;

            } while (currentIndex < text.Length);

            return list;
        }

        /// <summary>
        /// Draws an unfilled 100 by 10 point box outlined with a 1-point black pen, its top-left
        /// corner at (10, 510).
        /// </summary>
        private void DrawRectangle(XGraphics gfx, int number)
        {
            XPen xPen = new XPen(XColors.Black, 1);
            gfx.DrawRectangle(xPen, 10, 510, 100, 10);
        }
    }
}
