/*
 * Reads an application software name from a connected device and from the first record of a
 * firmware hex file, writes that name and related data into the EEPROM of an FT232R USB interface,
 * then cycles its USB port so the device re-enumerates. Each FTDI routine follows the same order
 * of calls: count devices, fill a device list of that size, pick an entry through
 * CheckFtdiDeviceList, open it by serial number, and only then read, change and write the EEPROM.
 * ApplicationSwName is the shared state: GetApplicationSwFromS19 sets it, and
 * GetFTDI_EEPROM_DeviceInfo(false) later writes it as the EEPROM Description. appClass supplies
 * the application name, serial number and device ID that SetFTDI and SetFTDISilent use. The same
 * partial class also downloads and erases session feedback data, rotates banner adverts fetched
 * from the web service, and shows the language read from the registry, with status text sent
 * through UpdateInfoWindowText and control updates posted through the Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Web;
using System.Resources;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Media;

namespace SelteRio
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Returns true only when the native call reports 0 and no exception occurs. On success it
        /// decodes the buffer filled by the native call as ASCII into a local string, leaving out
        /// the last byte of the reported length. Any exception, including one from a length of
        /// zero, which makes the array size -1 and throws OverflowException, results in false.
        /// </summary>
        private Boolean GetDACANApplicationSW()
        {
            Boolean Result = false;
            try
            {
                 String CurrAppSw = "N/A";

                 // The fixed statements pin the static AppSw and AppSwLength arrays so the garbage
                 // collector cannot move them while the native code writes through the two
                 // pointers.
                 unsafe
                 {
                     fixed (byte* pAppSw = Window1.AppSw)
                     fixed (byte* pAppSwLenght = Window1.AppSwLength)
                     {
                         Int32 iRetVal;

                         iRetVal = DACommsWrapper._GetDavinaAppSw(pAppSw, pAppSwLenght);

                         if (0 == iRetVal)
                         {
                             // The length byte counts one byte more than the text kept. For
                             // example, a reported length of 9 copies and decodes 8 bytes.
                             byte[] temp = new byte[Window1.AppSwLength[0] - 1]; 
                             Array.Copy(Window1.AppSw, temp, Window1.AppSwLength[0] - 1);
                             CurrAppSw = Encoding.ASCII.GetString(temp);
                             Result = true;
                         }
                     }
                 }
            }
            catch(Exception ex)
            {
                // The exception text is held only in a local; the method reports failure through
                // its return value.
                String exc = ex.Message;
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Opens the file named by FirmwareName with the HexFile utility and reads only its first
        /// data record. If that record begins with the DA_APP_SW marker followed by a NUL, the text
        /// after the marker becomes the name; otherwise the whole decoded record does. The result
        /// is stored in ApplicationSwName and returned. If FirmwareName is null or empty, the field
        /// keeps its previous value. Any exception is swallowed, and the method returns whatever
        /// the field held at that moment.
        /// </summary>
        private String GetApplicationSwFromS19()
        {
          try
          {
          if (!String.IsNullOrEmpty(this.FirmwareName))
          {
          if(!String.IsNullOrEmpty(this.FirmwareInfo.S19AppSwAddress))
          {

          }

          // Reset before the file is opened so that a failed open or an empty file leaves "N/A"
          // rather than a name from an earlier call.
          this.ApplicationSwName = "N/A";

          ZENBERA.Utility.HexFile HexFile = ZENBERA.Utility.HexFile.Create(this.FirmwareName);

          if (null != HexFile)
          {
          if(HexFile.OpenHexFile(this.FirmwareName))
          {
          UInt32 Address = 0;
          // This allocation is only an initial value; GetHexData replaces pData through its out
          // parameter.
          var pData = new byte[500];
          Byte type;

          String appSwFromS19 = "N/A";
          int count = 0;

          // The loop body breaks on the first record, so at most one record is ever read. If the
          // file has no records, appSwFromS19 stays "N/A".
          while (HexFile.GetHexData(out Address, out pData, out type))
          {
          count = count + 1;
          if (count == 1)
          {
          // The whole record payload is decoded, including any NUL padding after the text.
          appSwFromS19 = Encoding.ASCII.GetString(pData);

          // The marker includes its terminating NUL. For example, a record "DA_APP_SW\0ABC\0\0"
          // starts with the 10-character marker, the remainder is "ABC\0\0", and removing the NULs
          // gives "ABC".
          String s = "DA_APP_SW" + '\0';
          if (appSwFromS19.StartsWith(s))
          {
          var tempstr = String.Empty;
          tempstr = (appSwFromS19.Substring(s.Length));
          // Every NUL is removed, not only trailing ones, so NULs inside the name would also
          // disappear.
          tempstr = tempstr.Replace("\0", "");

          appSwFromS19 = tempstr;
          }
          break;
          }
          }

          // The file is closed before the name is reported and stored.
          HexFile.CloseHexFile();
          HexFile = null;

          UpdateInfoWindowText("S19 Application S/W Name = " + appSwFromS19 + "\r\n");

          this.ApplicationSwName = appSwFromS19;

          }
          else
          {
          // On an open failure ApplicationSwName stays at the "N/A" set above, and that value is
          // returned.
          UpdateInfoWindowText("Failed to Open S19 File");
          }
          }
          }
          else
          {
          }

          }
          catch
          { }

          // On every path this returns the field, not a local, so callers and later EEPROM writes
          // see the same value.
          return this.ApplicationSwName;

        }

        /// <summary>
        /// Runs on the UI thread, so the S19 read completes before the button is re-enabled. The
        /// name found is left in ApplicationSwName for the EEPROM write started by button4.
        /// </summary>
        private void button1_Click_1(object sender, RoutedEventArgs e)
        {
          textBox1.Clear();
          string appName = GetApplicationAss();
          button1.IsEnabled = false;
          GetApplicationSwFromS19();
          button1.IsEnabled = true;
      
        }
      
        /// <summary>
        /// A new BackgroundWorker is created on each click and runs the EEPROM write mode of
        /// GetFTDI_EEPROM_DeviceInfo off the UI thread. Repeated clicks can therefore start
        /// overlapping workers.
        /// </summary>
        private void button4_Click_1(object sender, RoutedEventArgs e)
        {
          BackgroundWorker BgWorker = new BackgroundWorker();

          BgWorker.DoWork += new DoWorkEventHandler(writeBgWorker_DoWork);
          BgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(writeBgWorker_RunWorkerCompleted);

          BgWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The completion handler takes no action; all results are reported from inside the worker.
        /// </summary>
        private void writeBgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// false selects write mode, which stores ApplicationSwName as the FT232R EEPROM
        /// Description.
        /// </summary>
        private void writeBgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            GetFTDI_EEPROM_DeviceInfo(false);
        }

        /// <summary>
        /// GetInfo selects between two modes. With true it reports the device count, then opens and
        /// reads the matched FT232R EEPROM and closes the device without changing anything. With
        /// false it reads the EEPROM, replaces only Description with ApplicationSwName and writes
        /// the structure back. Most progress messages are shown only when GetInfo is true, but read
        /// and write failures are always shown.
        /// </summary>
        private void GetFTDI_EEPROM_DeviceInfo(bool GetInfo)
        {
            uint numDevices = 0;
            FTD2XX_NET.FTDI.FT_STATUS ftStatus = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;
            // One FTDI object is used for the count, the list, the open and the EEPROM calls, so
            // the device it opens must be closed on each exit after the open.
            FTD2XX_NET.FTDI myFtdiDevice = new FTD2XX_NET.FTDI();

            // The count determines the size of the device list array below.
            ftStatus = myFtdiDevice.GetNumberOfDevices(ref numDevices);

            // Check status
            if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                //only display num devices if caller = GetInfo
                if (GetInfo)
                {
                    UpdateInfoWindowText("Number of FTDI devices: " + numDevices.ToString() + "\r\n");

                    // Writes an empty string, so the window text gains no visible content from
                    // this call.
                    UpdateInfoWindowText("");
                }
            }
            else
            {
                if (GetInfo)
                {
                    UpdateInfoWindowText("Failed to get number of devices (error " + ftStatus.ToString() + ")\r\n");
                }

                // No device has been opened yet, so returning here needs no Close.
                return;
            }
            if (numDevices == 0)
            {
                if (GetInfo)
                {
                    UpdateInfoWindowText("Failed to get number of devices (error " + ftStatus.ToString() + ")\r\n");
                }
            }
            else
            {
                // The array must have exactly numDevices entries for GetDeviceList to fill it.
                FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(deviceList);

                //check if its our device you want to configure.
                uint index = CheckFtdiDeviceList(deviceList, numDevices);

                // CheckFtdiDeviceList returns an index into the list. Any value not below
                // numDevices is treated as no matching device, and the method goes straight to
                // Close.
                if (index < numDevices)
                {
                    //then create a ftdi device
                    ftStatus = myFtdiDevice.OpenBySerialNumber(deviceList[index].SerialNumber);

                    // The device is not open after a failed open, so this return skips Close.
                    if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        if (GetInfo)
                        {
                            UpdateInfoWindowText("Failed to open device (error " + ftStatus.ToString() + ")\r\n");
                        }
                        return;
                    }
                    // Only the FT232R type is read or written. Any other device type falls through
                    // to the Close at the end of the method.
                    if (deviceList[index].Type == FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
                    {
                        FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE ft232REEData = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();
                        try
                        {
                            // The structure is filled by the read, so every field other than
                            // Description is later written back exactly as it was read.
                            ftStatus = myFtdiDevice.ReadFT232REEPROM(ft232REEData);
                        }
                        catch (FTD2XX_NET.FTDI.FT_EXCEPTION)
                        {
                            UpdateInfoWindowText("Exception thrown when calling ReadFT232REEPROM\r\n");
                        }

                        // This is shown in both modes, and the device is closed before returning.
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            UpdateInfoWindowText("Failed to read device EEPROM (error " + ftStatus.ToString() + ")\r\n");

                            myFtdiDevice.Close();
                            return;
                        }

                        // In info mode the read serves only as a check that the EEPROM is
                        // readable; nothing from it is displayed, and the device is closed here.
                        if (GetInfo)
                        {
                            myFtdiDevice.Close();
                            return;
                        }

                        //Update FT232R EEPROM
                        if (GetInfo == false)
                        {
                            // Only the Description field is replaced; serial number and all other
                            // settings come from the read above.
                            ft232REEData.Description = ApplicationSwName;
                        }

                        try
                        {
                            if (GetInfo == false)
                            {
                                // Status strings are looked up in the resource manager for the
                                // current culture, so the text shown depends on cul.
                                UpdateInfoWindowText(res_man.GetString("TXT_WRITING_TO_DEVICE_EEPROM", cul));
                                ftStatus = myFtdiDevice.WriteFT232REEPROM(ft232REEData);
                                if (ftStatus == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_OK", cul) + "\r\n\n");
                                }
                                else { UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n\n"); }

                            }

                        }
                        catch (FTD2XX_NET.FTDI.FT_EXCEPTION)
                        {
                            UpdateInfoWindowText("Exception thrown when calling WriteFT232REEPROM\r\n");
                        }

                        // A failed write is reported a second time with the status code, and the
                        // device is closed before returning.
                        if (ftStatus != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            UpdateInfoWindowText("Failed to write device EEPROM (error " + ftStatus.ToString() + ")\r\n");

                            myFtdiDevice.Close();
                            return;
                        }
                    }
                }
                // Reached when the device type is not FT232R, after a successful write, or when no
                // list entry matched.
                myFtdiDevice.Close();
            }
        }

        //Program FTDI eeprom
        private int SetFTDI(int AppVersion)
        {
            // Programs the matched FT232R device and returns 0 on full success or a negative code
            // naming the step that failed. The codes are: -15 when the count fails or is zero; -14
            // when the list fails; -17 when no entry matches; -13 when the open fails; -12 when
            // the type is not FT232R; -11 when the first read fails; -10 when the write fails; -9
            // when the re-read fails; -8 when the strings do not match; -7 when the user area size
            // fails; -6 when the user area read fails; -5 when the user area write fails; -4 when
            // the read back fails; -3 when the read back bytes differ; -2 when the port cycle
            // fails; -16 for any exception.
            int retVal = -1;
            FTD2XX_NET.FTDI FT232RDevice = null;

            try
            {
                //Find all the FTDI devices and update the eeprom
                uint numDevices = 0;
                FTD2XX_NET.FTDI.FT_STATUS status = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

                // The device object is created inside the try so that the finally block closes it
                // on every exit once it exists.
                FT232RDevice = new FTD2XX_NET.FTDI();

                //Get number of available FTDI devices
                status = FT232RDevice.GetNumberOfDevices(ref numDevices);
                // Zero devices and a failed count both lead to -15.
                if ((status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK) && (numDevices > 0x00))
                {
                    FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];

                    //populate device list
                    status = FT232RDevice.GetDeviceList(deviceList);
                    if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        //In this program, we check if our device is avaliable.
                        uint FtdiDevice = CheckFtdiDeviceList(deviceList, numDevices);
                        // An index not below numDevices means CheckFtdiDeviceList found no match,
                        // which gives -17.
                        if (FtdiDevice < numDevices)
                        {
                            //then create a ftdi device - open number
                            status = FT232RDevice.OpenBySerialNumber(deviceList[FtdiDevice].SerialNumber);
                            if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            {
                                //Set the EEPROM contents.
                                if (deviceList[FtdiDevice].Type == FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
                                {
                                    // The existing EEPROM contents are read first, so only
                                    // Description and SerialNumber change in the write below.
                                    FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE ee232RData = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();

                                    status = FT232RDevice.ReadFT232REEPROM(ee232RData);
                                    if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_WRITING_TO_DEVICE_EEPROM", cul) + "\n\n");

                                        // The description and serial number written to the EEPROM
                                        // are taken from appClass.
                                        ee232RData.Description = appClass.Application;
                                        ee232RData.SerialNumber = appClass.SerialNumber;

                                        status = FT232RDevice.WriteFT232REEPROM(ee232RData);

                                        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                            retVal = -10;
                                        else
                                        {
                                            // The structure is read again after the write so the
                                            // stored strings can be compared with what was
                                            // intended.
                                            status = FT232RDevice.ReadFT232REEPROM(ee232RData);
                                            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                retVal = -9;
                                            else
                                            {
                                                // The comparison is exact and case-sensitive. For
                                                // example, if the device stores a shortened or
                                                // altered string, this gives -8 and the user area is
                                                // never touched.
                                                if (ee232RData.Description == appClass.Application && ee232RData.SerialNumber == appClass.SerialNumber)
                                                {
                                                    uint BytesToRead = 0;
                                                    // The user area size is queried after the string
                                                    // write, and both user area buffers are sized from
                                                    // it.
                                                    status = FT232RDevice.EEUserAreaSize(ref BytesToRead);
                                                    if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                        retVal = -7;
                                                    else
                                                    {
                                                        //Create buffer to hold user area
                                                        byte[] readbuffer = new byte[BytesToRead];

                                                        //Clear buffer for safety
                                                        Array.Clear(readbuffer, 0, readbuffer.Length);

                                                        //Read eeprom user area.
                                                        status = FT232RDevice.EEReadUserArea(readbuffer, ref BytesToRead);
                                                        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                            retVal = -6;
                                                        else
                                                        {
                                                            // For seven listed application names, a 20-byte
                                                            // block is fetched from the web service by device ID
                                                            // and application. For any other name j2534 stays
                                                            // null and bytes 4 to 23 are written as zeros.
                                                            bool bGetj2534 = false;
                                                            byte[] j2534 = null;

                                                            if ((appClass.Application == "DAVINA2") || (appClass.Application == "DAVINA2_CN") || (appClass.Application == "ZENBERA DONGLE") || (appClass.Application == "JLR_VCI") ||
                                                                (appClass.Application == "AL_DONGLE") || (appClass.Application == "DA_EECM_VCI") || (appClass.Application == "ACTIA_VCI"))
                                                            {
                                                                j2534 = _WebService.J2534(appClass.DeviceID, appClass.Application);
                                                                bGetj2534 = true;
                                                            }

                                                            // Unlike SetFTDISilent, this builds the user area
                                                            // from zeros instead of the bytes just read. Any
                                                            // earlier contents beyond the fields set below are
                                                            // therefore erased.
                                                            byte[] writebuffer = new byte[BytesToRead];

                                                            //Clear buffer for safety
                                                            Array.Clear(writebuffer, 0, writebuffer.Length);

                                                            int val = AppVersion;
                                                            // The version is stored big-endian, and masking
                                                            // keeps each value within byte range for
                                                            // Convert.ToByte. For example, AppVersion 515
                                                            // (0x0203) gives byte 0 = 0x02 and byte 1 = 0x03.
                                                            // Byte 3 is always left as 0.
                                                            writebuffer[0] = Convert.ToByte((val >> 8) & 0xFF);
                                                            writebuffer[1] = Convert.ToByte(val & 0xFF);

                                                            if (appClass.isValidationBuild)
                                                            {
                                                                writebuffer[2] = 0x56;  //V
                                                            }

                                                            // Array.Copy needs at least 20 bytes in j2534 and at
                                                            // least 24 bytes in the user area. With fewer it
                                                            // throws, and the outer catch turns that into -16.
                                                            if (bGetj2534 && j2534 != null)
                                                            {
                                                                Array.Copy(j2534, 0, writebuffer, 4, 20);
                                                            }

                                                            //write user area to eeprom
                                                            status = FT232RDevice.EEWriteUserArea(writebuffer);
                                                            // Before the port is cycled, success requires both
                                                            // this write status and the byte-for-byte comparison
                                                            // after the read back.
                                                            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                                retVal = -5;
                                                            else
                                                            {
                                                                //Clear buffer for safety
                                                                Array.Clear(readbuffer, 0, readbuffer.Length);

                                                                //Read back eeprom user area.
                                                                status = FT232RDevice.EEReadUserArea(readbuffer, ref BytesToRead);
                                                                // The same readbuffer is reused for the read back
                                                                // after being cleared, so no bytes from the first
                                                                // read can remain in it.
                                                                if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                                    retVal = -4;
                                                                else
                                                                {
                                                                    //check eeprom to make sure its updated correctly.
                                                                    if (Enumerable.SequenceEqual(readbuffer, writebuffer))
                                                                    {
                                                                        // Reached only when every byte read back equals the
                                                                        // bytes written.
                                                                        UpdateInfoWindowText(res_man.GetString("TXT_OK", cul) + "\r\n");

                                                                        // The progress bar belongs to the UI thread, so its
                                                                        // reset is queued through the Dispatcher at
                                                                        // Background priority instead of being set directly.
                                                                        Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                                                        (System.Threading.SendOrPostCallback)((e) =>
                                                                        {
                                                                            progressBar1.Value = 0;
                                                                        }), null);

                                                                        // The window is cleared and DoEvents is called
                                                                        // before the success and restart text is written.
                                                                        ClearInfoWindowText();
                                                                        DoEvents();
                                                                        UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_UPDATE_SUCCESS", cul) + "\r\n\n" + res_man.GetString("TXT_DEVICE_RESTART", cul));
                                                                        Thread.Sleep(2000);//just wait a couple of secs before reseting device.

                                                                        // Cycling the port makes the device leave and
                                                                        // re-enumerate on the USB bus, which is why the
                                                                        // restart message and the 2-second wait come first.
                                                                        status = FT232RDevice.CyclePort();
                                                                        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                                                                            retVal = -2;
                                                                        else
                                                                        {
                                                                            UpdateInfoWindowText(res_man.GetString("TXT_OK", cul) + "\r\n");
                                                                            // 0 is assigned only here, after the port cycle also
                                                                            // succeeds.
                                                                            retVal = 0;
                                                                        }
                                                                    }
                                                                    else
                                                                        retVal = -3;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // -8 means the description or serial number read
                                                    // back differs from the appClass values.
                                                    retVal = -8;
                                                }
                                            }
                                        }
                                    }
                                    else
                                        retVal = -11;
                                }
                                else
                                    retVal = -12;
                            }
                            else
                                retVal = -13;
                        }
                        else
                            retVal = -17;
                    }
                    else
                        retVal = -14;
                }
                else
                    retVal = -15;
            }
            catch (System.Exception)
            {
                // Any exception maps to -16. The finally block below still closes the device.
                retVal = -16;
            }
            finally
            {
                // The null check covers an exception thrown before the object is created. Close
                // also runs on the success path.
                if (null != FT232RDevice)
                    FT232RDevice.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Writes appClass.Application as the FT232R Description and, when isWrite is true, updates
        /// the version, validation marker and the optional 20-byte block in the user area. All
        /// other user area bytes keep the values just read, and failures in those steps are not
        /// reported to the user. It returns false on the early exits for a failed count, zero
        /// devices, a failed list, a failed open, a failed EEPROM read, or a failed status after
        /// the user area step. Otherwise it goes on to cycle the port.
        /// </summary>
        private bool SetFTDISilent(string AppName, int AppVersion, bool isWrite)
        {
            bool bRetVal = false;

            uint numDevices = 0;
            FTD2XX_NET.FTDI.FT_STATUS status = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            // Created before the try, so the finally block always has an object to close.
            FTD2XX_NET.FTDI FT232RDevice = new FTD2XX_NET.FTDI();

            try
            {
                //Get number of available FTDI devices
                status = FT232RDevice.GetNumberOfDevices(ref numDevices);
                // Returning from inside the try still runs the finally block, which closes the
                // device.
                if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return bRetVal;
                }

                // Zero devices is treated the same as a failed count.
                if (numDevices == 0x00)
                {
                    return bRetVal;
                }

                //If we get here, then we have some FTDI device connected

                //Create a new device list
                FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];

                //populate device list
                status = FT232RDevice.GetDeviceList(deviceList);
                // A failed list query returns false through the else branch below.
                if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    //In this program, we check if our device is avaliable.
                    uint FtdiDevice = CheckFtdiDeviceList(deviceList, numDevices);
                    if (FtdiDevice < numDevices)
                    {
                        //then create a ftdi device - open number
                        status = FT232RDevice.OpenBySerialNumber(deviceList[FtdiDevice].SerialNumber);
                        // Return value false: no device was opened.
                        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            return bRetVal;
                        }

                        //Set the EEPROM contents.
                        if (deviceList[FtdiDevice].Type == FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R)
                        {
                            // Reading first means the write below changes only Description and
                            // keeps the other EEPROM fields.
                            FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE ee232RData = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();

                            try
                            {
                                // An FT_EXCEPTION from the read is swallowed. The status check
                                // below then decides whether to continue.
                                status = FT232RDevice.ReadFT232REEPROM(ee232RData);
                            }
                            catch (FTD2XX_NET.FTDI.FT_EXCEPTION)
                            {
                            }
                            // Close runs here and again in finally; both calls act on the same
                            // object.
                            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            {
                                FT232RDevice.Close();
                                return bRetVal;
                            }

                            // Only Description changes; unlike SetFTDI, the serial number is not
                            // rewritten.
                            ee232RData.Description = appClass.Application;

                            try
                            {
                                // An exception from the write is swallowed, and this status is
                                // replaced by the user area calls below.
                                status = FT232RDevice.WriteFT232REEPROM(ee232RData);
                            }
                            catch (FTD2XX_NET.FTDI.FT_EXCEPTION)
                            { }

                            try
                            {
                                //update user eeprom area
                                uint BytesToRead = 0;
                                // The buffer size comes from this call, so a size of 0 gives an
                                // empty buffer, and the index accesses just below then throw into
                                // the catch at the end of this block.
                                FT232RDevice.EEUserAreaSize(ref BytesToRead);//get user eeprom size

                                //Create buffer to hold user area
                                byte[] readbuffer = new byte[BytesToRead];

                                // The current user area is read into readbuffer, so any later
                                // write keeps every byte that is not explicitly changed.
                                status = FT232RDevice.EEReadUserArea(readbuffer, ref BytesToRead);

                                // The first two user area bytes, which hold the stored version,
                                // are copied into a local array before any change is made.
                                byte[] validation = new byte[2];
                                validation[0] = readbuffer[0];
                                validation[1] = readbuffer[1];

                                bool bGetj2534 = false;
                                // Starts as 20 zero bytes, and is replaced by the service result
                                // only for three listed application names. Without a service call,
                                // a copy below would write zeros into bytes 4 to 23, but bGetj2534
                                // stays false in that case and prevents the copy.
                                byte[] j2534 = new byte[20];
                                if ((appClass.Application == "DAVINA2") || (appClass.Application == "DAVINA2_CN") || (appClass.Application == "ZENBERA DONGLE"))
                                {
                                    j2534 = _WebService.J2534(appClass.DeviceID, appClass.Application);
                                    bGetj2534 = true;
                                }


                                // With isWrite false, the user area is only read and then read
                                // again, and is never written.
                                if (isWrite)
                                {
                                    int val = AppVersion;
                                    // The version is stored big-endian in bytes 0 and 1; for
                                    // versions up to 255 byte 0 is cleared. Example: AppVersion 7
                                    // over stored 0x01 0x02 gives 0x00 0x07; AppVersion 0x0105
                                    // gives 0x01 0x05.
                                    if (val > 0xFF)
                                    {
                                        readbuffer[0] = Convert.ToByte((val >> 8) & 0xFF);
                                        readbuffer[1] = Convert.ToByte(val & 0xFF);
                                    }
                                    else
                                    {
                                        readbuffer[0] = 0;
                                        readbuffer[1] = Convert.ToByte(val);
                                    }

                                    // The marker goes in byte 2, next to the two version bytes;
                                    // byte 3 is not changed.
                                    if (appClass.isValidationBuild)
                                    {
                                        readbuffer[2] = 0x56;  //V
                                    }

                                    // A service result shorter than 20 bytes makes Array.Copy
                                    // throw, and the catch just below skips the write.
                                    if (bGetj2534)
                                    {
                                        Array.Copy(j2534, 0, readbuffer, 4, 20);
                                    }
                                    
                                    //write user area to eeprom
                                    status = FT232RDevice.EEWriteUserArea(readbuffer);
                                }

                                // The read back goes into a separate buffer and its contents are
                                // not compared. Only its status reaches the check below.
                                byte[] buffer = new byte[BytesToRead];

                                //Read back eeprom user area.
                                status = FT232RDevice.EEReadUserArea(buffer, ref BytesToRead);
                            }
                            catch (System.Exception expt)
                            {
                                // The exception text is held in a local only. status keeps the
                                // value from the last call that completed.
                                string exStr = expt.Message;
                            }

                            // Whatever status the user area step left decides between returning
                            // false here and going on to the port cycle.
                            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                            {
                                FT232RDevice.Close();
                                return bRetVal;
                            }
                        }
                    }
                }
                else
                {
                    return bRetVal;
                }

                // The progress bar reset is posted to the UI thread, because this method may run
                // off it.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (System.Threading.SendOrPostCallback)((e) =>
                {
                    progressBar1.Value = 0;
                }), null);

                ClearInfoWindowText();
                DoEvents();
                // The 2-second pause comes before the port cycle, so the cleared window is shown
                // before the device disconnects.
                Thread.Sleep(2000);//just wait a couple of secs before reseting device.

                // The port cycle makes the device re-enumerate so the new EEPROM values are read.
                // Its status does not change the return value.
                status = FT232RDevice.CyclePort();

                // Closed explicitly here, and then again by the finally block.
                FT232RDevice.Close();
            }
            catch (System.Exception ex)
            {
                string exStr = ex.Message;
            }
            finally
            {
                if (null != FT232RDevice)
                    FT232RDevice.Close();
            }

            // Reached after the finally block whenever no early return was taken.
            bRetVal = true;

            return bRetVal;
        }

        /// <summary>
        /// Finds and opens the matched FTDI device, shows the update success and restart message,
        /// then cycles its USB port. Returns false if the count fails, no device is present, the
        /// list query fails, the open fails, or an exception occurs; otherwise it returns true.
        /// </summary>
        private bool CycleUSBPort()
        {
            bool retVal = false;

            uint numDevices = 0;
            FTD2XX_NET.FTDI.FT_STATUS status = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            FTD2XX_NET.FTDI FT232RDevice = new FTD2XX_NET.FTDI();

            try
            {
                //Get number of available FTDI devices
                status = FT232RDevice.GetNumberOfDevices(ref numDevices);
                // The finally block closes the device on this and the other early returns.
                if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    return retVal;

                if (numDevices == 0x00)
                    return retVal;

                //Create a new device list
                FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];

                //populate device list
                status = FT232RDevice.GetDeviceList(deviceList);
                if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    //Get the available FTDI devices
                    uint FtdiDevice = CheckFtdiDeviceList(deviceList, numDevices);
                    if (FtdiDevice < numDevices)
                    {
                        // The open is attempted only for a non-null list entry. If the entry is
                        // null, status still holds the list result, and that is what the check
                        // below tests.
                        if(deviceList[FtdiDevice] != null)
                            status = FT232RDevice.OpenBySerialNumber(deviceList[FtdiDevice].SerialNumber);

                        if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                        {
                            return retVal;
                        }
                    }
                }
                else
                {
                    return retVal;
                }

                // The progress bar reset is marshalled to the UI thread before the window is
                // cleared and the restart message is shown.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                (System.Threading.SendOrPostCallback)((e) =>
                {
                    progressBar1.Value = 0;
                }), null);

                ClearInfoWindowText();

                DoEvents();

                UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_UPDATE_SUCCESS", cul) + "\r\n\n" + res_man.GetString("TXT_DEVICE_RESTART", cul));

                // Unlike SetFTDI, there is no 2-second pause before the port is cycled.
                status = FT232RDevice.CyclePort();
             
                // Set once the port cycle call returns without throwing; its status does not enter
                // the result.
                retVal = true;
            }
            catch (System.Exception ex)
            {
                string exStr = ex.Message;
                // Any exception makes the result false. The finally block still closes the device.
                retVal = false;
            }
            finally
            {
                if (null != FT232RDevice)
                    FT232RDevice.Close();
            }
            return retVal;
        }

        /// <summary>
        /// Finds, opens and cycles the matched FTDI device with no user interface updates. There is
        /// no exception handler, so an exception from the FTDI calls reaches the caller. Returns
        /// true when the list query succeeds and either no device matches or the matched device
        /// opens; its cycle status is not checked.
        /// </summary>
        private bool CyclePort()
        {
            bool retVal = false;

            uint numDevices = 0;
            FTD2XX_NET.FTDI.FT_STATUS status = FTD2XX_NET.FTDI.FT_STATUS.FT_OK;

            FTD2XX_NET.FTDI FT232RDevice = new FTD2XX_NET.FTDI();

            //Get number of available FTDI devices
            status = FT232RDevice.GetNumberOfDevices(ref numDevices);
            // Nothing has been opened yet, so these early returns need no Close.
            if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                return retVal;

            if (numDevices == 0x00)
                return retVal;

            //if we get here, then we have some FTDI device connected

            //Create a new device list
            FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];

            //populate device list
            status = FT232RDevice.GetDeviceList(deviceList);//take device list and write to the device list array
            if (status == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
            {
                //In this program, we check if our device is avaliable.
                uint FtdiDevice = CheckFtdiDeviceList(deviceList, numDevices);//the device list we just read.
                if (FtdiDevice < numDevices)
                {
                    //then create a ftdi device - open number
                    status = FT232RDevice.OpenBySerialNumber(deviceList[FtdiDevice].SerialNumber);
                    if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        return retVal;
                    }

                    // Cycling the port makes the device drop off and re-enumerate on the USB bus.
                    status = FT232RDevice.CyclePort();
                    
                }

            }
            else
            {
                return retVal;
            }

            // Reached after a cycle, or when no list entry matched.
            FT232RDevice.Close();

            retVal = true;

            return retVal;
        }

        /// <summary>
        /// Starts a new BackgroundWorker that runs GetFTDI_EEPROM_DeviceInfo in info mode, which
        /// reads the EEPROM without writing.
        /// </summary>
        private void button5_Click(object sender, RoutedEventArgs e)
        {
            BackgroundWorker BgWorker = new BackgroundWorker();

            BgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgWorker_RunWorkerCompleted);
            BgWorker.DoWork += new DoWorkEventHandler(BgWorker_DoWork);

            BgWorker.RunWorkerAsync();
        }

        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // true selects info mode, so the device count and any failures are reported and
            // nothing is written.
            GetFTDI_EEPROM_DeviceInfo(true);
        }

        /// <summary>
        /// The completion handler takes no action; results are shown from inside the worker.
        /// </summary>
        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// This click handler has an empty body.
        /// </summary>
        protected void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs on a worker thread, so every change to a control is posted through the Dispatcher
        /// at Send priority. If GetSession succeeds with a session number above zero, the method
        /// erases the session, fetches the platform XML from the web service, decodes its leading
        /// hex part and flashes it through FlashPlatformXML. The wait text and progress bar are
        /// then hidden, the form is re-enabled, and isSendingFeedback is cleared.
        /// </summary>
        private void BworkerThread512SessionData_DoWork(object sender, DoWorkEventArgs e)
        {

            try
            {

                this.Dispatcher.BeginInvoke(DispatcherPriority.Send,

                                            (System.Threading.SendOrPostCallback)((y) =>
                                            {
                                                txtBlockHome.Text = "\nPlease wait - Downloading session feedback data, do not disconnect your device...";
                                            }), null);

                Int64 iSessionNumber = 0;
                int iIterations = 0;
                Boolean retVal = false;

                // GetSession fills iSessionNumber through its ref parameter; a value of 0 or below
                // skips erasing and flashing.
                retVal = GetSession(ref iSessionNumber);

                iIterations = 0;

                if (retVal && iSessionNumber > 0)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send,

                                               (System.Threading.SendOrPostCallback)((y) =>
                                               {
                                                   txtBlockHome.Text = "\nPlease wait - Erasing feedback data, do not disconnect your device...";
                                               }), null);
                    Boolean iErase = false;
                    // EraseSession is attempted at most three times. For example, with repeated
                    // failures iIterations goes 1, 2, 3, and the check at the top of the fourth
                    // pass breaks out. A success on any attempt ends the loop.
                    while (!iErase)
                    {
                        if (iIterations > 2)
                        {
                            break;
                        }

                        iErase = EraseSession(this, null);
                        iIterations++;
                    }

                    // The label set here gains " data" below, so FlashPlatformXML sees "XML text
                    // data" as the current application.
                    appClass.currentApplication = "XML text";
                    appClass.S19File = String.Empty;

                    try
                    {
                        Window1.s19Type t = Window1.s19Type.Lookup;
                        String sXmlText = String.Empty;

                        DataView dv = null;
                        DataTable dt = null;

                        // A null DataSet, table or view each leaves sXmlText empty, and the empty
                        // string is still passed to FlashPlatformXML.
                        DataSet ds = _WebService.GetPlatformXMLData();
                        if (null != ds)
                        {
                            dt = ds.Tables[0];
                        }


                        if (null != dt)
                        {
                            dv = dt.DefaultView;
                        }

                        if (null != dv)
                        {
                            // Each row replaces sXmlText, so with several rows only the last row's
                            // data is flashed.
                            foreach (DataRowView dr in dv)
                            {
                                sXmlText = dr["Data"].ToString();

                                // The first 200 characters are converted by HexToString and the
                                // rest is kept as plain text. Data shorter than 200 characters
                                // makes Substring throw, which skips flashing through the catch
                                // below.
                                String hexPart = sXmlText.Substring(0, 200);
                                String plainPart = sXmlText.Substring(200, sXmlText.Length - 200);

                                hexPart = HexToString(hexPart);

                                sXmlText = hexPart + plainPart;
                            }
                        }

                        t = s19Type.Lookup;
                        appClass.currentApplication = appClass.currentApplication + " data";
                        appClass.S19File = sXmlText;
                        // The S19 type is set to Lookup. The text passed in appClass.S19File is
                        // the decoded part followed by the plain part.
                        FlashPlatformXML(t, true);
                    }
                    catch (Exception expt)
                    {
                        String exStr = expt.Message;
                    }

                    // Hidden here for the session case, and hidden again below on every path.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                                                (System.Threading.SendOrPostCallback)((y) =>
                                                {
                                                    progressBarHome.Visibility = System.Windows.Visibility.Hidden;
                                                }), null);

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                                                (System.Threading.SendOrPostCallback)((y) =>
                                                {
                                                    txtBlockHome.Visibility = System.Windows.Visibility.Hidden;
                                                }), null);
                }

                // This runs whether or not a session was found, so the wait text never stays
                // visible.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                                            (System.Threading.SendOrPostCallback)((y) =>
                                            {
                                                txtBlockHome.Visibility = System.Windows.Visibility.Hidden;
                                            }), null);

                // Called with true once the session work has finished, before the sending flag is
                // cleared.
                Bworker512SessionDataDisableForm(true);

                // The flag is cleared here and again in the completion handler.
                appClass.isSendingFeedback = false;

                this.Dispatcher.BeginInvoke(DispatcherPriority.Send,
                                            (System.Threading.SendOrPostCallback)((y) =>
                                            {
                                                progressBarHome.Visibility = System.Windows.Visibility.Hidden;
                                            }), null);
            }
            catch (Exception ex)
            {
                String exc = ex.Message;
            }
        }

        /// <summary>
        /// Runs after DoWork has finished, so GetApplications starts only after any erase and
        /// flash.
        /// </summary>
        private void BworkerThread512SessionData_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            appClass.isSendingFeedback = false;
            GetApplications();
        }

        private void BworkerThreadBanners_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        /// <summary>
        /// The whole banner update is queued to the UI thread at Background priority, because it
        /// reads and changes controls and the timer. The outer handlers therefore cover only the
        /// BeginInvoke call itself. On the first call, or while the advert cache is empty, the
        /// banners are fetched for the culture's language. Each call then shows the advert at index
        /// appClass.iImage and advances that index in a cycle.
        /// </summary>
        private void BworkerThreadBanners_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                            (System.Threading.SendOrPostCallback)((y) =>
                                            {
                                                // Banners are fetched only while the cache is empty,
                                                // so the service is not called again once at least
                                                // one advert is stored.
                                                if (appClass.adverts.Count == 0)
                                                {
                                                    DataView dv = null;
                                                    DataTable dt = null;
                                                    DataSet ds = null;
                                                    int count;

                                                    try
                                                    {
                                                        // The culture name is used by default; debug builds
                                                        // use the parent culture name instead.
                                                        var slang = cul.Name.ToString();

                                                        if (isDebug)
                                                            slang = cul.Parent.ToString(); //works for debug

                                                        // Only names longer than two characters are cut to
                                                        // their first two letters. For example, "zh-CN"
                                                        // becomes "zh" and switches the advert and window
                                                        // fonts, while a bare "zh" keeps its value but gets
                                                        // no font change.
                                                        if (slang.Length > 2)
                                                        {
                                                            slang = slang.Substring(0, 2);
                                                            if (slang == "zh")
                                                            {
                                                                advertText1.FontFamily = new System.Windows.Media.FontFamily("Arial Unicode MS");
                                                                advertTitle1.FontFamily = new System.Windows.Media.FontFamily("Arial Unicode MS");

                                                                mainAppWindow.FontFamily = new System.Windows.Media.FontFamily("Arial Unicode MS");
                                                            }

                                                        }
                                                        // The two-letter code chooses the language of the
                                                        // banner data returned.
                                                        ds = _WebService.GetAllBannerData(slang);
                                                    }
                                                    catch (System.Net.WebException)
                                                    {
                                                        // A network failure marks the web service as
                                                        // unavailable and ends this tick without changing
                                                        // the banner.
                                                        appClass.isWebserviceAvailable = false;
                                                        return;
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // Any other failure of the service, such as a
                                                        // SOAP fault, also ends this tick without
                                                        // changing the banner.
                                                        return;
                                                    }

                                                    if (null != ds)
                                                    {
                                                        dt = ds.Tables[0];
                                                    }
                                                    if (null != dt)
                                                    {
                                                        dv = dt.DefaultView;
                                                    }

                                                    // Adverts are keyed 0, 1, 2 and so on in row order.
                                                    // The ContainsKey check prevents a duplicate key if
                                                    // the cache already holds that index.
                                                    count = 0;

                                                    if (null != dv)
                                                    {
                                                        foreach (DataRowView dr in dv)
                                                        {
                                                            AppClass.Adverts advert = new AppClass.Adverts();
                                                            // The Image column is cast straight to a byte array,
                                                            // and that array later feeds the MemoryStream for
                                                            // the bitmap.
                                                            advert.image = (byte[])dr["Image"];
                                                            advert.text = dr["Text"].ToString();
                                                            advert.title = dr["Title"].ToString();
                                                            if (!appClass.adverts.ContainsKey(count))
                                                            {
                                                                appClass.adverts.Add(count, advert);
                                                            }
                                                            count++;
                                                        }
                                                    }
                                                }

                                                // With no banner rows there is no image to show, so
                                                // the tick ends here and the next one asks again.
                                                if (appClass.adverts.Count == 0)
                                                {
                                                    return;
                                                }

                                                // Opacity changes by 0.0001 per step, so each fade
                                                // takes roughly 10,000 steps on the UI thread.
                                                double inc = 0.0001;


                                                // The fade-out only happens at the 15-second
                                                // interval, so the very first banner, shown on the
                                                // 1-second tick, appears without a fade.
                                                if (timerAdBanner.Interval == 15000)
                                                {
                                                    // The loop stops once opacity goes below 0. The text
                                                    // and title opacities follow the image at every
                                                    // step.
                                                    while (advertImage1.Opacity >= 0)
                                                    {
                                                        advertImage1.Opacity -= inc;
                                                        advertText1.Opacity = advertImage1.Opacity;
                                                        advertTitle1.Opacity = advertText1.Opacity;
                                                    }
                                                }

                                                foreach (KeyValuePair<int, AppClass.Adverts> pair in appClass.adverts)
                                                {
                                                    // Only the entry whose key equals iImage is used;
                                                    // the loop replaces the stream and the text with
                                                    // that advert's values.
                                                    if (pair.Key == appClass.iImage)
                                                    {
                                                        if (this.stream != null)
                                                        {
                                                            // The previous stream is flushed before the field is
                                                            // pointed at a new MemoryStream over the advert
                                                            // bytes.
                                                            this.stream.Flush();
                                                        }

                                                        this.stream = new MemoryStream(pair.Value.image);

                                                        advertText1.Text = pair.Value.text;
                                                        advertTitle1.Text = pair.Value.title;
                                                    }
                                                }


                                                // The bitmap is created from this.stream. If no key
                                                // matched iImage, this is the stream left from the
                                                // previous tick.
                                                BitmapImage bitmap = new BitmapImage();
                                                bitmap.BeginInit();
                                                bitmap.StreamSource = this.stream;
                                                bitmap.EndInit();

                                                advertImage1.Source = bitmap;

                                                // The index advances cyclically. For example, with 3
                                                // adverts it goes 0, 1, 2 and then back to 0.
                                                if (appClass.iImage < appClass.adverts.Count - 1)
                                                {
                                                    appClass.iImage++;
                                                }
                                                else
                                                {
                                                    appClass.iImage = 0;
                                                }


                                                if (timerAdBanner.Interval == 15000)
                                                {
                                                    // The fade-in stops once opacity goes above 1.
                                                    while (advertImage1.Opacity <= 1)
                                                    {
                                                        advertImage1.Opacity += inc;
                                                        advertText1.Opacity = advertImage1.Opacity;
                                                        advertTitle1.Opacity = advertText1.Opacity;
                                                    }
                                                }

                                                // The first tick runs at 1000 ms. It then switches
                                                // the timer to 15000 ms, so every later tick fades
                                                // between banners.
                                                if (timerAdBanner.Interval == 1000)
                                                {
                                                    timerAdBanner.Stop();
                                                    timerAdBanner.Interval = 15000;
                                                    timerAdBanner.Enabled = true;
                                                    timerAdBanner.Start();
                                                }
                                            }), null);
            }
            catch (System.Web.Services.Protocols.SoapHeaderException)
            {
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes the first DTC slot label and its VIN text box visible.
        /// </summary>
        private void CreateDTCTab()
        {
            lblDTCSlot1.Visibility = System.Windows.Visibility.Visible;
            txtSlot1VIN.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Matches the name case-insensitively against eight English language names and returns the
        /// resource text for the current culture. Any other name is returned unchanged. A null name
        /// throws inside the try and is returned as null.
        /// </summary>
        private string GetTranslation(string language)
        {
          try
          {
          if ("english" == language.ToLower())
          {
          language = res_man.GetString("TXT_ENGLISH", cul);
          }
          else if ("french" == language.ToLower())
          {
          language = res_man.GetString("TXT_FRENCH", cul);
          }
          else if ("german" == language.ToLower())
          {
          language = res_man.GetString("TXT_GERMAN", cul);
          }
          else if ("italian" == language.ToLower())
          {
          language = res_man.GetString("TXT_ITALIAN", cul);
          }
          else if ("spanish" == language.ToLower())
          {
          language = res_man.GetString("TXT_SPANISH", cul);
          }
          else if ("dutch" == language.ToLower())
          {
          language = res_man.GetString("TXT_DUTCH", cul);
          }
          else if ("portuguese" == language.ToLower())
          {
          language = res_man.GetString("TXT_PORTUGUESE", cul);
          }
          else if ("chinese" == language.ToLower())
          {
          language = res_man.GetString("TXT_CHINESE", cul);
          }
          }
          catch (Exception)
          {
          }

          return language;
        }

        /// <summary>
        /// Shows the registry language, translated through GetTranslation, with its first letter in
        /// upper case and the rest in lower case. For example, a value not in the translation list,
        /// such as "klingon", is shown as "Klingon", and a one-letter value "x" becomes "X". An
        /// empty or null value makes Substring or Length throw, and the catch leaves all three
        /// labels unchanged.
        /// </summary>
        private void DisplayLanguageFromReg()
        {
            

          try
          {

          String language = Get512LanguageFromReg();
          language = GetTranslation(language);
          // lblLanguageFromReg gets the prefix and the name together, while lblFirmware and
          // lblFirmwareText get the prefix and the formatted name separately.
          lblLanguageFromReg.Content = res_man.GetString("TXT_CURRENT_LANGUAGE", cul) + language.Substring(0, 1).ToUpper() + (language.Substring(1, language.Length - 1).ToLower());
          lblFirmware.Content = res_man.GetString("TXT_CURRENT_LANGUAGE", cul); 
          lblFirmwareText.Content =   language.Substring(0, 1).ToUpper() + (language.Substring(1, language.Length - 1).ToLower());

          // The two labels are made visible only after both have been given text.
          lblFirmware.Visibility = System.Windows.Visibility.Visible;
          lblFirmwareText.Visibility = System.Windows.Visibility.Visible;
          }
          catch (Exception)
          {
          }
        }
    }
}
