/*
 * Manages the five saved trouble-code slots on the DTC tab. Each slot's stored VIN and
 * registration pair is kept in Vehicle.xml beside the executing assembly. A slot is erased by
 * sending a two-byte command through DACommsWrapper, and its raw byte block in appClass.dtcInfo is
 * decoded into entries that feed a PDF report. The erase routines share the appClass flags
 * isListDevicesOK and isDAVINAHostConfigureOK: they set them while connecting and clear them after
 * _ResetDevice, so the next operation connects again. Each slot's download button runs
 * save-blocks, decode, print, store the vehicle, then clear the decoded entries, using the DoIPVCI
 * variants when appClass.isRNDIS is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Linq;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Web.Services;
using System.Xml;
using System.Windows.Forms;
using System.IO.Ports;
using Microsoft.Win32;
using System.Security.Principal;
using System.Xml.Serialization;


namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        #region Vehicle.xml
        // save VIN and registration to Vehicle.xml.
        // existing vehicles will have updated registration if different
        // new vehicles will be appended
        public void SaveVehicleXML(string vin, string registration)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.OmitXmlDeclaration = true;
                Assembly exe = Assembly.GetExecutingAssembly();
                string path = exe.Location;
                // Cutting at the last backslash leaves the assembly's directory. A path with no
                // backslash makes LastIndexOf return -1, Remove then throws, and the catch below
                // swallows it.
                path = path.Remove(path.LastIndexOf("\\"));
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch any external resource that the document
                // refers to.
                doc.XmlResolver = null;
                // A missing file is first written with only the empty root element
                // VIN_Registration, so the Load below always finds a document element to append
                // to.
                if (!File.Exists(path + "\\" + "Vehicle.xml"))
                {
                    XmlElement VIN_registration = doc.CreateElement("VIN_Registration");
                    doc.AppendChild(VIN_registration);
                    doc.Save(path + "\\" + "Vehicle.xml");
                }
                doc.Load(path + "\\" + "Vehicle.xml");
                // LoadVehicleXML opens its own reader on the same file. It returns an empty string
                // both for a VIN that is not stored and for any read error, and both cases lead to
                // the append branch.
                string oldReg = LoadVehicleXML(vin);
                // Replacement happens only for a stored VIN whose registration differs from the
                // new one, and only a VIN not stored yet is appended.
                if (oldReg != registration && oldReg != string.Empty)
                {
                    // replace registration for existing VIN
                    XmlNode root = doc.DocumentElement;
                    XmlElement reg = doc.CreateElement("Registration");
                    reg.InnerText = registration;
                    // Each child of the root is expected to have its VIN as first child and its
                    // Registration as last child, the layout the append branch writes. Only the
                    // first node whose VIN matches is changed.
                    foreach (XmlNode node in root)
                    {
                        if (node.FirstChild.InnerText == vin)
                        {
                            node.ReplaceChild(reg, node.LastChild);
                            break;
                        }
                    }
                }
                else if (oldReg == string.Empty)
                {
                    // create new VIN registration XML element
                    XmlElement elemVehicle = doc.CreateElement("Vehicle");
                    XmlElement elemVIN = doc.CreateElement("VIN");
                    XmlText textVIN = doc.CreateTextNode(vin);
                    elemVIN.AppendChild(textVIN);
                    elemVehicle.AppendChild(elemVIN);
                    doc.DocumentElement.AppendChild(elemVehicle);
                    XmlElement elemReg = doc.CreateElement("Registration");
                    XmlText textReg = doc.CreateTextNode(registration);
                    elemReg.AppendChild(textReg);
                    elemVehicle.AppendChild(elemReg);
                    // The node was already appended above. Appending it again moves it to the end
                    // of the root, so it still appears only once.
                    doc.DocumentElement.AppendChild(elemVehicle);
                }
                // The whole document is rewritten. When the stored registration already equals the
                // new one, neither branch runs and the file is saved unchanged.
                doc.Save(path + "\\" + "Vehicle.xml");
            }
            catch (Exception ex)
            {
                // The message is kept only in a local, so the caller gets no sign that saving
                // failed.
                string err = ex.Message;
            }
        }

        // load registration from VIN from Vehicle.xml
        public string LoadVehicleXML(string vin)
        {
            string reg = string.Empty;
            try
            {
                Assembly exe = Assembly.GetExecutingAssembly();
                string path = exe.Location;
                path = path.Remove(path.LastIndexOf("\\"));
                if (File.Exists(path + "\\" + "Vehicle.xml"))
                {
                    XmlTextReader xmlreader = new XmlTextReader(path + "\\" + "Vehicle.xml");
                    xmlreader.XmlResolver = null;
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ValidationType = ValidationType.Schema;
                    // Wraps the text reader in a reader that has schema validation settings. No
                    // schema is added to the settings here.
                    XmlReader reader = XmlReader.Create(xmlreader, settings);
                    // Walk for a lookup of VIN B in a file holding A→X then B→Y: the reader moves
                    // to the first Vehicle, reads VIN "A", finds no match, and jumps to the next
                    // Vehicle. It then reads VIN "B", moves to the sibling Registration and
                    // returns "Y". When no further Vehicle exists, ReadToFollowing runs to the end
                    // of the file and EOF ends the loop.
                    reader.ReadToFollowing("Vehicle");
                    while (!reader.EOF)
                    {
                        reader.ReadToDescendant("VIN");
                        if (reader.ReadElementString() == vin)
                        {
                            reader.ReadToNextSibling("Registration");
                            reg = reader.ReadElementString();
                            break;
                        }
                        reader.ReadToFollowing("Vehicle");
                    }
                    // Both readers are closed only on the normal path. An exception inside the
                    // loop skips these lines.
                    xmlreader.Close();
                    reader.Close();
                }
            }
            catch (Exception)
            {
            }
            // Empty when the file is absent, the VIN is not found, or anything throws.
            return reg;
        }
        #endregion
#region DTC processing
        
     

        /// <summary>
        /// Runs the same connect, send and reset sequence as eraseDTC_trace, with no dialog and no
        /// label updates. It sends the erase command for every slot index from 0 to 4 instead of
        /// one chosen slot.
        /// </summary>
        private unsafe void auto_EraseDTC_trace()
        {
            byte[] data = new byte[300];
            byte[] recData = new byte[300];
            try
            {
                // The connection state is cached in appClass. Listing is skipped when an earlier
                // call in the same session already succeeded.
                if (!appClass.isListDevicesOK)
                {
                    // A return of 1 counts as success. After one immediate attempt, up to 100 more
                    // follow at 250 ms intervals, a wait of about 25 seconds before giving up.
                    if (DACommsWrapper._ListDevices() == 1)
                    {
                        appClass.isListDevicesOK = true;
                    }
                    else
                    {
                        for (int x = 0; x < 100; x++)
                        {
                            if (DACommsWrapper._ListDevices() == 1)
                            {
                                appClass.isListDevicesOK = true;
                                break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(250);
                            }
                        }
                    }
                }

                if (appClass.isListDevicesOK)
                {
                    // For _HostConfigure, 0 means success. It is tried at most five times, 250 ms
                    // apart, and only after listing succeeded.
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        for (int x = 0; x < 5; x++)
                        {
                            if (DACommsWrapper._HostConfigure(0) == 0)
                            {
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(250);
                            }
                        }
                    }
                }

                if (appClass.isDAVINAHostConfigureOK)
                {
                    for (int x = 0; x < 5; x++)
                    {
                        // The command is byte 100 followed by a zero-based slot index, the same
                        // layout eraseDTC_trace builds. Here x from 0 to 4 covers slots 1 to 5.
                        data[0] = 100;
                        data[1] = (byte)x;
                        // The array is pinned so the pointer handed to the native call stays
                        // valid. Only the first two bytes are sent.
                        fixed (byte* p = &data[0])
                        {
                            int retVal = DACommsWrapper._FlashTest(p, 2);
                            if (retVal != 0)
                            {
                                // A failure is reported, but the loop still goes on to the next
                                // index.
                                UpdateInfoWindowText("USB error 6\r\n");
                                // Test failure: communication interface.
                            }
                        }
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }

                // The reset and flag clearing run after every attempt, so the next command lists
                // and configures the device again. An exception earlier in the try skips them and
                // leaves the flags as they were.
                DACommsWrapper._ResetDevice();
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
                // Waits two seconds after the reset before returning.
                System.Threading.Thread.Sleep(2000);
            }
            catch (Exception)
            {
                // Nothing
            }
        }

        /// <summary>
        /// Asks for confirmation. Only Yes disables the slot's buttons, connects, sends the erase
        /// command for slotNum and reports the result. Every answer, including No and Cancel, ends
        /// in tabDTC_GotFocus, which reloads the slots when isDTCPrintout is set.
        /// </summary>
        private unsafe void eraseDTC_trace(int slotNum)
        {
            // The WPF MessageBoxResult is cast to the Windows Forms DialogResult. The comparison
            // works because Yes has the value 6 in both enums.
            System.Windows.Forms.DialogResult dlgResult = (System.Windows.Forms.DialogResult)System.Windows.MessageBox.Show(res_man.GetString("TXT_ERASE_SAVED_DTC_", cul) + slotNum.ToString() + "?\n", "DA App Hub", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (dlgResult == System.Windows.Forms.DialogResult.Yes)
            {
                lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_DASH_PLEASE_WAIT", cul);
                // A slot number outside 1 to 5 disables no buttons but is still sent to the
                // device.
                switch (slotNum)
                {
                    case 1:
                        btnEraseDTCSlot1.IsEnabled = false;
                        btnDownloadDTCSlot1.IsEnabled = false;
                        break;
                    case 2:
                        btnEraseDTCSlot2.IsEnabled = false;
                        btnDownloadDTCSlot2.IsEnabled = false;
                        break;
                    case 3:
                        btnEraseDTCSlot3.IsEnabled = false;
                        btnDownloadDTCSlot3.IsEnabled = false;
                        break;
                    case 4:
                        btnEraseDTCSlot4.IsEnabled = false;
                        btnDownloadDTCSlot4.IsEnabled = false;
                        break;
                    case 5:
                        btnEraseDTCSlot5.IsEnabled = false;
                        btnDownloadDTCSlot5.IsEnabled = false;
                        break;
                }
                
                byte[] data = new byte[300];
                byte[] recData = new byte[300];
                try
                {
                    if (!appClass.isListDevicesOK)
                    {
                        if (DACommsWrapper._ListDevices() == 1)
                        {
                            appClass.isListDevicesOK = true;
                        }
                        else
                        {
                            for (int x = 0; x < 100; x++)
                            {
                                if (DACommsWrapper._ListDevices() == 1)
                                {
                                    appClass.isListDevicesOK = true;
                                    break;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(250);
                                }
                            }
                        }
                    }

                    if (appClass.isListDevicesOK)
                    {
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            for (int x = 0; x < 5; x++)
                            {
                                if (DACommsWrapper._HostConfigure(0) == 0)
                                {
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(250);
                                }
                            }
                        }
                    }

                    // Starting at -1 makes a failed connection count as an error in the result
                    // check below, even though _FlashTest never ran.
                    int retVal = -1;
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        data[0] = 100;
                        // The slot number becomes a zero-based index, so slot 3 is sent as index
                        // 2.
                        data[1] = (byte)(slotNum - 1);
                        fixed (byte* p = &data[0])
                        {
                            retVal = DACommsWrapper._FlashTest(p, 2);
                            if (retVal != 0)
                            {
                                UpdateInfoWindowText("USB error 7\r\n");
                                // Test failure: communication interface.
                            }
                        }
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    }
                    
                    // The device is reset and both flags are cleared whether or not the erase
                    // succeeded, as long as no exception was thrown first.
                    DACommsWrapper._ResetDevice();
                    appClass.isDAVINAHostConfigureOK = false;
                    appClass.isListDevicesOK = false;
                    // OK and the completion message only follow an erase that the device
                    // accepted.
                    if (retVal == 0)
                    {
                        lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_OK", cul);
                        // Waits two seconds between setting the OK text and showing the success
                        // box.
                        System.Threading.Thread.Sleep(2000);
                        System.Windows.MessageBox.Show(res_man.GetString("TXT_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_ERASED_SUCCESS", cul) + "\n", "DA App Hub", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_ERROR", cul);
                    }
                }
                catch (Exception)
                {
                    // Any exception, including one from the connection calls, shows the error
                    // text. The reset and flag clearing above are skipped in that case.
                    lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_ERROR", cul);
                    // Nothing
                }
            }
            // Reloads the slot display after every answer, including No and Cancel.
            tabDTC_GotFocus(this, null);
        }

        // This function is called when switch to Update Applications Tab in Window1.xaml
        private void tabUpdateApplications_GotFocus(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Gathers the data for a slot's PDF and passes it to pdf.CreateDTCPDF: the customer
        /// address when ptbid is positive, the DTC and menu application versions, and the slot's
        /// registration text. The slot's date and time strings are joined with a space and parsed
        /// by Convert.ToDateTime, so a value that does not parse ends in the error label. It relies
        /// on DecodeDTCBlock having filled appClass.dtcInfo[dtcSlotNumber] beforehand.
        /// </summary>
        private void PrintDTCs(int dtcSlotNumber)
        {
            try
            {
                lblDTCInformation.Content = res_man.GetString("TXT_CREATE_SAVED_DTC", cul) + dtcSlotNumber.ToString() + res_man.GetString("TXT_PDF_PLEASE_WAIT", cul);
                string customerName = string.Empty;
                string address1 = string.Empty;
                string address2 = string.Empty;
                string address3 = string.Empty;
                string address4 = string.Empty;
                string address5 = string.Empty;
                string address6 = string.Empty;

                string DTCVersion = string.Empty;
                string menuVersion = string.Empty;
                string menuName = string.Empty;

                // With no positive ptbid, every customer and address field stays empty in the PDF.
                if (appClass.ptbid > 0)
                {
                    DataView customerData = null;
                    DataTable customerTable = null;
                    DataSet ds;
                    // The isAWSDatabase flag chooses which web service answers. The rest of the
                    // handling is the same for both.
                    if (appClass.isAWSDatabase)
                        ds = _WebServiceAWS.GetActiveDeviceStatus(appClass.ptbid);
                    else
                        ds = _WebService.GetActiveDeviceStatus(appClass.ptbid);
                    // Each step checks the previous one for null, but Tables[0] still assumes the
                    // set holds at least one table.
                    if (ds != null)
                        customerTable = ds.Tables[0];
                    if (customerTable != null)
                        customerData = customerTable.DefaultView;
                    if (customerData != null)
                    {
                        // Each row overwrites all fields, so the last row wins. An empty view
                        // leaves every field empty.
                        foreach (DataRowView dr in customerData)
                        {
                            customerName = dr["CompanyName"].ToString();
                            address1 = dr["Line1"].ToString();
                            address2 = dr["Line2"].ToString();
                            address3 = dr["Town"].ToString();
                            address4 = dr["County"].ToString();
                            address5 = dr["Country"].ToString();
                            address6 = dr["Postcode"].ToString();
                        }
                    }
                }

                DataView appsData = null;
                DataTable appsTable = null;
                DataSet appsSet;
                // The DoIP web-service lookup is used only for RNDIS devices with part number
                // BRATAVIK00010. Every other device goes through GetAppAndVersionByProduct on
                // _WebService.
                if (appClass.isRNDIS)
                {
                    if (appClass.PartNumber == "BRATAVIK00010")
                    {
                        // find version of dtc application
                        if (string.IsNullOrEmpty(appClass.DeviceID))
                        {
                            // When DeviceID is empty, the product identifier is the part number, a
                            // hyphen and the serial number, and VersionString is passed where
                            // DeviceID otherwise goes.
                            string wmi_vds_serial = appClass.PartNumber + "-" + appClass.SerialNumber;
                            if (appClass.isAWSDatabase)
                                appsSet = _WebServiceAWS.GetAppAndVersionByProductDoIP(wmi_vds_serial, appClass.VersionString, appClass.Application);
                            else
                                appsSet = _WebService.GetAppAndVersionByProductDoIP(wmi_vds_serial, appClass.VersionString, appClass.Application);
                        }
                        else
                        {
                            if (appClass.isAWSDatabase)
                                appsSet = _WebServiceAWS.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                            else
                                appsSet = _WebService.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                        }
                    }
                    else
                        appsSet = _WebService.GetAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID);
                }
                else
                {
                    appsSet = _WebService.GetAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID);
                }
                if (appsSet != null)
                    appsTable = appsSet.Tables[0];
                if (appsTable != null)
                    appsData = appsTable.DefaultView;
                if (appsData != null)
                {
                    // DTCVersion comes from a row named JLR_512_DTC_ReadClear, or from
                    // jlr-dtc-doip-vci for RNDIS devices. Menu data comes from any row whose name
                    // contains "menu" in any letter case. Later matching rows overwrite earlier
                    // ones.
                    foreach (DataRowView dr in appsData)
                    {
                        if (dr["Application_SW_Name"].ToString() == "JLR_512_DTC_ReadClear" ||
                            (appClass.isRNDIS && dr["Application_SW_Name"].ToString() == "jlr-dtc-doip-vci"))
                            DTCVersion = dr["VersionNumber"].ToString();
                        if (dr["Application_SW_Name"].ToString().ToLower().Contains("menu"))
                        {
                            menuVersion = dr["VersionNumber"].ToString();
                            menuName = dr["Name"].ToString().Trim();
                        }
                    }
                }

                // grab reg for PDF
                string reg = string.Empty;
                // The registration comes from the slot's text box as typed. A slot number outside
                // 1 to 5 leaves it empty.
                switch (dtcSlotNumber)
                {
                    case 1:
                        reg = txtSlot1Registration.Text;
                        break;
                    case 2:
                        reg = txtSlot2Registration.Text;
                        break;
                    case 3:
                        reg = txtSlot3Registration.Text;
                        break;
                    case 4:
                        reg = txtSlot4Registration.Text;
                        break;
                    case 5:
                        reg = txtSlot5Registration.Text;
                        break;
                }

                // create DTC PDF
                pdf.CreateDTCPDF(dtcSlotNumber, appClass.dtcInfo[dtcSlotNumber].vin, true, Convert.ToDateTime(appClass.dtcInfo[dtcSlotNumber].date + ' ' + appClass.dtcInfo[dtcSlotNumber].time), appClass.currentDevice, appClass.SerialNumber, customerName, address1, address2, address3, address4, address5, address6, DTCVersion, menuVersion, menuName, reg);
                // On success this text is replaced by an empty string straight after the try
                // block, so it shows only until the method returns.
                lblDTCInformation.Content = res_man.GetString("TXT_SAVED_DTC", cul) + dtcSlotNumber.ToString() + res_man.GetString("TXT_PDF_CREATED_OK", cul);
            }
            catch (Exception)
            {
                // The early return keeps the error text visible instead of clearing it.
                lblDTCInformation.Content = res_man.GetString("TXT_CREATE_SAVED_DTC", cul) + dtcSlotNumber.ToString() + res_man.GetString("TXT_PDF_ERROR", cul);
                return;
            }
            // for clearing the PDF created string
            lblDTCInformation.Content = string.Empty;
        }

        /// <summary>
        /// Walks appClass.dtcInfo[slotNum].data from offset 37 and adds one DTCData entry per
        /// record to dtcData, keyed from 0 upward. A record starting at offset c holds its code
        /// bytes at c+2 and c+3, a suffix byte at c+4 and a marker byte at c+5; byte c+6 is
        /// skipped. Next come zero-terminated fields for the ECU name, distance, description and
        /// status. Reading past the end of the array throws, which the catch turns into the error
        /// label. Entries added before the failure stay in dtcData.
        /// </summary>
        private void DecodeDTCBlock(int slotNum)
        {
            try
            {
                lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFO_PLEASE_WAIT", cul);

                // The loop stops once the counter comes within 12 bytes of the end, so the
                // trailing 12 bytes are never read as a record start.
                int dtcCounter = 37;
                int dtcIndex = 0;
                
                while (dtcCounter < appClass.dtcInfo[slotNum].data.Length - 12)
                {
                    byte value = appClass.dtcInfo[slotNum].data[dtcCounter];
                    byte[] dtcBytes = new byte[2];

                    dtcCounter +=2;
                    dtcBytes[0] = appClass.dtcInfo[slotNum].data[dtcCounter];
                    dtcCounter++;
                    dtcBytes[1] = appClass.dtcInfo[slotNum].data[dtcCounter];
                    AppClass.DTCData data = new AppClass.DTCData();

                    // DTCPCBU replaces the first character of the two-byte text with a
                    // letter-digit pair.
                    data.dtcNumber = DTCPCBU(BytesToString(dtcBytes));

                    dtcCounter++;
                    string suffixHex = appClass.dtcInfo[slotNum].data[dtcCounter].ToString("X2");
                    // The suffix is appended as two uppercase hex digits, so a suffix byte of 0x1F
                    // gives a code such as "P1234-1F".
                    data.dtcNumber = data.dtcNumber + "-" + appClass.dtcInfo[slotNum].data[dtcCounter].ToString("X2");

                    dtcCounter++;
                    // With marker FF the code is turned back into hex form. "P1234-1F" becomes
                    // "1234-1F" through DTCPCBUReverse and "0x1234" after the substring. The
                    // suffix is then appended to give "0x12341F". A suffix of 00 leaves "0x1234".
                    if (appClass.dtcInfo[slotNum].data[dtcCounter].ToString("X2") == "FF")
                    {
                        data.dtcNumber = DTCPCBUReverse(data.dtcNumber);
                        data.dtcNumber = "0x" + data.dtcNumber.Substring(0, 4);
                        if (suffixHex != "00")
                        {
                            data.dtcNumber = data.dtcNumber + suffixHex;
                        }
                    }


                    // Skips the marker byte and the byte after it, landing on the first byte of
                    // the ECU name.
                    dtcCounter+=2; //advance to next data byte

                    //calculate the length to follow.

                    int lengthCounter = 0;

                    // Each field is read in two passes: count the bytes up to the zero terminator,
                    // wind back, then copy that many bytes. A field with no terminator runs off
                    // the array and throws.
                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        dtcCounter++;
                        lengthCounter++;
                    }

                    dtcCounter -= lengthCounter;//wind back

                    byte[] resultBytes = new byte[lengthCounter];

                    lengthCounter = 0;

                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        resultBytes[lengthCounter] = appClass.dtcInfo[slotNum].data[dtcCounter];

                        dtcCounter++;
                        lengthCounter++;
                    }

                    data.ecuName = BytesToAscii(resultBytes);

                    // Steps over the ECU name's zero terminator.
                    dtcCounter++; //advance to next data byte

                    //decode the distance driven

                    lengthCounter = 0;

                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        dtcCounter++;
                        lengthCounter++;
                    }

                    dtcCounter -= lengthCounter;//wind back

                    resultBytes = new byte[lengthCounter];

                    lengthCounter = 0;

                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        resultBytes[lengthCounter] = appClass.dtcInfo[slotNum].data[dtcCounter];

                        dtcCounter++;
                        lengthCounter++;
                    }

                    data.distance = BytesToAscii(resultBytes);

                    dtcCounter++;//advance to next data byte
                    // A zero distance in either unit is shown as dashes.
                    if (data.distance == "0km")
                        data.distance = "----km";
                    if (data.distance == "0m")
                        data.distance = "----m";

                    //decode the DTC description

                    lengthCounter = 0;

                    // In Chinese mode the description is scanned two bytes at a time and ends only
                    // at a pair of zero bytes, so its length is always even. Other modes stop at a
                    // single zero byte.
                    if (appClass.isChinese)
                    {
                        while ((appClass.dtcInfo[slotNum].data[dtcCounter] != 0) || (appClass.dtcInfo[slotNum].data[dtcCounter + 1] != 0))
                        {
                            dtcCounter += 2;
                            lengthCounter += 2;
                        }
                        dtcCounter -= lengthCounter;//wind back
                    }
                    else
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                        {
                            dtcCounter++;
                            lengthCounter++;
                        }
                        dtcCounter -= lengthCounter;//wind back
                    }

                    resultBytes = new byte[lengthCounter];

                    lengthCounter = 0;

                    if (appClass.isChinese)
                    {
                        while ((appClass.dtcInfo[slotNum].data[dtcCounter] != 0) || (appClass.dtcInfo[slotNum].data[dtcCounter + 1] != 0))
                        {
                            resultBytes[lengthCounter] = appClass.dtcInfo[slotNum].data[dtcCounter];
                            resultBytes[lengthCounter + 1] = appClass.dtcInfo[slotNum].data[dtcCounter + 1];
                            dtcCounter += 2;
                            lengthCounter += 2;
                        }
                    }
                    else
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                        {
                            resultBytes[lengthCounter] = appClass.dtcInfo[slotNum].data[dtcCounter];
                            dtcCounter++;
                            lengthCounter++;
                        }
                    }

                    if (appClass.isChinese)
                    {
                        // Steps over the two-byte terminator before decoding the pairs with
                        // BytesToAsciiUnicode.
                        dtcCounter += 2;//advance to next data byte
                        data.dtcDescription = BytesToAsciiUnicode(resultBytes);

                    }
                    else
                    {
                        data.dtcDescription = BytesToAscii(resultBytes);
                        dtcCounter++;//advance to next data byte
                    }

                    ////decode the DTC status

                    lengthCounter = 0;

                    // The status field is always single-byte and zero-terminated. Only the skip
                    // after it depends on the mode: two bytes in Chinese mode, one otherwise.
                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        dtcCounter++;
                        lengthCounter++;
                    }

                    dtcCounter -= lengthCounter;//wind back

                    resultBytes = new byte[lengthCounter];

                    lengthCounter = 0;

                    while (appClass.dtcInfo[slotNum].data[dtcCounter] != 0)
                    {
                        resultBytes[lengthCounter] = appClass.dtcInfo[slotNum].data[dtcCounter];

                        dtcCounter++;
                        lengthCounter++;
                    }

                    data.dtcStatus = BytesToAscii(resultBytes);

                    if (appClass.isChinese)
                    {
                        dtcCounter += 2;//advance to next data byte
                    }
                    else
                    {
                        dtcCounter++;//advance to next data byte
                    }
                    // The download handlers clear dtcData after printing, so each decode starts
                    // from an empty collection with index 0.
                    appClass.dtcInfo[slotNum].dtcData.Add(dtcIndex, data);


                    if (appClass.isChinese)
                    {
                        // In Chinese mode a record continues only when the byte before the counter
                        // is 0, the current byte is 48 and the next is 0, and the counter is still
                        // short of the last 12 bytes. Otherwise decoding stops.
                        if ((appClass.dtcInfo[slotNum].data[dtcCounter - 1] == 0) && (appClass.dtcInfo[slotNum].data[dtcCounter] == 48) && (appClass.dtcInfo[slotNum].data[dtcCounter + 1] == 0) && dtcCounter < appClass.dtcInfo[slotNum].data.Length - 12)
                        {
                            dtcCounter += 2;//advance to next data byte
                        }
                        else
                            break;
                    }
                    else
                    {
                        // In other modes the pattern is 0 before the counter, 0 at it and 48 after
                        // it. The skip here is three bytes.
                        if ((appClass.dtcInfo[slotNum].data[dtcCounter - 1] == 0) && (appClass.dtcInfo[slotNum].data[dtcCounter] == 0) && (appClass.dtcInfo[slotNum].data[dtcCounter + 1] == 48) && dtcCounter < appClass.dtcInfo[slotNum].data.Length - 12)
                        {
                            dtcCounter += 3;//advance to next data byte
                        }
                        else
                            break;
                    }

                    dtcIndex++;
                } //end of large dtc while loop

            }
            catch (Exception)
            {
                // The method returns here so the error text replaces the "please wait" text and is
                // not overwritten by the OK text.
                lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_ERROR", cul);
                return;
            }
            lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_OK", cul);
        }

/// <summary>
/// Turns the first hex digit of a code into a letter and a digit. Digits 0 to 3 give P0 to P3, 4 to
/// 7 give C0 to C3, 8 to B give B0 to B3, and C to F give U0 to U3. For example, "1234" becomes
/// "P1234" and "A1B2" becomes "B21B2".
/// </summary>
private string DTCPCBU(string dtcHexValue)
{
    string dtcPCBUValue = string.Empty;
    
    
    // An empty input throws here.
    char [] dtcCharArray = dtcHexValue.ToCharArray(0,1);
    
    //calculate the letter
    switch (dtcCharArray[0]) 
    {
        // Only uppercase A to F are matched among the letters. Any other first character gives an
        // empty prefix, while the first character is still dropped by the Remove below.
        case '0':
            dtcPCBUValue = "P0";
            break;  //0
        case '1':
            dtcPCBUValue = "P1";
            break;  //1
        case '2':
            dtcPCBUValue = "P2";
            break;  //2
        case '3':
            dtcPCBUValue = "P3";
            break;  //3
        case '4':
            dtcPCBUValue = "C0";
            break;  //4
        case '5':
            dtcPCBUValue = "C1";
            break;  //5
        case '6':
            dtcPCBUValue = "C2";
            break;  //6
        case '7':
            dtcPCBUValue = "C3";
            break;  //7
        case '8':
            dtcPCBUValue = "B0";
            break;  //8
        case '9':
            dtcPCBUValue = "B1";
            break;  //9
        case 'A':
            dtcPCBUValue = "B2";
            break;  //a
        case 'B':
            dtcPCBUValue = "B3";
            break;  //b
        case 'C':
            dtcPCBUValue = "U0";
            break;  //c
        case 'D':
            dtcPCBUValue = "U1";
            break;  //d
        case 'E':
            dtcPCBUValue = "U2";
            break;  //e
        case 'F':
            dtcPCBUValue = "U3";
            break;  //f
    }

    return dtcPCBUValue + dtcHexValue.Remove(0,1); 
}

/// <summary>
/// The inverse of DTCPCBU: it replaces the two-character prefix with one hex digit, so "U0123"
/// becomes "C123". A prefix that is not in the table gives an empty digit, and a string shorter
/// than two characters throws at the Remove.
/// </summary>
private string DTCPCBUReverse(string dtcPCBUValue)
{
    string dtcHexValue = string.Empty;
    
    string dtcFirstTwo = dtcPCBUValue.Remove(2,dtcPCBUValue.Length-2);
    
    //calculate the letter
    switch (dtcFirstTwo) 
    {
        case "P0":
            dtcHexValue = "0";
            break;  //0
        case "P1":
            dtcHexValue = "1";
            break;  //1
        case "P2":
            dtcHexValue = "2";
            break;  //2
        case "P3":
            dtcHexValue = "3";
            break;  //3
        case "C0":
            dtcHexValue = "4";
            break;  //4
        case "C1":
            dtcHexValue = "5";
            break;  //5
        case "C2":
            dtcHexValue = "6";
            break;  //6
        case "C3":
            dtcHexValue = "7";
            break;  //7
        case "B0":
            dtcHexValue = "8";
            break;  //8
        case "B1":
            dtcHexValue = "9";
            break;  //9
        case "B2":
            dtcHexValue = "A";
            break;  //a
        case "B3":
            dtcHexValue = "B";
            break;  //b
        case "U0":
            dtcHexValue = "C";
            break;  //c
        case "U1":
            dtcHexValue = "D";
            break;  //d
        case "U2":
            dtcHexValue = "E";
            break;  //e
        case "U3":
            dtcHexValue = "F";
            break;  //f
    }

    return dtcHexValue + dtcPCBUValue.Remove(0,2); 
}
        #endregion

        /// <summary>
        /// Uppercases the slot's VIN and registration, then reads and decodes the slot, prints the
        /// PDF, stores the VIN and registration, and clears the decoded entries. Printing depends
        /// on the decode and on the registration text, so this order must hold. An exception is
        /// swallowed, and if it comes before Clear the decoded entries stay behind.
        /// </summary>
        private void btnDownloadDTCSlot1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtSlot1VIN.Text = txtSlot1VIN.Text.ToUpper();
                txtSlot1Registration.Text = txtSlot1Registration.Text.ToUpper();
                if (appClass.isRNDIS)
                {
                    // RNDIS devices use the DoIPVCI reader and decoder. Others use
                    // DTC_save_blocks_used and DecodeDTCBlock.
                    DTC_save_blocks_used_DoIPVCI(1);
                    DecodeDTCBlock_DoIPVCI(1);
                }
                else
                {
                    DTC_save_blocks_used(1);
                    DecodeDTCBlock(1);
                }
                PrintDTCs(1);
                // The stored registration is the uppercased text, so a later lookup for this VIN
                // returns the uppercase form.
                SaveVehicleXML(txtSlot1VIN.Text, txtSlot1Registration.Text);
                appClass.dtcInfo[1].dtcData.Clear();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Picks the DoIPVCI erase for RNDIS devices and eraseDTC_trace otherwise, passing slot 1.
        /// </summary>
        private void btnEraseDTCSlot1_Click(object sender, RoutedEventArgs e)
        {
            if (appClass.isRNDIS)
            {
                eraseDTC_trace_DoIPVCI(1);
            }
            else
            {
                eraseDTC_trace(1);
            }
        }

        /// <summary>
        /// Same sequence as the slot 1 download handler, for slot 2.
        /// </summary>
        private void btnDownloadDTCSlot2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtSlot2VIN.Text = txtSlot2VIN.Text.ToUpper();
                txtSlot2Registration.Text = txtSlot2Registration.Text.ToUpper();
                if (appClass.isRNDIS)
                {
                    DTC_save_blocks_used_DoIPVCI(2);
                    DecodeDTCBlock_DoIPVCI(2);
                }
                else
                {
                    DTC_save_blocks_used(2);
                    DecodeDTCBlock(2);
                }
                PrintDTCs(2);
                SaveVehicleXML(txtSlot2VIN.Text, txtSlot2Registration.Text);
                appClass.dtcInfo[2].dtcData.Clear();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same choice of erase routine as the slot 1 handler, for slot 2.
        /// </summary>
        private void btnEraseDTCSlot2_Click(object sender, RoutedEventArgs e)
        {
            if (appClass.isRNDIS)
            {
                eraseDTC_trace_DoIPVCI(2);
            }
            else
            {
                eraseDTC_trace(2);
            }
        }
        
        /// <summary>
        /// Same sequence as the slot 1 download handler, for slot 3.
        /// </summary>
        private void btnDownloadDTCSlot3_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtSlot3VIN.Text = txtSlot3VIN.Text.ToUpper();
                txtSlot3Registration.Text = txtSlot3Registration.Text.ToUpper();
                if (appClass.isRNDIS)
                {
                    DTC_save_blocks_used_DoIPVCI(3);
                    DecodeDTCBlock_DoIPVCI(3);
                }
                else
                {
                    DTC_save_blocks_used(3);
                    DecodeDTCBlock(3);
                }
                PrintDTCs(3);
                SaveVehicleXML(txtSlot3VIN.Text, txtSlot3Registration.Text);
                appClass.dtcInfo[3].dtcData.Clear();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same choice of erase routine as the slot 1 handler, for slot 3.
        /// </summary>
        private void btnEraseDTCSlot3_Click(object sender, RoutedEventArgs e)
        {
            if (appClass.isRNDIS)
            {
                eraseDTC_trace_DoIPVCI(3);
            }
            else
            {
                eraseDTC_trace(3);
            }
        }

        /// <summary>
        /// Same sequence as the slot 1 download handler, for slot 4.
        /// </summary>
        private void btnDownloadDTCSlot4_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtSlot4VIN.Text = txtSlot4VIN.Text.ToUpper();
                txtSlot4Registration.Text = txtSlot4Registration.Text.ToUpper();
                if (appClass.isRNDIS)
                {
                    DTC_save_blocks_used_DoIPVCI(4);
                    DecodeDTCBlock_DoIPVCI(4);
                }
                else
                {
                    DTC_save_blocks_used(4);
                    DecodeDTCBlock(4);
                }
                PrintDTCs(4);
                SaveVehicleXML(txtSlot4VIN.Text, txtSlot4Registration.Text);
                appClass.dtcInfo[4].dtcData.Clear();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same choice of erase routine as the slot 1 handler, for slot 4.
        /// </summary>
        private void btnEraseDTCSlot4_Click(object sender, RoutedEventArgs e)
        {
            if (appClass.isRNDIS)
            {
                eraseDTC_trace_DoIPVCI(4);
            }
            else
            {
                eraseDTC_trace(4);
            }
        }

        /// <summary>
        /// Same sequence as the slot 1 download handler, for slot 5.
        /// </summary>
        private void btnDownloadDTCSlot5_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                txtSlot5VIN.Text = txtSlot5VIN.Text.ToUpper();
                txtSlot5Registration.Text = txtSlot5Registration.Text.ToUpper();
                if (appClass.isRNDIS)
                {
                    DTC_save_blocks_used_DoIPVCI(5);
                    DecodeDTCBlock_DoIPVCI(5);
                }
                else
                {
                    DTC_save_blocks_used(5);
                    DecodeDTCBlock(5);
                }
                PrintDTCs(5);
                SaveVehicleXML(txtSlot5VIN.Text, txtSlot5Registration.Text);
                appClass.dtcInfo[5].dtcData.Clear();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same choice of erase routine as the slot 1 handler, for slot 5.
        /// </summary>
        private void btnEraseDTCSlot5_Click(object sender, RoutedEventArgs e)
        {
            if (appClass.isRNDIS)
            {
                eraseDTC_trace_DoIPVCI(5);
            }
            else
            {
                eraseDTC_trace(5);
            }
        }

        /// <summary>
        /// Reloads the slots only when isDTCPrintout is set. It first resets every slot's controls,
        /// then calls the reader that matches the device type as if handling an event, with a null
        /// argument.
        /// </summary>
        private void tabDTC_GotFocus(object sender, RoutedEventArgs e)
        {
            if (appClass.isDTCPrintout)
            {
                ClearDTCInfo();
                lblDTCInformation.Content = res_man.GetString("TXT_READING_DTC_INFO", cul);
                if (appClass.isRNDIS)
                    Read_DTC_save_blocks_used_DoIPVCI(this, null);
                else
                    Read_DTC_save_blocks_used(this, null);
                // The "reading" text is cleared once the reader returns, so it only shows while
                // the reader runs.
                lblDTCInformation.Content = string.Empty;
            }
        }
        /// <summary>
        /// Disables both buttons of every slot and blanks its date and VIN. A registration box is
        /// emptied only if it was already read-only before it is made read-only and disabled. So
        /// text typed into an editable box survives the first clear and is wiped by the second.
        /// </summary>
        private void ClearDTCInfo()
        {
            lblDTCInformation.Content = string.Empty;
            btnEraseDTCSlot1.IsEnabled = false;
            btnDownloadDTCSlot1.IsEnabled = false;
            txtSlot1Date.Text = string.Empty;
            if (txtSlot1Registration.IsReadOnly)
            {
                txtSlot1Registration.Text = string.Empty;
            }
            txtSlot1Registration.IsReadOnly = true;
            txtSlot1Registration.IsEnabled = false;
            txtSlot1VIN.Text = string.Empty;

            btnEraseDTCSlot2.IsEnabled = false;
            btnDownloadDTCSlot2.IsEnabled = false;
            txtSlot2Date.Text = string.Empty;
            if (txtSlot2Registration.IsReadOnly)
            {
                txtSlot2Registration.Text = string.Empty;
            }
            txtSlot2Registration.IsReadOnly = true;
            txtSlot2Registration.IsEnabled = false;
            txtSlot2VIN.Text = string.Empty;

            btnEraseDTCSlot3.IsEnabled = false;
            btnDownloadDTCSlot3.IsEnabled = false;
            txtSlot3Date.Text = string.Empty;
            if (txtSlot3Registration.IsReadOnly)
            {
                txtSlot3Registration.Text = string.Empty;
            }
            txtSlot3Registration.IsReadOnly = true;
            txtSlot3Registration.IsEnabled = false;
            txtSlot3VIN.Text = string.Empty;

            btnEraseDTCSlot4.IsEnabled = false;
            btnDownloadDTCSlot4.IsEnabled = false;
            txtSlot4Date.Text = string.Empty;
            if (txtSlot4Registration.IsReadOnly)
            {
                txtSlot4Registration.Text = string.Empty;
            }
            txtSlot4Registration.IsReadOnly = true;
            txtSlot4Registration.IsEnabled = false;
            txtSlot4VIN.Text = string.Empty;

            btnEraseDTCSlot5.IsEnabled = false;
            btnDownloadDTCSlot5.IsEnabled = false;
            txtSlot5Date.Text = string.Empty;
            if (txtSlot5Registration.IsReadOnly)
            {
                txtSlot5Registration.Text = string.Empty;
            }
            txtSlot5Registration.IsReadOnly = true;
            txtSlot5Registration.IsEnabled = false;
            txtSlot5VIN.Text = string.Empty;
        }

        /// <summary>
        /// LostFocus also fires when focus moves between controls inside the tab. The IsSelected
        /// check clears the slots only when another tab has been chosen. The sender must be a
        /// TabItem or the cast throws.
        /// </summary>
        private void tabDTC_LostFocus(object sender, RoutedEventArgs e)
        {
            TabItem ti = (TabItem)sender;
            if (!ti.IsSelected)
            {
                ClearDTCInfo();
            }
        }
    }
}
