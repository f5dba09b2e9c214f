/*
 * Reads, loads, decodes and erases saved DTC trace files for a DoIP device, and programs the
 * device's FTDI description and user area. Read_DTC_save_blocks_used_DoIPVCI copies
 * DTCsave0–DTCsave4 from the device into the user's Documents folder. For each file present it
 * creates an appClass.dtcInfo entry, keyed 1–5 and sized to the file. DTC_save_blocks_used_DoIPVCI
 * then fills one entry's buffer from its local file, and DecodeDTCBlock_DoIPVCI parses that buffer
 * into dtcData records, so for a given slot the three must run in that order.
 * eraseDTC_trace_DoIPVCI deletes one slot's file on the device and locally, and SetFTDI_DoIPDongle
 * writes a web-service key into the FTDI user area, returning 0 or a negative error code.
 */
using SelteRio.WebReference1;
using DAWebServiceAWS;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using File = System.IO.File;

namespace SelteRio
{
    public partial class Window1 : Window, IProgressContext
    {
        /// <summary>
        /// Every status text here is looked up in res_man with GetString(key, cul), so the shown
        /// language follows cul.
        /// </summary>
        private ResourceManager res_man;
        private CultureInfo cul;
        private IntPtr m_hNotifyDevNodeFtdi;
        private IntPtr m_hNotifyDevNodeRndis;
        private Expander expUpdates;
        private Expander expTrialApps;
        private Expander expTrialApplicationsTab;
        private CheckBox chkShowAll;
        private Expander expNewReleases;
        private Mutex myMutex;
        public static uint PdiValue;

        /// <summary>
        /// Win32 call that reports whether the machine has an Internet connection and fills the
        /// connection-state flags.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState", CharSet = CharSet.Auto)]
        private static extern bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// C runtime memmove, which copies count bytes between raw pointers and allows the two
        /// regions to overlap.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memmove")]
        private static extern unsafe IntPtr memmove(byte* dest, byte* src, int count);

        /// <summary>
        /// Rebuilds appClass.dtcInfo from scratch on every call, so entries from an earlier read
        /// never survive. Slot files DTCsave0..DTCsave4 map to dictionary keys 1..5; for example
        /// DTCsave2 becomes key 3.
        /// </summary>
        private void Read_DTC_save_blocks_used_DoIPVCI(object sender, RoutedEventArgs e)
        {
            byte[] memblocks = new byte[300];
            byte a =0;
            int bytesleft, i, bytesread, slotMask;
            int[] t = new int[5];
            byte[] fileInfo = new byte[23];

            slotMask = 0;
            i = 0;
            // The dictionary is replaced before the connection attempt, so a failed connection or
            // a failed copy leaves it empty.
            appClass.dtcInfo = new Dictionary<int, AppClass.DTCInfo>();

            try
            {
                // Connect() runs only when IsConnected() is false, because || short-circuits.
                Boolean ret = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();
                if (ret)
                {
                    string DTCsave_folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string DTCsave_path = "/DA_apps/logs/DTCsave/";    // shared folder.

                    string filter = "DTCsave*";
                    // Local copies from an earlier read are deleted first, so a slot whose file no
                    // longer exists on the device cannot be picked up from a stale local file.
                    string[] EXTfile = Directory.GetFiles(DTCsave_folder, filter);
                    if (EXTfile != null)
                    {
                        foreach (string delfile in EXTfile)
                        {
                            File.Delete(delfile);
                        }
                    }

                    string srcfile = DTCsave_path + filter;     // DTCsave0, DTCsave1, DTCsave2, etc
                    string destfolder = DTCsave_folder + @"\";     // DTCsave0, DTCsave1, DTCsave2, etc

                    // One call copies every file matching the DTCsave* pattern from the device
                    // folder into the Documents folder.
                    ret = appClass.winSCP.CopyBinFileToLocal(destfolder, srcfile, null);
                    if (!ret)
                    {
                        UpdateInfoWindowText("USB error 8" + "\r\n");
                    }
                    else
                    {
                        slotMask = 0;
                        string fname = DTCsave_folder + @"\DTCsave0";
                        if (File.Exists(fname))
                        {
                            // Bit n of slotMask is set only when DTCsave n was copied. The loop below
                            // visits only slots whose bit is set.
                            slotMask |= 0x01;
                            FileInfo file = new FileInfo(fname);
                            // Each buffer is sized to the whole local file;
                            // DTC_save_blocks_used_DoIPVCI later reads exactly this many bytes
                            // into it.
                            t[0] = (int)file.Length;
                            AppClass.DTCInfo dtcinfo = new AppClass.DTCInfo();
                            dtcinfo.block_end = t[0];
                            dtcinfo.data = new byte[dtcinfo.block_end];
                            // Add throws on a duplicate key, but the dictionary was just
                            // recreated, so each of keys 1..5 is added at most once per call.
                            appClass.dtcInfo.Add(1, dtcinfo);
                        }
                        string fname1 = DTCsave_folder + @"\DTCsave1";
                        if (File.Exists(fname1))
                        {
                            slotMask |= 0x02;
                            FileInfo file1 = new FileInfo(fname1);
                            t[1] = (int)file1.Length;
                            AppClass.DTCInfo dtcinfo = new AppClass.DTCInfo();
                            dtcinfo.block_end = t[1];
                            dtcinfo.data = new byte[dtcinfo.block_end];
                            appClass.dtcInfo.Add(2, dtcinfo);
                        }
                        string fname2 = DTCsave_folder + @"\DTCsave2";
                        if (File.Exists(fname2))
                        {
                            slotMask |= 0x04;
                            FileInfo file2 = new FileInfo(fname2);
                            t[2] = (int)file2.Length;
                            AppClass.DTCInfo dtcinfo = new AppClass.DTCInfo();
                            dtcinfo.block_end = t[2];
                            dtcinfo.data = new byte[dtcinfo.block_end];
                            appClass.dtcInfo.Add(3, dtcinfo);
                        }
                        string fname3 = DTCsave_folder + @"\DTCsave3";
                        if (File.Exists(fname3))
                        {
                            slotMask |= 0x08;
                            FileInfo file3 = new FileInfo(fname3);
                            t[3] = (int)file3.Length;
                            AppClass.DTCInfo dtcinfo = new AppClass.DTCInfo();
                            dtcinfo.block_end = t[3];
                            dtcinfo.data = new byte[dtcinfo.block_end];
                            appClass.dtcInfo.Add(4, dtcinfo);
                        }
                        string fname4 = DTCsave_folder + @"\DTCsave4";
                        if (File.Exists(fname4))
                        {
                            slotMask |= 0x10;
                            FileInfo file4 = new FileInfo(fname4);
                            t[4] = (int)file4.Length;
                            AppClass.DTCInfo dtcinfo = new AppClass.DTCInfo();
                            dtcinfo.block_end = t[4];
                            dtcinfo.data = new byte[dtcinfo.block_end];
                            appClass.dtcInfo.Add(5, dtcinfo);
                        }
                    }

                    // If the copy failed, slotMask is still 0 and this loop opens no file.
                    a = 0;
                    while (a < 5)
                    {
                        // Tests bit a of the mask; for a = 3 the test is (slotMask & 0x08) ==
                        // 0x08, which is true only when DTCsave3 was found.
                        if ((slotMask & (0x1 << a))== (0x1 << a))
                        {
                            string newfname = DTCsave_folder + @"\DTCsave" + a.ToString();
                            FileStream fs = File.OpenRead(newfname);
                            if (fs != null)
                            {
                                //read dtc name and length
                                fs.Seek(11, SeekOrigin.Begin);
                                // Takes the 23 bytes that start at file offset 11. fileInfo is
                                // shared across slots, so a short file leaves bytes from the
                                // previous slot in the tail.
                                fs.Read(fileInfo, 0, 23);
                                fs.Close();
                            }
                            
                            // Passes the zero-based file index a, not the 1-based dictionary key.
                            PopulateDTCInf(fileInfo, a);
                        }
                        a++;
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }
                //depending on this bit mask we check for saved DTCs. The bit being placed when the file is copied and size is checked

            }
            catch (Exception ex)
            {
                // Any exception, such as a failed delete or open, only reports a failure; entries
                // already added to dtcInfo stay in place.
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
            }

        }


        /// <summary>
        /// slotNum is 1-based; it selects local file DTCsave(slotNum-1) and dictionary key slotNum.
        /// Read_DTC_save_blocks_used_DoIPVCI must have created that key first, otherwise the lookup
        /// throws and the label shows the error text.
        /// </summary>
        private void DTC_save_blocks_used_DoIPVCI(int slotNum)
        {
            lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFO_PLEASE_WAIT", cul);
            byte[] memblocks = new byte[300];
            byte a;
            int bytesleft, i, bytesread, j;
            int[] t = new int[5];
            int fbytesread = 0;

            j = 0;
            i = 0;

            try
            {
                // A device connection is still required here, even though the data comes from the
                // local copy; if it fails, the buffer is not loaded.
                Boolean ret = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();
                if (ret)
                {
                    string DTCsave_folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    j = 0;
                    // Turns the 1-based slot into the file index; for example slot 1 reads
                    // DTCsave0.
                    a = (byte)(slotNum - 1);
                    string fname = DTCsave_folder + @"\DTCsave" + a.ToString();
                    if (File.Exists(fname))
                    {
                        FileStream fs = File.OpenRead(fname);
                        if (fs != null)
                        {
                            // block_end holds the file length recorded when the local copy was
                            // made, so the whole buffer is requested in one read.
                            bytesleft = appClass.dtcInfo[a + 1].block_end;
                            fs.Read(appClass.dtcInfo[a + 1].data, 0, bytesleft);
                            fs.Close();
                        }
                    }


                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }

            }
            catch (Exception ex)
            {
                lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_ERROR", cul);
                return;
            }
            // The OK text also appears when the local file is missing, because that path raises no
            // exception.
            lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_OK", cul);
        }

        /// <summary>
        /// Asks for confirmation, then deletes one slot's DTC file on the device and its local
        /// copy. Read-only device storage is remounted writable for the delete and read-only again
        /// afterwards.
        /// </summary>
        private void eraseDTC_trace_DoIPVCI(int slotNum)
        {
            byte a;

            // The cast works because the WPF Yes result and the WinForms DialogResult.Yes share
            // the value 6; both No and Cancel skip the erase.
            DialogResult result = (DialogResult)MessageBox.Show(res_man.GetString("TXT_ERASE_SAVED_DTC_", cul) + slotNum.ToString() + "?\n", "DA App Hub", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_DASH_PLEASE_WAIT", cul);

                // Only slots 1–5 have buttons; any other slot number disables nothing but still
                // goes on to the erase.
                switch(slotNum)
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

                byte[] memblocks = new byte[300];
                byte[] fileInfo = new byte[300];

                try
                {
                    Boolean ret = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();
                    if (ret)
                    {
                        // romfs_opened is false at this point, so the remount runs whenever
                        // appClass.isReadOnlyFS is set.
                        Boolean romfs_opened = false;

                        if(appClass.isReadOnlyFS && !romfs_opened)
                        {
                            // If the remount fails, ret becomes false, the delete block below is
                            // skipped, and the read-only remount is skipped too, because
                            // romfs_opened stays false.
                            ret = appClass.winSCP.DoCommand("mount -o remount,rw /");
                            if(ret)
                            {
                                romfs_opened = true;
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                        }

                        if (ret)
                        {
                            string DTCsave_folder_pc = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            string DTCsave_folder = "/DA_apps/logs/DTCsave/";   // shared folder for USB access

                            // Maps the 1-based slot to its file name; for example slot 4 gives
                            // DTCsave3 on both the device and the PC.
                            a = (byte)(slotNum - 1);
                            string file_entry = "DTCsave" + a.ToString();
                            string localfilepath = DTCsave_folder_pc + @"\" + file_entry;
                            string remotefilepath = DTCsave_folder + file_entry;

                            // A failed remote delete sets ret to false, but the local copy is
                            // still removed and sync still runs.
                            ret = appClass.winSCP.RemoveRemoteFiles(remotefilepath);
                            if (!ret)
                            {
                                UpdateInfoWindowText("USB error 9" + "\r\n");
                            }

                            // delete local copy
                            if (File.Exists(localfilepath))
                            {
                                File.Delete(localfilepath);
                            }

                            // Flushes pending writes on the device before the storage is set back
                            // to read-only.
                            appClass.winSCP.DoCommand("sync");
                        }

                        // Restores read-only mode only after a successful remount, which keeps the
                        // remount calls paired.
                        if (appClass.isReadOnlyFS && romfs_opened)
                        {
                            appClass.winSCP.DoCommand("mount -o remount,ro /");
                            romfs_opened = false;
                        }

                   }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    }
                    // OK and the completion message only follow a connection, remount and remote
                    // delete that all succeeded; otherwise the status shows the error.
                    if (ret)
                    {
                        lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_OK", cul);
                        // Pauses the calling thread for two seconds before the confirmation box is
                        // shown.
                        Thread.Sleep(2000);
                        MessageBox.Show(res_man.GetString("TXT_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_ERASED_SUCCESS", cul) + "\n", "DA App Hub", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_ERROR", cul);
                    }
                }
                catch(Exception ex)
                {
                    lblDTCInformation.Content = res_man.GetString("TXT_ERASING_SAVED_DTC", cul) + slotNum.ToString() + " - " + res_man.GetString("TXT_ERROR", cul);
                }           
            }

            // Runs on every path, including when the user answers No or Cancel.
            tabDTC_GotFocus(this,null);
        }

        /// <summary>
        /// Parses the raw buffer of dtcInfo[slotNum] into DTCData records stored under keys 0, 1, 2
        /// and so on. Records start at byte 36, and the loop runs while at least 12 bytes remain.
        /// </summary>
        private void DecodeDTCBlock_DoIPVCI(int slotNum)
        {
            try
            {
                lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFO_PLEASE_WAIT", cul);
                int dtcptr = 36;
                int i = 0;
                // Records added before an exception, for example from a read past the end of the
                // buffer, stay in dtcData; the catch block only changes the label.
                while (dtcptr < appClass.dtcInfo[slotNum].data.Length - 11) //minimum data block size 12
                {
                    // Each record begins with a size byte, followed by one byte that is skipped.
                    // The next two bytes are the code, then a suffix byte and a flag byte. For a
                    // record at 36, the code is at 38–39, the suffix at 40 and the flag at 41.
                    int size = appClass.dtcInfo[slotNum].data[dtcptr];
                    byte[] hexnumber = new byte[2];
                    dtcptr = dtcptr + 2;
                    hexnumber[0] = appClass.dtcInfo[slotNum].data[dtcptr];
                    dtcptr++;
                    hexnumber[1] = appClass.dtcInfo[slotNum].data[dtcptr];
                    //now set up the dtc data that is to go into the dictionary   
                    AppClass.DTCData dtcdata = new  AppClass.DTCData();
                    // DTCPCBU turns the two code bytes, first rendered by BytesToString, into the
                    // base DTC text that the suffix is appended to.
                    dtcdata.dtcNumber = DTCPCBU(BytesToString(hexnumber));
                    dtcptr++;

                    string suffixHex = appClass.dtcInfo[slotNum].data[dtcptr].ToString("X2");

                    // Appends the suffix byte as two hex digits after a dash; for example suffix
                    // 0x1A adds "-1A".
                    dtcdata.dtcNumber = dtcdata.dtcNumber + "-" + appClass.dtcInfo[slotNum].data[dtcptr].ToString("X2");
                    dtcptr++;
                    // A flag byte of 0xFF switches to the hex display form: "0x", the first four
                    // characters of the reversed text, and then the suffix unless the suffix is
                    // 00.
                    if ((appClass.dtcInfo[slotNum].data[dtcptr]).ToString("X2") == "FF")
                    {
                        dtcdata.dtcNumber = DTCPCBUReverse(dtcdata.dtcNumber);
                        //hex dtc number as display on the CBBU
                        dtcdata.dtcNumber = "0x" + dtcdata.dtcNumber.Substring(0, 4);

                        if (suffixHex != "00")
                        {
                            dtcdata.dtcNumber = dtcdata.dtcNumber + suffixHex;
                        }
                    }

                    // Skips the flag byte and one more byte; for a record at 36, the text fields
                    // start at 43.
                    dtcptr = dtcptr + 2;
                    int z = 0;
                    // Each text field is read in two passes: the first counts bytes up to the zero
                    // terminator, then the pointer is moved back by that count, and the second
                    // pass copies the bytes into an array of exactly that size.
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        dtcptr++;
                        z++;
                    }
                    dtcptr = dtcptr - z;
                    byte[] resultBytes = new byte[z];
                    z = 0;
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        resultBytes[z] = appClass.dtcInfo[slotNum].data[dtcptr];
                        dtcptr++;
                        z++;
                    }
                    dtcdata.ecuName = BytesToAscii(resultBytes);
                    // Steps over the zero terminator of the ECU name.
                    dtcptr = dtcptr + 1;

                    z = 0;
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        dtcptr++;
                        z++;
                    }
                    dtcptr = dtcptr - z;

                    resultBytes = new byte[z];
                    z = 0;
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        resultBytes[z] = appClass.dtcInfo[slotNum].data[dtcptr];
                        dtcptr++;
                        z++;
                    }

                    dtcdata.distance = BytesToAscii(resultBytes);
                    dtcptr = dtcptr + 1;

                    // A zero distance in either unit is replaced by dashes.
                    if (dtcdata.distance == "0km")
                    {
                        dtcdata.distance = "----km";

                    }

                    if (dtcdata.distance == "0m")
                    {
                        dtcdata.distance = "----m";

                    }

                    z = 0;

                    //dtc description is double-byte unicode when in chinese
                    if (appClass.isChinese)
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcptr] != 0 || appClass.dtcInfo[slotNum].data[dtcptr + 1] != 0)
                        {
                            dtcptr = dtcptr + 2;
                            z = z + 2;
                        }
                        dtcptr = dtcptr - z;
                    }
                    else
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                        {
                            dtcptr++;
                            z++;
                        }
                        dtcptr = dtcptr - z;
                    }

                    resultBytes = new byte[z];
                    z = 0;

                    if (appClass.isChinese)
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcptr] != 0 || appClass.dtcInfo[slotNum].data[dtcptr + 1] != 0)
                        {
                            resultBytes[z] = appClass.dtcInfo[slotNum].data[dtcptr];
                            resultBytes[z + 1] = appClass.dtcInfo[slotNum].data[dtcptr + 1];
                            dtcptr = dtcptr + 2;
                            z = z + 2;
                        }
                    }
                    else
                    {
                        while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                        {
                            resultBytes[z] = appClass.dtcInfo[slotNum].data[dtcptr];
                            dtcptr++;
                            z++;
                        }
                    }

                    if (appClass.isChinese)
                    {
                        // Skips the two-byte terminator, while the single-byte branch skips one.
                        dtcptr = dtcptr + 2;
                        dtcdata.dtcDescription = BytesToAsciiUnicode(resultBytes);
                    }
                    else
                    {
                        dtcdata.dtcDescription = BytesToAscii(resultBytes);
                        dtcptr = dtcptr + 1;
                    }

                    z = 0;
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        dtcptr++;
                        z++;
                    }
                    dtcptr = dtcptr - z;

                    resultBytes = new byte[z];
                    z = 0;
                    while (appClass.dtcInfo[slotNum].data[dtcptr] != 0)
                    {
                        resultBytes[z] = appClass.dtcInfo[slotNum].data[dtcptr];
                        dtcptr++;
                        z++;
                    }
                    // The status field is always read as single-byte text, even in Chinese mode.
                    dtcdata.dtcStatus = BytesToAscii(resultBytes);
                    // increment size of data no need fot it, end of data marked with a zero                 

                    if(appClass.isChinese)
                    {
                        dtcptr = dtcptr + 2;
                    }
                    else
                    {
                        dtcptr = dtcptr + 1;
                    }

                    // Keys count up from 0 within this call; Add throws if dtcData already holds
                    // the same key.
                    appClass.dtcInfo[slotNum].dtcData.Add(i, dtcdata);

                    //check for end of data block
                    if (appClass.isChinese)
                    {
                        if (appClass.dtcInfo[slotNum].data[dtcptr - 1] == 0 && appClass.dtcInfo[slotNum].data[dtcptr] == 0x30
                            && appClass.dtcInfo[slotNum].data[dtcptr + 1] == 0 && dtcptr < appClass.dtcInfo[slotNum].data.Length - 12)
                        {
                            dtcptr = dtcptr + 2;
                        }
                        else break;
                    }
                    else
                    {
                        if (appClass.dtcInfo[slotNum].data[dtcptr - 1] == 0 && appClass.dtcInfo[slotNum].data[dtcptr] == 0x30
                            && appClass.dtcInfo[slotNum].data[dtcptr + 1] == 0 && dtcptr < appClass.dtcInfo[slotNum].data.Length - 12)
                        {
                            dtcptr = dtcptr + 2;
                        }
                        else break;
                    }
                    i++;
                }
            }
            catch (Exception ex)
            {
                lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_ERROR", cul);
                return;
            }
            lblDTCInformation.Content = res_man.GetString("TXT_DECODING_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_OK", cul);
        }

        /// <summary>
        /// Writes the FTDI description and user area of the single DoIP device and reads each one
        /// back to check it. Returns 0 on success. The error codes are: -1 user-area read failed,
        /// -2 application change without a key, -3 description mismatch, -4 description read
        /// failed, -5 description write failed, -6 user-area mismatch, -7 user-area read failed, -8
        /// user-area write failed, -9 device count not 1, -10 exception.
        /// </summary>
        private unsafe int SetFTDI_DoIPDongle(int AppVersion)
        {
            int err = 0;
            try
            {

                UpdateInfoWindowText(res_man.GetString("TXT_WRITING_TO_DEVICE_EEPROM", cul));

                // Search for Ethernet/RNDIS devices:
                if (DACommsRNDISWrapper._ListDevices(true) == 1)
                {
                    int status = 0;
                    UInt32 size = 0;
                    Byte[] deviceKey = null;
                    // The key lookup is keyed on part number and serial number joined by a dash.
                    String eepromKey = appClass.PartNumber + "-" + appClass.SerialNumber;

                    if (appClass.isAWSDatabase)
                    {
                        deviceKey = _WebServiceAWS.J2534DoIP(eepromKey, appClass.VersionString, appClass.currentApplication, appClass.Application);

                    }
                    else
                    {
                        deviceKey = _WebService.J2534DoIP(eepromKey, appClass.VersionString, appClass.currentApplication, appClass.Application);
                    }


                    // A second lookup uses DeviceID in place of the version string, but only when
                    // the first lookup returned null and either the domain matches or
                    // currentVersion is between 1 and 4.
                    if (deviceKey == null && (appClass.domain.ToLower().Contains("vendor-internal.example") || (appClass.currentVersion >= 1 && appClass.currentVersion <= 4)))
                    {
                        if (appClass.isAWSDatabase)
                        {
                            deviceKey = _WebServiceAWS.J2534DoIP(eepromKey, appClass.DeviceID, appClass.currentApplication, appClass.Application);

                        }
                        else
                        {
                            // This retry passes only the serial number as the lookup key, unlike
                            // the AWS branch, which passes part and serial.
                            deviceKey = _WebService.J2534DoIP(appClass.SerialNumber, appClass.DeviceID, appClass.currentApplication, appClass.Application);
                        }
                    }

                    Boolean isKeyFound = false;
                    // The key counts as found only if it is non-null, non-empty and contains at
                    // least one nonzero byte.
                    if (deviceKey != null && deviceKey.Length != 0)
                    {
                        foreach (byte keyByte in deviceKey)
                        {
                            if (keyByte != 0)
                            {
                                isKeyFound = true;
                                break;
                            }
                        }
                    }

                    if (isKeyFound)
                    {
                        // The user area is four header bytes followed by the key.
                        size = (UInt32)(deviceKey.Length + 4);
                    }
                    else
                    {
                        // Without a new key, the 20 key bytes already stored at offset 4 of the
                        // device's user area are reused, giving a 24-byte area.
                        byte[] epromData = new byte[256];
                        uint epromSize = (uint)epromData.Length;
                        Array.Clear(epromData, 0, (int)epromSize);

                        fixed (Byte* pftEeprom = epromData)
                        {
                            // The wrapper receives a pinned pointer to the buffer, its capacity
                            // and the address of size for the count it reports.
                            status = DACommsRNDISWrapper._ReadFTDIUserArea(pftEeprom, epromSize, &size);
                        }

                        if (status == 0)
                        {
                            deviceKey = new byte[20];
                            Array.Copy(epromData, 4, deviceKey, 0, 20);
                            size = 24;
                        }
                        else
                        {
                            err = -1; //Error might be no device connected
                        }
                    }

                    bool doWriteDescription = false;
                    bool doWriteEeprom = false;

                    if (err == 0)
                    {
                        // Switching to a different application requires a fresh key; without one,
                        // nothing is written and the result is -2.
                        if (!String.IsNullOrEmpty(appClass.Application) && appClass.Application != appClass.currentApplication)
                        {
                            if (isKeyFound)
                            {
                                doWriteDescription = true;
                                doWriteEeprom = true;
                            }
                            else
                            {
                                doWriteDescription = false;
                                doWriteEeprom = false;
                                err = -2;
                            }
                        }
                        else
                        {
                            // When the application is unchanged, the description is rewritten only
                            // for these two part numbers.
                            if (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0330")
                            {
                                doWriteDescription = true;
                            }
                            else
                            {
                                doWriteDescription = false;
                            }

                            if (isKeyFound)
                            {
                                doWriteEeprom = true;
                            }
                            else
                            {
                                // Without a fresh key, the user area is rewritten only when
                                // appClass.Version differs from currentVersion, keeping the stored
                                // key with a new version header.
                                if (appClass.Version == appClass.currentVersion)
                                {
                                    doWriteEeprom = false;
                                }
                                else
                                {
                                    doWriteEeprom = true;
                                }
                            }
                        }
                    }


                    if (err == 0 && doWriteDescription)
                    {

                        String description = appClass.Application;

                        // The description is sent as ASCII with a trailing zero byte; characters
                        // outside ASCII become '?', which then fails the read-back comparison with
                        // -3.
                        byte[] descriptionBytes = new byte[description.Length + 1];

                        System.Text.Encoding.ASCII.GetBytes(description).CopyTo(descriptionBytes, 0);
                        descriptionBytes[description.Length] = 0;

                        fixed (Byte* pftDescription = descriptionBytes)
                        {
                            status = DACommsRNDISWrapper._WriteFTDIDescription(pftDescription);
                        }

                        if (status == 0)
                        {
                            byte[] verifyBuffer = new byte[description.Length + 1];
                            uint verifyBufferSize = (UInt32)verifyBuffer.Length;
                            uint readBytes = 0;

                            fixed (Byte* pftVerifyBuffer = verifyBuffer)
                            {
                                status = DACommsRNDISWrapper._ReadFTDIDescription(pftVerifyBuffer, verifyBufferSize, &readBytes);
                            }

                            if (status == 0)
                            {
                                // readBytes is taken to include the terminator, so one byte is
                                // dropped before comparing; a readBytes of 0 makes the count
                                // negative, which throws and gives -10.
                                string verifyValue = System.Text.Encoding.UTF8.GetString(verifyBuffer, 0, (int)readBytes - 1);

                                if (verifyValue != appClass.Application)
                                {
                                    err = -3;
                                }
                            }
                            else
                            {
                                err = -4;
                            }
                        }
                        else
                        {
                            err = -5;
                        }
                    }


                    if (err == 0 && doWriteEeprom)
                    {
                        byte[] userArea = new byte[(int)size];
                        System.Array.Clear(userArea, 0, userArea.Length);
                        int currentVersion = AppVersion;
                        // Bytes 0–1 hold AppVersion high byte first; for example 0x0102 gives 0x01
                        // then 0x02. Byte 2 carries a marker only for validation builds, and byte
                        // 3 stays zero.
                        userArea[0] = System.Convert.ToByte((currentVersion >> 8) & 0xFF);
                        userArea[1] = System.Convert.ToByte(currentVersion & 0xFF);

                        if(appClass.isValidationBuild)
                        {
                            userArea[2] = 0x56;
                        }

                        // Exactly 20 key bytes are copied to offset 4. A key shorter than 20 bytes
                        // throws (result -10), and bytes of a longer key past the twentieth stay
                        // zero.
                        System.Array.Copy(deviceKey, 0, userArea, 4, 20);

                        fixed (Byte* pftUserArea = userArea)
                        {
                            status = DACommsRNDISWrapper._WriteFTDIUserArea(pftUserArea, size);
                        }

                        if (status == 0)
                        {
                            byte[] verifyBuffer = new byte[(int)size];
                            Array.Clear(verifyBuffer, 0, (int)size);

                            fixed (Byte* pftBuffer = verifyBuffer)
                            {
                                // The read-back uses the same size, and the whole buffer must
                                // match the written bytes exactly.
                                status = DACommsRNDISWrapper._ReadFTDIUserArea(pftBuffer, size, &size);
                            }

                            if (status == 0)
                            {
                                if (!verifyBuffer.SequenceEqual(userArea))
                                {
                                    err = -6;
                                }
                            }
                            else
                            {
                                err = -7;
                            }
                        }
                        else
                        {
                            err = -8;
                        }
                    }
                }
                else
                {
                    err = -9;
                }
            }
            catch (Exception ex)
            {
                err = -10;            }
            finally
            {
                // The device is reset on every path, including after an exception.
                DACommsRNDISWrapper._ResetDevice();
            }


            if (err == 0)
            {
                // Only a zero result prints OK; callers receive the error code and must report
                // failures themselves.
                UpdateInfoWindowText(res_man.GetString("TXT_OK", cul) + "\r\n");
            }

            return err;
        }

    }
}
