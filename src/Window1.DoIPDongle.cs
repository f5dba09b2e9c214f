/*
 * Installs an application package on a DoIP dongle over a remote shell and file-copy session
 * (appClass.winSCP), then writes and checks FTDI EEPROM data through DACommsRNDISWrapper.
 * BworkerThreadDoIPDongle_DoWork drives the sequence from a BackgroundWorker: it remounts a
 * read-only root file system as writable, uninstalls the current application with
 * DeleteDoIPDongleApp when it differs from the target, installs with FlashDoIPDongle, retries
 * SetFTDI_DoIPDongle, and then remounts the file system read-only. The steps share appClass state
 * such as Package, InstallScript, UninstallScript, Application, currentApplication, Version and
 * isReadOnlyFS. Scripts and packages are staged as doip-app-hub-package.* files in the user's
 * Personal folder and in /root/ on the device. BworkerThreadDoIPDongle_RunWorkerCompleted
 * re-enables the UI afterwards.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Text;
using System.Collections.Generic;
using System.Resources;
using System.Xml.Linq;

namespace SelteRio
{
    public partial class Window1 : System.Windows.Window, IProgressContext
	{
		/// <summary>
		/// Returns true only when all steps succeed: package copy, script copy, running the install
		/// script and removing the remote files. A connection failure, a failed step or an
		/// exception returns false. It runs on the worker thread, so every progress bar change is
		/// queued to the UI through Dispatcher.BeginInvoke.
		/// </summary>
		private bool FlashDoIPDongle()
        {
            bool bRetVal = true;

            try
            {
                // Reuses an open session and connects only when none exists. Every remote call
                // below depends on this connection.
                bRetVal = (appClass.winSCP.IsConnected()) ? true : appClass.winSCP.Connect();
                if (bRetVal)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + DecodeApp(appClass.Application) + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                    // The progress bar has five steps: bin copy, script copy, install, remote
                    // cleanup and local cleanup. Each step queues one increment of 1, so a full
                    // run reaches 5 before the final jump to Maximum.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                    {
                        progressBar1.IsIndeterminate = false;
                        progressBar1.Value = 0;
                        progressBar1.Maximum = 5;
                    }), null);

                    // Both files are staged in the user's Personal (Documents) folder and then
                    // copied from there to the device.
                    string sFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                    string remotePartialPath = "/root/";


                    //Copy install package bin file to Windows Personal folder
                    string binFilename = "doip-app-hub-package.bin";
                    string fullBinFilename = sFolderPath + "\\" + binFilename;
                    // FileMode.Create overwrites any file left by an earlier failed run. The local
                    // copies are deleted only when every step succeeds.
                    using (var binWriter = new BinaryWriter(File.Open(fullBinFilename, FileMode.Create)))
                    {
                        binWriter.Write(appClass.Package);
                    }

                    //Copy install package bin file to remote file system in /root/.
                    bRetVal = appClass.winSCP.CopyBinFileToRemote(fullBinFilename, remotePartialPath, "r--r--r--");
                    // The package is copied read-only (r--r--r--). The install script is copied
                    // with execute bits, because it runs directly by path.
                    if (bRetVal)
                    {
                        // These increments read progressBar1.Value when the UI thread runs them.
                        // Queued increments therefore add up in order, not from a snapshot.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                        {
                            progressBar1.Value = progressBar1.Value + 1;
                        }), null);

                        //Create Install script file in Windows Personal folder
                        string installFilename = "doip-app-hub-package.install";
                        string fullInstallFilename = sFolderPath + "\\" + installFilename;
                        using (var sw = new StreamWriter(File.Open(fullInstallFilename, FileMode.Create)))
                        {
                            sw.Write(appClass.InstallScript);
                        }
                        //Copy install script file to remote file system in /root/.
                        bRetVal = appClass.winSCP.CopyTxtFileToRemote(fullInstallFilename, remotePartialPath, "r-xr-xr-x");
                        // The install command is the script path followed by the quoted package
                        // file name, for example /root/doip-app-hub-package.install
                        // "doip-app-hub-package.bin". The script runs from /root/, so the bare
                        // file name is enough.
                        if (bRetVal)
                        {
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                            {
                                progressBar1.Value = progressBar1.Value + 1;
                            }), null);

                            //Do the installation
                            String psCommand = remotePartialPath + installFilename + " \"" + binFilename + "\"";
                            // A false result from the install script ends the chain here. Both
                            // files then stay on the device and on the local disk.
                            bRetVal = appClass.winSCP.DoCommand(psCommand);
                            if (bRetVal)
                            {
                                Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                {
                                    progressBar1.Value = progressBar1.Value + 1;
                                }), null);

                                // The wildcard removes the package, the install script and any
                                // uninstall script left in /root/ by DeleteDoIPDongleApp.
                                psCommand = remotePartialPath + "doip-app-hub-package.*";
                                bRetVal = appClass.winSCP.RemoveRemoteFiles(psCommand);
                                if (bRetVal)
                                {
                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                    {
                                        progressBar1.Value = progressBar1.Value + 1;
                                    }), null);

                                    // Local copies are removed only after the remote cleanup
                                    // succeeds.
                                    File.Delete(fullInstallFilename);
                                    File.Delete(fullBinFilename);

                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                    {
                                        progressBar1.Value = progressBar1.Value + 1;
                                    }), null);

                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");

                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                    {
                                        // Sets the bar to Maximum instead of relying on the five
                                        // queued increments having summed exactly.
                                        progressBar1.Value = progressBar1.Maximum;
                                    }), null);

                                    bRetVal = true;
                                }

                            }
                        }
                    }
                    // Runs whenever the connection succeeded, whatever the step outcome, so that
                    // completed writes are flushed to the device's storage. Its own result is
                    // ignored.
                    appClass.winSCP.DoCommand("sync");
                    if (!bRetVal)
                    {
                        // The trailing number tells this failure apart from the removal failure
                        // (2) and the remount failure (1) reported by the worker.
                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " 3\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed without a message, so the caller sees only the false
                // return.
                string msg = ex.Message;
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Runs after DoWork finishes and sets the controls directly, while the worker marshals
        /// through the Dispatcher. It does not read the worker's result or error, so the UI is
        /// restored on every outcome. Clearing isReflashing here marks the end of the reflash.
        /// </summary>
        private void BworkerThreadDoIPDongle_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            SelectFirmware_Btn.IsEnabled = true;
            button3.IsEnabled = true;
            ReflashBtn.IsEnabled = true;
            appClass.isReflashing = false;
            GetFirmwareBtn.IsEnabled = true;
            button1.IsEnabled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
            {
                progressBar1.Value = 0;
            }), null);

            // Refreshes the displayed device details so they reflect the state after the attempt.
            UpdateDeviceInfo(this, null);

            cbxApplications.IsEnabled = true;
            cbxVersion.IsEnabled = true;
        }

        /// <summary>
        /// Its DoWorkEventArgs signature runs it on a background thread. It orders the whole
        /// update: remount writable, uninstall, install, FTDI setup, remount read-only. A failure
        /// at any stage skips the later stages. Every path that made the file system writable tries
        /// to remount it read-only before returning, including the exception path.
        /// </summary>
        private void BworkerThreadDoIPDongle_DoWork(object sender, DoWorkEventArgs e)
        {
            // Tracks whether this run remounted the root file system read-write. A read-only
            // remount is issued only when this flag is set, and the flag is cleared once that
            // happens so the later checks do not remount twice.
            bool m_IsRORemounted = false;
            try
            {

                bool bRetVal = true;
                ClearInfoWindowText();

                DoEvents();
                UpdateInfoWindowText(res_man.GetString("TXT_PLEASE_ENSURE_NOT_DISCO", cul) + "\n");
                // On a device without a read-only root, no remount is needed and the update goes
                // straight on.
                if (appClass.isReadOnlyFS && !m_IsRORemounted)
                {
                    bRetVal = (appClass.winSCP.IsConnected()) ? true : appClass.winSCP.Connect();
                    if (bRetVal)
                    {
                        // Makes the root file system writable so the install and uninstall scripts
                        // can change it. A failure is reported with code 1.
                        String sCommand = "mount -o remount,rw /";
                        bRetVal = appClass.winSCP.DoCommand(sCommand);
                        if (bRetVal)
                        {
                            m_IsRORemounted = true;
                        }
                        else
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " 1\r\n");
                        }
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    bRetVal = true;
                }

                if (bRetVal)
                {


                    // appClass.isConnected is checked here, after the remount, so a device that
                    // disconnected in between is reported and nothing is installed.
                    if (appClass.isConnected)
                    {
                        // A null Package means nothing was downloaded. The internet-required
                        // message below covers that case.
                        if (appClass.Package != null)
                        {
                            //First delete already installed application
                            if (appClass.currentApplication != appClass.Application)
                            {
                                // An application that differs from the target is uninstalled
                                // first. When they match, the install proceeds over the existing
                                // one, and bRetVal stays true from the remount stage.
                                UpdateInfoWindowText(res_man.GetString("TXT_REMOVING", cul) + DecodeApp(appClass.currentApplication) + res_man.GetString("TXT_REMOVING_PLEASE_WAIT", cul));
                                int retVal = DeleteDoIPDongleApp();
                                if (retVal == 0)
                                {
                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    bRetVal = true;
                                }
                                else
                                {
                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_FAILED", cul) + " 2\r\n");
                                    bRetVal = false;
                                }
                            }


                            // FlashRet stays false when the removal failed. Together with bRetVal,
                            // this sends both failure causes to the else branch below.
                            bool FlashRet = false;

                            //Then Flash required applicaton, unless the removal above failed
                            if (bRetVal)
                            {
                                FlashRet = FlashDoIPDongle();
                            }

                            if (bRetVal && FlashRet)
                            {
                                // The pause also lets queued UI updates run before the progress
                                // bar switches to indeterminate.
                                System.Threading.Thread.Sleep(2000); //Sleep for 2 seconds to allow for flash to complete fully.
                                Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                {
                                    progressBar1.IsIndeterminate = true;
                                }), null);

                                // Calls SetFTDI_DoIPDongle until it returns a value of 0 or more,
                                // at most 6 times. Trace: call 1 runs with retryCtr 0, then sleep
                                // and retryCtr becomes 1, and so on up to call 6 with retryCtr 5,
                                // which breaks. A success still sleeps once for 250 ms before the
                                // loop condition ends it.
                                int retryCtr = 0;
                                int RetVal = -1;
                                while (RetVal < 0)
                                {
                                    RetVal = SetFTDI_DoIPDongle(appClass.Version);
                                    if (retryCtr >= 5)
                                    {
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(250);
                                    retryCtr += 1;
                                }

                                // Only an exact 0 counts as success. A positive return ends the
                                // loop but is reported as a failure with its code.
                                if (RetVal == 0)
                                {
                                    System.Threading.Thread.Sleep(4000); // Wait for device to restart as part of set process above.
                                    // Remounts read-only on the success path and clears the flag,
                                    // so the check after this block does not run the command
                                    // again.
                                    if (appClass.isReadOnlyFS && m_IsRORemounted)
                                    {
                                        String sCommand = "mount -o remount,ro /";
                                        bRetVal = appClass.winSCP.DoCommand(sCommand);
                                        m_IsRORemounted = false;
                                    }

                                    ClearInfoWindowText();
                                    DoEvents();
                                    UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_UPDATE_SUCCESS", cul) + "\r\n");
                                    // Setting isFirstConnection and selecting the home tab leave
                                    // the UI ready for the device to be detected again after its
                                    // restart.
                                    isFirstConnection = true;
                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                    {
                                        tabHome.IsSelected = true;
                                    }), null);
                                    bRetVal = true;
                                }
                                else
                                {
                                    // Shows the numeric code returned by SetFTDI_DoIPDongle, the
                                    // last value from the retry loop.
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " (error code " + RetVal.ToString() + ")\r\n");
                                    bRetVal = false;
                                }
                                Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                                {
                                    progressBar1.Value = 0;
                                    progressBar1.IsIndeterminate = false;
                                }), null);
                            }
                            else
                            {
                                // FlashDoIPDongle and the removal step print their own failure
                                // text. This branch adds only a disconnect notice when the link
                                // dropped.
                                if (!appClass.isConnected)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                                }
                                bRetVal = false;
                            }
                        }
                        else
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_AN_INTERNET_REQUIRED", cul) + "\n");
                            bRetVal = false;
                        }
                    }
                    else
                    {
                        // The leading blank lines set this message apart from the notice already
                        // printed at the start of the run.
                        UpdateInfoWindowText("\n\n" + res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                        bRetVal = false;
                    }

                    // The automatic update (GetApplications) runs on this host and domain only; its
                    // flags are cleared here. Elsewhere they are left untouched.
                    if (appClass.hostname.ToLower().Contains("update") && appClass.domain.ToLower().Contains("vendor-office.example"))
                    {
                        appClass.isDeviceUpdating = false;
                        appClass.isDeviceUpdated = true;
                    }
                }
                // Covers every path that left the file system writable, including an early
                // failure. The success path has already cleared the flag.
                if (appClass.isReadOnlyFS && m_IsRORemounted)
                {
                    String sCommand = "mount -o remount,ro /";
                    bRetVal = appClass.winSCP.DoCommand(sCommand);
                    m_IsRORemounted = false;
                }
            }
            catch (Exception ex)
            {
                // The read-only remount below is the only recovery. Its result is ignored, because
                // the run has already failed.
                string msg = ex.Message;
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                if (appClass.isReadOnlyFS && m_IsRORemounted)
                {
                    appClass.winSCP.DoCommand("mount -o remount,ro /");
                }
            }
        }



        /// <summary>
        /// Returns false only when no connection can be made. Once the reboot command is sent, the
        /// result counts as success, because the device drops the session while restarting.
        /// </summary>
        private bool ResetDoIPDongle()
        {
            bool bRetVal = true;

            bRetVal = (appClass.winSCP.IsConnected()) ? true : appClass.winSCP.Connect();
            if (bRetVal)
            {
                UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_RESTART", cul));
                // Reboots the device immediately through the remote shell.
                String sTheCommand = "shutdown -r now";
                bRetVal = appClass.winSCP.DoCommand(sTheCommand);
                if (bRetVal)
                {
                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                }
                else
                {
                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                    bRetVal = true;   // Ignore error as connection will be closed on device with "shutdown" so get false error returned.
                }
            }
            else
            {
                bRetVal = false;
            }

            return bRetVal;
        }


        /// <summary>
        /// Returns 0 on success, -2 if no connection can be made, and -1 if any remote step fails
        /// or an exception is thrown. The uninstall script comes from appClass.UninstallScript, and
        /// the name of the application to remove comes from appClass.currentApplication.
        /// </summary>
        private int DeleteDoIPDongleApp()
        {
            int RetVal = 0;

            try
            {
                bool bRetVal = (appClass.winSCP.IsConnected()) ? true : appClass.winSCP.Connect();
                if (bRetVal)
                {
                    string sFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                    string remotePartialPath = "/root/";

                    // Uses the same local staging folder and remote /root/ path as
                    // FlashDoIPDongle, so the wildcard cleanup there also catches this script.
                    string installFilename = "doip-app-hub-package.uninstall";
                    string fullInstallFilename = sFolderPath + "\\" + installFilename;
                    using (var sw = new StreamWriter(File.Open(fullInstallFilename, FileMode.Create)))
                    {
                        sw.Write(appClass.UninstallScript);
                    }
                    // Copied with execute bits because the script is run directly by its path.
                    bRetVal = appClass.winSCP.CopyTxtFileToRemote(fullInstallFilename, remotePartialPath, "r-xr-xr-x");
                    if (bRetVal)
                    {
                        // For a current application named ABC, the command is
                        // /root/doip-app-hub-package.uninstall "ABC".
                        String psCommand = remotePartialPath + installFilename + " \"" + appClass.currentApplication + "\"";
                        bRetVal = appClass.winSCP.DoCommand(psCommand);
                        if (bRetVal)
                        {
                            psCommand = remotePartialPath + "doip-app-hub-package.*";
                            bRetVal = appClass.winSCP.RemoveRemoteFiles(psCommand);
                            if (bRetVal)
                            {
                                // The local script is deleted only on full success. RetVal is
                                // already 0 at this point, so the assignment only confirms it.
                                File.Delete(fullInstallFilename);
                                RetVal = 0;
                                bRetVal = true;
                            }
                        }
                    }
                    // Flushes file system writes whether or not the steps succeeded, as in
                    // FlashDoIPDongle.
                    appClass.winSCP.DoCommand("sync");
                    if (!bRetVal)
                    {
                        RetVal = -1;
                    }
                }
                else
                {
                    RetVal = -2;  // Failed to connect via WinSCP
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                RetVal = -1;
            }
            return RetVal;
        }

        /// <summary>
        /// Writes the serial number and description, reads both back and compares them, then writes
        /// the user area with the version and optional service data, reads it back and compares it.
        /// Each stage has its own code: -11 device count not one, -10 and -9 write failures, -8 and
        /// -7 read failures, -6 mismatch, -5 user area read, -4 user area write, -3 readback, -2
        /// data mismatch, -12 exception, 0 success. The early returns sit inside the try, so the
        /// finally block resets the device on every path.
        /// </summary>
        private unsafe int SetFTDI_DoIPVCI(int AppVersion)
        {
            int RetVal = -1;
            try
            {
                // Continues only when exactly one device is listed. Zero devices or several both
                // return -11.
                if (DACommsRNDISWrapper._ListDevices(true) != 1)
                {
                    return -11;
                }

                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_WRITING_TO_DEVICE_EEPROM", cul));
                    int result = 0;

                    // Strings are passed to the native calls as null-terminated ASCII buffers. A
                    // serial of n characters fills bytes 0 to n-1, and byte n is 0.
                    string sVal = appClass.SerialNumber;
                    Byte[] sWrVal = new Byte[sVal.Length + 1];
                    System.Text.Encoding.ASCII.GetBytes(sVal).CopyTo(sWrVal, 0);
                    sWrVal[sVal.Length] = 0x00;
                    fixed (byte* p = sWrVal)
                    {
                        result = DACommsRNDISWrapper._WriteFTDISerialNo(p);
                    }
                    if (result != 0)
                    {
                        return -10;
                    }

                    sVal = appClass.Application;
                    Byte[] dWrVal = new Byte[sVal.Length + 1];
                    System.Text.Encoding.ASCII.GetBytes(sVal).CopyTo(dWrVal, 0);
                    dWrVal[sVal.Length] = 0x00;
                    fixed (Byte* dc = dWrVal)
                    {
                        result = DACommsRNDISWrapper._WriteFTDIDescription(dc);
                    }
                    if (result != 0)
                    {
                        return -9;
                    }

                    //First check serial/desc data
                    Byte[] sRdVal = new Byte[appClass.SerialNumber.Length + 1];
                    // The read buffer holds the expected serial plus one terminator byte, so a
                    // longer stored serial cannot fit the buffer.
                    uint sWrSz = (uint)sRdVal.Length;
                    uint sZSz = 0;

                    // fixed pins the array so its address stays valid during the native call. The
                    // call also writes the byte count it returned into sZSz.
                    fixed (Byte* p = sRdVal)
                    {
                        result = DACommsRNDISWrapper._ReadFTDISerialNo(p, sWrSz, &sZSz);
                    }
                    if (result != 0)
                    {
                        return -8;
                    }
                    // The returned count is taken to include the terminator, so one byte is
                    // dropped before decoding. A count of 0 wraps around as uint, the Int32
                    // conversion throws, and the catch returns -12.
                    string sRdVal2 = System.Text.Encoding.UTF8.GetString(sRdVal, 0, Convert.ToInt32(sZSz - 1));

                    Byte[] dRdVal = new Byte[appClass.Application.Length + 1];
                    uint dWrSz = (uint)dRdVal.Length;
                    uint dZSz = 0;

                    fixed (Byte* dc = dRdVal)
                    {
                        result = DACommsRNDISWrapper._ReadFTDIDescription(dc, dWrSz, &dZSz);
                    }
                    if (result != 0)
                    {
                        return -7;
                    }
                    string dRdVal2 = System.Text.Encoding.UTF8.GetString(dRdVal, 0, Convert.ToInt32(dZSz - 1));

                    // Both strings must match exactly, so a device that kept an old value, or a
                    // value changed by the ASCII encoding, stops here with -6.
                    if ((sRdVal2 != appClass.SerialNumber) ||
                            (dRdVal2 != appClass.Application))
                    {
                        return -6;  // Serial no / Descriptor not matched
                    }
                    else
                    {
                        uint dataSize = 0;
                        // The 256-byte buffer sets the largest user area that can be read.
                        // dataSize receives the actual size, which then sizes all later user-area
                        // buffers.
                        byte[] userArea = new byte[256];   // Max user area size for FT X-series is 256 bytes
                        uint userWrSz = (uint)userArea.Length;
                        Array.Clear(userArea, 0, userArea.Length);

                        fixed (byte* p = userArea)
                        {
                            result = DACommsRNDISWrapper._ReadFTDIUserArea(p, userWrSz, &dataSize);
                        }
                        if (result != 0)
                        {
                            return -5;
                        }
                        else
                        {
                            bool bGetWSData = false;
                            byte[] pbtnpcipher = null;

                            // Only these application names fetch 20 bytes from the web service.
                            // The others leave bytes 4 to 23 at zero.
                            if ((appClass.Application == "DAVINA2") ||
                                (appClass.Application == "DAVINA2_CN") || (appClass.Application == "DA DONGLE") ||
                                (appClass.Application == "BRATAVIK_VCI") || (appClass.Application == "AL_DONGLE") || (appClass.Application == "DA_EECM_VCI")
                                || (appClass.Application == "DOIP_VCI"))
                            {
                                pbtnpcipher = _WebService.J2534(appClass.DeviceID, appClass.Application);
                                bGetWSData = true;
                            }

                            // The layout needs dataSize of at least 24, with bytes 0 and 1 for the
                            // version and bytes 4 to 23 for the service data. A smaller area
                            // throws and the method returns -12.
                            byte[] UserDataVal = new byte[dataSize];
                            Array.Clear(UserDataVal, 0, UserDataVal.Length);

                            int v1 = AppVersion;

                            // The version is stored big-endian in two bytes. For example, 515
                            // (0x0203) gives byte 0 = 0x02 and byte 1 = 0x03. The masks keep
                            // Convert.ToByte in range even for negative or large versions.
                            UserDataVal[0] = Convert.ToByte((v1 >> 8) & 0xFF);
                            UserDataVal[1] = Convert.ToByte((v1) & 0xFF);

                            // Byte 2 holds a fixed marker value only for validation builds. Byte 3
                            // is never set and stays zero.
                            if (appClass.isValidationBuild)
                            {
                                UserDataVal[2] = 0x56;
                            }

                            if (bGetWSData == true)
                            {
                                if (pbtnpcipher != null)
                                {
                                    // A null response leaves the service-data bytes zero without
                                    // failing. A response shorter than 20 bytes throws and ends in
                                    // -12.
                                    System.Array.Copy(pbtnpcipher, 0, UserDataVal, 4, 20); // 4 is offset in EEPROM after version
                                }
                            }

                            fixed (Byte* p = UserDataVal)
                            {
                                result = DACommsRNDISWrapper._WriteFTDIUserArea(p, dataSize);
                            }
                            if (result != 0)
                            {
                                return -4;
                            }
                            else
                            {
                                // The readback buffer is zeroed and kept at the written size, so
                                // the comparison below covers the whole user area byte for byte.
                                Byte[] rdUserDataVal = new Byte[dataSize];
                                Array.Clear(rdUserDataVal, 0, Convert.ToInt32(dataSize));

                                fixed (Byte* p = rdUserDataVal)
                                {
                                    // dataSize is passed as both the buffer size and the out
                                    // count. The comparison still uses the arrays' original
                                    // lengths.
                                    result = DACommsRNDISWrapper._ReadFTDIUserArea(p, dataSize, &dataSize);
                                }

                                if (result != 0)
                                {
                                    return -3;
                                }
                                else
                                {
                                    IEnumerable<byte> list3 = rdUserDataVal;
                                    IEnumerable<byte> list4 = UserDataVal;
                                    // SequenceEqual checks both length and content. Any byte that
                                    // did not persist gives -2.
                                    if (list3.SequenceEqual(list4))
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_OK", cul) + "\r\n");
                                        RetVal = 0;  // Success
                                    }
                                    else
                                    {
                                        RetVal = -2;  // Validation Failure
                                    }
                                }

                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception maps to -12, including buffer-size problems from short reads or a
                // short service response.
                RetVal = -12;
            }
            finally
            {
                // Runs after every return in the try, including the early error codes, so the
                // device is always reset before control goes back.
                DACommsRNDISWrapper._ResetDevice();
            }

            return RetVal;
        }



        /// <summary>
        /// A lighter EEPROM update. It writes only the description, then, when isWrite is true,
        /// writes the user area with the version and, for three application names, service data. It
        /// returns true after the final user-area read succeeds and false on any failure or
        /// exception. The final read is not compared with what was written. The description comes
        /// from appClass.Application, not from the AppName parameter.
        /// </summary>
        private unsafe bool SetFTDISilent_DoIPVCI(String AppName, int AppVersion, bool isWrite)
        {
            bool status = false;

            try
            {
                // Exactly one device must be attached. The device is reset here, and again by the
                // finally block, before false is returned.
                if (DACommsRNDISWrapper._ListDevices(true) != 1)
                {
                    status = false;
                    DACommsRNDISWrapper._ResetDevice();
                    return status;  /* no device attached or more than one. */
                }
                else
                {
                    int result;

                    //First set desc to application name
                    string ssn = appClass.Application;
                    // The description is a null-terminated ASCII copy of appClass.Application, as
                    // in SetFTDI_DoIPVCI.
                    Byte[] btxt = new Byte[ssn.Length + 1];
                    System.Text.Encoding.ASCII.GetBytes(ssn).CopyTo(btxt, 0);
                    btxt[ssn.Length] = 0x00;

                    fixed (Byte* p = btxt)
                    {
                        result = DACommsRNDISWrapper._WriteFTDIDescription(p);
                        if (result != 0)
                        {
                            DACommsRNDISWrapper._ResetDevice();
                            return status;  /* writing failure. */
                        }
                    }


                    // The existing user area is read into a 256-byte buffer so that a write
                    // changes only the version, marker and service-data bytes and keeps the rest.
                    uint dataSize = 0;
                    byte[] userArea = new byte[256];
                    uint sz = (uint)userArea.Length;


                    fixed (byte* p = userArea)
                    {
                        result = DACommsRNDISWrapper._ReadFTDIUserArea(p, sz, &dataSize);
                        if (result != 0)
                        {
                            DACommsRNDISWrapper._ResetDevice();
                            return status;  /* reading failure. */
                        }
                    }
                    // Copies the two stored version bytes as they were before any write.
                    byte[] rdUserDataVal = new byte[2];
                    rdUserDataVal[0] = userArea[0]; rdUserDataVal[1] = userArea[1];

                    bool bGetWSData = false;
                    byte[] pbtNPCipher = new byte[20];
                    // Only these three names fetch service data here. The other names in
                    // SetFTDI_DoIPVCI's list leave bytes 4 to 23 as they were read.
                    if ((appClass.Application == "DAVINA2") ||
                        (appClass.Application == "DAVINA2_CN") || (appClass.Application == "DA DONGLE"))
                    {
                        pbtNPCipher = _WebService.J2534(appClass.DeviceID, appClass.Application);
                        bGetWSData = true;
                    }

                    if (isWrite == true)
                    {
                        int v1 = AppVersion;
                        // Versions that fit in one byte set byte 1 and clear byte 0. Larger values
                        // are split big-endian across bytes 0 and 1.
                        if (v1 > 255)
                        {
                            // For example, 300 (0x012C) gives byte 0 = 0x01 and byte 1 = 0x2C. 200
                            // gives byte 0 = 0 and byte 1 = 200. A negative version fails
                            // Convert.ToByte, and the catch returns false.
                            userArea[0] = Convert.ToByte((v1 >> 8) & 0xFF);
                            userArea[1] = Convert.ToByte((v1) & 0xFF);
                        }
                        else
                        {
                            userArea[0] = 0;
                            userArea[1] = Convert.ToByte(v1);
                        }
                        if (appClass.isValidationBuild)
                        {
                            userArea[2] = 0x56;
                        }

                        // A null or short service response makes this copy throw, and the method
                        // returns false.
                        if (bGetWSData == true)
                        {
                            System.Array.Copy(pbtNPCipher, 0, userArea, 4, 20); // 4 is offset in EEPROM after version
                        }
                        // Only the first dataSize bytes of the 256-byte buffer are written, which
                        // is the size reported by the earlier read.
                        fixed (byte* p = userArea)
                        {
                            result = DACommsRNDISWrapper._WriteFTDIUserArea(p, dataSize);
                            if (result != 0)
                            {
                                DACommsRNDISWrapper._ResetDevice();
                                return status;  /* writing failure. */
                            }
                        }
                    }
                    // Re-reads the user area into a buffer of the reported size. A read failure
                    // returns false, whether or not a write was made.
                    byte[] dataVal = new byte[dataSize];
                    fixed (byte* p = dataVal)
                    {
                        result = DACommsRNDISWrapper._ReadFTDIUserArea(p, dataSize, &dataSize);
                        if (result != 0)
                        {
                            DACommsRNDISWrapper._ResetDevice();
                            return status;  /* reading failure. */
                        }
                    }
                    // Resets the progress bar through the Dispatcher because this method may run
                    // off the UI thread.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                    {
                        progressBar1.Value = 0;
                    }), null);
                    ClearInfoWindowText();
                    DoEvents();
                    System.Threading.Thread.Sleep(2000); // Sleep pending FTDI setting country code for J2534 API.
                }
            }

            catch (Exception ex)
            {
                string msg = ex.Message;
                return status;
            }
            finally
            {
                DACommsRNDISWrapper._ResetDevice();
            }

            // Reached only when no earlier return ran. It follows the finally block's device
            // reset.
            status = true;
            return status;
        }

    }

}
