/*
 * Flashes new software to a connected device by one of two routes chosen by the flash type. The
 * package route copies a binary and an install script to a remote Linux host through
 * appClass.winSCP, runs the script, then removes the files. The device route lists devices,
 * configures the host, optionally does a full erase, sends an S19 image, reviews it and may
 * reflash it, then resets the device. The appClass flags isListDevicesOK and
 * isDAVINAHostConfigureOK carry cached success between calls, and the device route clears both at
 * its end so the next flash repeats them. Progress goes to the info window and to progressBar1,
 * whose changes are always queued through Dispatcher.BeginInvoke at background priority.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Media;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : IProgressContext
    {
        /// <summary>
        /// Returns true only when every step of the chosen route succeeds. Any exception is caught
        /// and turns into false. Types other than Package take the device route, where only s19
        /// sends an image; any other type leaves Sent false and is reported as failed.
        /// </summary>
        bool FlashDoIPVCI(s19Type flashType, String appSwName)
        {
            // Starts true so that when listing and host configuration are already cached from an
            // earlier call, the device route goes straight to the transfer.
            bool checkOK = true;

            try
            {
                if (flashType == s19Type.Package)
                {
                    // The || short-circuits, so Connect is only called when no session is open and
                    // an existing connection is reused.
                    checkOK = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();

                    if (checkOK)
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));

                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                        {
                            progressBar1.IsIndeterminate = false;
                            progressBar1.Value = 0;
                            // Five steps are counted: copy binary, copy script, run script, remove
                            // remote files and delete local files. Each one adds 1 after it
                            // succeeds, and on full success the bar is then set to Maximum.
                            progressBar1.Maximum = 5;
                        }), null);

                        //Create the local file as required
                        String local_path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        // Both files land in this fixed remote directory, and the run and remove
                        // commands below build their paths from it.
                        String remote_path = "/root/";
                        String filename = "doip-app-hub-package.bin";
                        // The package is staged in the user's Personal (Documents) folder;
                        // FileMode.Create overwrites any earlier copy left there.
                        String packageFileName = local_path + "\\" + filename;
                        using (BinaryWriter writer = new BinaryWriter(new FileStream(packageFileName, FileMode.Create)))
                        {
                            writer.Write(appClass.Package);
                        }

                        // The binary is given read-only permissions, while the script below gets
                        // read and execute permissions so that it can be run directly by its path.
                        checkOK = appClass.winSCP.CopyBinFileToRemote(packageFileName, remote_path, "r--r--r--");
                        if (checkOK)
                        {
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                            {
                                progressBar1.Value += 1;
                            }), null);

                            // filename is reassigned here so that the command built below names
                            // the install script; the binary's name is written out again as the
                            // script's quoted argument. For example, the command becomes
                            // /root/doip-app-hub-package.install "doip-app-hub-package.bin".
                            filename = "doip-app-hub-package.install";
                            String installerFileName = local_path + "\\" + filename;
                            using (StreamWriter writer = new StreamWriter(new FileStream(installerFileName, FileMode.Create)))
                            {
                                writer.Write(appClass.InstallScript);
                            }

                            checkOK = appClass.winSCP.CopyTxtFileToRemote(installerFileName, remote_path, "r-xr-xr-x");

                            if (checkOK)
                            {
                                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                {
                                    progressBar1.Value += 1;
                                }), null);

                                String command = remote_path + filename + " \"" + "doip-app-hub-package.bin" + "\"";
                                checkOK = appClass.winSCP.DoCommand(command);

                                // A failed run is not retried. The code only drops the session and
                                // tries to reconnect, so checkOK after the loop reflects whether a
                                // reconnection succeeded, not what the script returned.
                                if (!checkOK)
                                {
                                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                    {
                                        progressBar1.IsIndeterminate = true;
                                    }), null);
                                }

                                int k = 0;
                                // At most 30 rounds, each sleeping 10 s before reconnecting. That
                                // is roughly 300 s of waiting, not counting connect time, before
                                // giving up with checkOK false.
                                while ((!checkOK) && (k < 30))
                                {
                                    appClass.winSCP.Disconnect();
                                    Thread.Sleep(10000);
                                    k++;
                                    checkOK = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();

                                    if (checkOK)
                                    {
                                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                        {
                                            progressBar1.IsIndeterminate = false;
                                        }), null);
                                    }
                                }

                                if (checkOK)
                                {
                                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                    {
                                        progressBar1.Value += 1;
                                    }), null);

                                    // The wildcard removes both uploaded files, the binary and the
                                    // install script, in one remote call.
                                    command = remote_path + "doip-app-hub-package.*";
                                    checkOK = appClass.winSCP.RemoveRemoteFiles(command);

                                    if (checkOK)
                                    {
                                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                        {
                                            progressBar1.Value += 1;
                                        }), null);

                                        // The local copies are deleted only on full success; on
                                        // any earlier failure they stay in the Documents folder
                                        // until the next run overwrites them.
                                        File.Delete(installerFileName);
                                        File.Delete(packageFileName);

                                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                        {
                                            progressBar1.Value += 1;
                                        }), null);

                                        UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);

                                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                        {
                                            progressBar1.Value = progressBar1.Maximum;
                                        }), null);
                                    }
                                }
                            }
                        }

                        // Sent whenever a connection was made, whatever happened before; its
                        // result is ignored and does not affect checkOK.
                        appClass.winSCP.DoCommand("sync");

                        if (!checkOK)
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                        }
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "" + Environment.NewLine);
                    }
                }
                else
                {
                    // Listing is skipped when an earlier call already succeeded and the flag is
                    // still set; the flag is cleared again at the end of this route.
                    if (!appClass.isListDevicesOK)
                    {
                        if (appClass.isRNDIS)
                        {
                            // The RNDIS wrapper is tried 5 times and the other wrapper 250 times,
                            // each with a 250 ms wait after a miss, so the second case can wait
                            // about 62.5 s. A return of 1 means success here, unlike the 0 used by
                            // the calls below.
                            for (int retry = 0; retry < 5; retry++)
                            {
                                if (DACommsRNDISWrapper._ListDevices(true) == 1)
                                {
                                    appClass.isListDevicesOK = true;
                                    checkOK = true;
                                    break;
                                }
                                else
                                {
                                    appClass.isListDevicesOK = false;
                                    // checkOK is cleared on each miss and set back to true by a
                                    // later hit, so only a listing that never succeeds blocks the
                                    // steps below.
                                    checkOK = false;
                                    Thread.Sleep(250);
                                }
                            }
                        }
                        else
                        {
                            for (int retry = 0; retry < 250; retry++)
                            {
                                if (DACommsWrapper._ListDevices() == 1)
                                {
                                    appClass.isListDevicesOK = true;
                                    checkOK = true;
                                    break;
                                }
                                else
                                {
                                    appClass.isListDevicesOK = false;
                                    checkOK = false;
                                    Thread.Sleep(250);
                                }
                            }
                        }
                    }

                    if (checkOK)
                    {
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            // Five attempts in total. The sleep at the end of each pass is only
                            // reached after a failure, because a success breaks out before it.
                            for (int retry = 0; retry < 5; retry++)
                            {
                                if (appClass.isRNDIS)
                                {
                                    if (DACommsRNDISWrapper._HostConfigure(0) == 0)
                                    {
                                        appClass.isDAVINAHostConfigureOK = true;
                                        checkOK = true;
                                        break;
                                    }
                                    else
                                    {
                                        appClass.isDAVINAHostConfigureOK = false;
                                        // As with listing, a later successful retry sets
                                        // checkOK back to true.
                                        checkOK = false;
                                    }
                                }
                                else
                                {
                                    if (DACommsWrapper._HostConfigure(0) == 0)
                                    {
                                        appClass.isDAVINAHostConfigureOK = true;
                                        checkOK = true;
                                        break;
                                    }
                                    else
                                    {
                                        appClass.isDAVINAHostConfigureOK = false;
                                        checkOK = false;
                                    }
                                }
                                Thread.Sleep(250);
                            }
                        }
                    }

                    // Both values are tested because checkOK may still hold its initial true from
                    // a cached listing; the flag confirms that host configuration actually
                    // succeeded.
                    if (checkOK && appClass.isDAVINAHostConfigureOK)
                    {
                        // Starts at 0 so that when no erase is needed, the transfer check below
                        // passes on the configuration flag alone.
                        int reply = 0;

                        if (appClass.isErase512Required)
                        {
                            // The flag is cleared before the erase runs, so a failed erase is not
                            // repeated automatically on the next call unless something sets the
                            // flag again.
                            appClass.isErase512Required = false;

                            UpdateInfoWindowText(res_man.GetString("TXT_ERASING_DEVICE_PLEASE_WAIT", cul));

                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                            {
                                progressBar1.IsIndeterminate = true;
                            }), null);

                            if (appClass.isRNDIS)
                            {
                                reply = DACommsRNDISWrapper._FlashFullErase();
                            }
                            else
                            {
                                reply = DACommsWrapper._FlashFullErase();
                            }

                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                            {
                                progressBar1.IsIndeterminate = false;
                            }), null);

                            if (reply == 0)
                            {
                                UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);
                            }

                            // Set whatever the erase returned. A nonzero reply still stops the
                            // transfer, because the check below also requires reply to be 0, and
                            // the failure is then reported by its else branch.
                            appClass.isDAVINAHostConfigureOK = true;
                        }

                        if (reply == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            // This test is case-sensitive and only picks which resource string
                            // ends the message.
                            if (appClass.currentApplication.Contains("text"))
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                            }

                            bool Sent = false;

                            if (flashType == s19Type.s19)
                            {
                                // After an S19 send of an application whose name contains menu in
                                // any letter case, a full erase is requested for the next flash
                                // unless isAdvanced512Form is set.
                                Sent = SendS19(FirmwareName);

                                if (appClass.currentApplication.ToLower().Contains("menu"))
                                {
                                    if (!appClass.isAdvanced512Form)
                                    {
                                        appClass.isErase512Required = true;
                                    }
                                }
                            }

                            if (Sent)
                            {
                                UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);

                                if (appClass.currentApplication.Contains("text"))
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                }
                                else
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                }

                                if (appClass.isRNDIS)
                                {
                                    // The review step counts as success only when it returns 0.
                                    // The reflash below runs only for menu applications, and its
                                    // reply then decides the outcome.
                                    reply = DACommsRNDISWrapper._S19FlashReview();
                                }
                                else
                                {
                                    reply = DACommsWrapper._S19FlashReview();
                                }

                                if (reply == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        if (appClass.isRNDIS)
                                        {
                                            reply = DACommsRNDISWrapper._S19ReFlash();
                                        }
                                        else
                                        {
                                            reply = DACommsWrapper._S19ReFlash();
                                        }
                                    }

                                    if (reply == 0)
                                    {
                                        UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                                        // checkOK is cleared so the method reports failure, but
                                        // the progress bar is still set to full below.
                                        checkOK = false;
                                    }

                                    if (reply == 0)
                                    {
                                        if (appClass.currentApplication.Contains("text"))
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                        }

                                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                        {
                                            progressBar1.Value = 0;
                                            // The loop makes 26 one-second waits, each adding 1.
                                            // WPF RangeBase coerces Value to Maximum, so the bar
                                            // shows full after twenty of them and stays there.
                                            progressBar1.Maximum = 20;
                                        }), null);

                                        for (int i = 0; i <= 25; i++)
                                        {
                                            Thread.Sleep(1000);

                                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                            {
                                                progressBar1.Value += 1;
                                            }), null);
                                        }

                                        if (appClass.isMenuApplication)
                                        {
                                            if (appClass.isRNDIS)
                                            {
                                                // Menu applications get an extra reset followed by a
                                                // 2 s wait here. The device route then resets the
                                                // device again below in every case.
                                                DACommsRNDISWrapper._ResetDevice();
                                            }
                                            else
                                            {
                                                DACommsWrapper._ResetDevice();
                                            }
                                            Thread.Sleep(2000);

                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "" + Environment.NewLine);
                                        }
                                    }

                                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
                                    {
                                        progressBar1.Value = progressBar1.Maximum;
                                    }), null);
                                }
                                else
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                                    checkOK = false;
                                }
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                                checkOK = false;
                            }
                        }
                        else
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                            checkOK = false;
                        }
                    }
                    else
                    {
                        // The connection-failed message is shown only when appClass.isConnected is
                        // set; otherwise the failure is silent apart from the returned false.
                        if (appClass.isConnected)
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "" + Environment.NewLine);
                        }

                        checkOK = false;
                    }

                    // Runs after both success and failure of the device route: a 5 s wait, a
                    // reset, then clearing of the cached flags, then another 5 s wait.
                    try
                    {
                        Thread.Sleep(5000);

                        if (appClass.isRNDIS)
                        {
                            DACommsRNDISWrapper._ResetDevice();
                        }
                        else
                        {
                            DACommsWrapper._ResetDevice();
                        }

                        //set to false to make sure we apply flash commands to the tool afresh
                        appClass.isDAVINAHostConfigureOK = false;
                        appClass.isListDevicesOK = false;

                        // ResetDoIPSlave is called outside this try, so it still runs if the reset
                        // throws. Its result is ignored and does not change the returned value.
                        Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        checkOK = false;
                        var Message = ex.Message;
                    }

                    //Now attempt to reset the DoIP
                    ResetDoIPSlave();
                }
            }
            catch (Exception ex)
            {
                // Catches failures such as a local file write or a remote call throwing; the
                // result becomes false and the message is not shown to the user.
                string Message = ex.Message;
                checkOK = false;
            }

            return checkOK;
        }

        /// <summary>
        /// Completion handler for the background flash. Bworker512DisableForm is called with false
        /// at the start and true at the end, each call followed by DoEvents. In between it clears
        /// isReflashing, zeroes the progress bar and refreshes device info only for two specific
        /// part numbers.
        /// </summary>
        private void BworkerThreadDoIPVCI_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Bworker512DisableForm(false);
            DoEvents();

            appClass.isReflashing = false;

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.SendOrPostCallback(delegate
            {
                progressBar1.Value = 0;
            }), null);

            //Only refresh device info if we want to
            if (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0330")
            {
                UpdateDeviceInfo(this, null);
            }

            Bworker512DisableForm(true);
            DoEvents();
        }

        /// <summary>
        /// Opens or reuses the remote session and sends a Linux command that reboots the host
        /// immediately. It returns false when no connection can be made or when the command fails,
        /// and shows the failed text only in the second case.
        /// </summary>
        private bool ResetDoIPMaster()
        {
            bool checkOK = true;

            checkOK = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();

            if (checkOK)
            {
                UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_RESTART", cul));
                string command = "shutdown -r now";
                checkOK = appClass.winSCP.DoCommand(command);
                if (checkOK)
                {
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "" + Environment.NewLine);
                }
            }
            else
            {
                checkOK = false;
            }

            return checkOK;
        }

        /// <summary>
        /// Acts only for one part number; any other part number returns true without doing
        /// anything.
        /// </summary>
        private bool ResetDoIPSlave()
        {
            bool checkOK = true;

            if (appClass.PartNumber == "DAPN0120")
            {
                checkOK = appClass.winSCP.IsConnected() || appClass.winSCP.Connect();

                if (checkOK)
                {
                    // Writes 0 and then, 100 ms later, 1 to the sysfs value file of GPIO 49,
                    // giving a short low pulse on that pin. The second write is skipped if the
                    // first one fails.
                    string command = "echo 0 > /sys/class/gpio/gpio49/value";
                    checkOK = appClass.winSCP.DoCommand(command);

                    if (checkOK)
                    {
                        Thread.Sleep(100);
                        command = "echo 1 > /sys/class/gpio/gpio49/value";
                        checkOK = appClass.winSCP.DoCommand(command);
                    }
                    // Sent after either outcome of the writes, and its result does not change the
                    // returned value.
                    appClass.winSCP.DoCommand("sync");
                }
                else
                {
                    checkOK = false;
                }
            }

            return checkOK;
        }
    }
}
