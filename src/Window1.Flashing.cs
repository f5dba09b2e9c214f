using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SelteRio
{
    /// <summary>
    /// The Update button and the workers it starts, the transfer of an application to the adapter,
    /// the app status on the ST512, and the engineering buttons of the update tab.
    /// </summary>
    public partial class Window1 : System.Windows.Window, IProgressContext
    {
        #region Update device

        /// <summary>
        /// The Click of ReflashBtn; the automatic update calls it for units other than the ST512.
        /// Both names start the same update.
        /// </summary>
        private void UpdateDeviceBtn_Click(object sender, RoutedEventArgs e)
        {
            ReflashBtn_Click(sender, e);
        }

        /// <summary>
        /// Starts the update that fits the connected unit on a BackgroundWorker. The controls the
        /// worker's completed handler enables again are disabled here, and isReflashing keeps the
        /// device timer from reloading the unit while the update runs.
        /// </summary>
        private void ReflashBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                switch (appClass.DADevice)
                {
                    case AppClass.DADeviceType.ST512:
                    case AppClass.DADeviceType.DOIP_VCI:
                        // The basic form hides the lists, so the updates ApplicationInfo selected
                        // in lbxAvailable are assigned here, as btnAdd does on the advanced form,
                        // and every app of the device goes into the run.
                        if (!appClass.isAdvanced512Form)
                        {
                            AddAssignedApps(lbxAvailable.SelectedItems);
                            foreach (var theView in appClass.apps512)
                            {
                                theView.Value.isSelectedForUpdate = true;
                            }
                        }
                        Bworker512DisableForm(false);
                        if (appClass.DADevice == AppClass.DADeviceType.ST512)
                        {
                            BworkerThread512 = StartUpdateWorker(BworkerThread512_DoWork, BworkerThread512_RunWorkerCompleted);
                        }
                        else
                        {
                            BworkerThreadDoIPVCI = StartUpdateWorker(BworkerThreadDoIPVCI_DoWork, BworkerThreadDoIPVCI_RunWorkerCompleted);
                        }
                        break;

                    case AppClass.DADeviceType.DOIP_DONGLE:
                        EnableFirmwareButtons(false);
                        // A package that cannot be fetched leaves Package null, and the worker
                        // reports that an internet connection is required.
                        FetchPackage(SelectComboApplication());
                        BworkerThreadDoIPDongle = StartUpdateWorker(BworkerThreadDoIPDongle_DoWork, BworkerThreadDoIPDongle_RunWorkerCompleted);
                        break;

                    default:
                        EnableFirmwareButtons(false);
                        SelectComboApplication();
                        BworkerThread = StartUpdateWorker(BworkerThreadDAVINA_DoWork, BworkerThread_RunWorkerCompleted);
                        break;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                appClass.isReflashing = false;
            }
        }

        private BackgroundWorker StartUpdateWorker(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler completed)
        {
            appClass.isReflashing = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += completed;
            worker.RunWorkerAsync();
            return worker;
        }

        /// <summary>
        /// The controls BworkerThreadDoIPDongle_RunWorkerCompleted gives back. Runs on the UI
        /// thread.
        /// </summary>
        private void EnableFirmwareButtons(bool isEnable)
        {
            SelectFirmware_Btn.IsEnabled = isEnable;
            button3.IsEnabled = isEnable;
            ReflashBtn.IsEnabled = isEnable;
            GetFirmwareBtn.IsEnabled = isEnable;
            button1.IsEnabled = isEnable;
            cbxApplications.IsEnabled = isEnable;
            cbxVersion.IsEnabled = isEnable;
        }

        /// <summary>
        /// Takes the application and version chosen in the combo boxes as the ones to install: the
        /// application's software name becomes appClass.Application, the name the adapter's
        /// description holds, and the version appClass.Version. The installed ones stay in
        /// currentApplication and currentVersion. Returns the version id, or 0 when nothing matches.
        /// </summary>
        private int SelectComboApplication()
        {
            int avid = 0;
            if (appClass.apps != null && cbxApplications.SelectedItem != null && cbxVersion.SelectedItem != null)
            {
                string version = cbxVersion.SelectedItem.ToString();
                foreach (KeyValuePair<string, AppClass.App> entry in appClass.apps)
                {
                    if (entry.Key == cbxApplications.SelectedItem.ToString() && entry.Value.appver.ContainsKey(version))
                    {
                        avid = entry.Value.appver[version].avid;
                        if (!String.IsNullOrEmpty(entry.Value.AppSwName))
                        {
                            appClass.Application = entry.Value.AppSwName;
                        }
                        appClass.Version = Convert.ToInt32(version);
                    }
                }
            }
            return avid;
        }

        /// <summary>
        /// Sets Package, InstallScript and UninstallScript from the service's package for the
        /// version id. Package stays null when there is none or the service cannot be reached.
        /// </summary>
        private bool FetchPackage(int avid)
        {
            string installScript = string.Empty;
            string uninstallScript = string.Empty;
            appClass.Package = null;
            try
            {
                appClass.Package = WebGetPackageData(avid, ref installScript, ref uninstallScript);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            appClass.InstallScript = installScript;
            appClass.UninstallScript = uninstallScript;
            return appClass.Package != null;
        }

        /// <summary>
        /// Gives the form back. The bar is also taken out of the indeterminate state the worker
        /// leaves it in when the adapter could not be set up again.
        /// </summary>
        private void BworkerThread512_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            appClass.isReflashing = false;
            progressBar1.IsIndeterminate = false;
            progressBar1.Value = 0;
            Bworker512DisableForm(true);
        }

        /// <summary>
        /// Installs the package of every version selected for update, one application after the
        /// other. A failed application does not stop the ones after it; a disconnect does.
        /// </summary>
        private void BworkerThreadDoIPVCI_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                bool isUpdated = true;
                ClearInfoWindowText();
                DoEvents();
                UpdateInfoWindowText(res_man.GetString("TXT_PLEASE_ENSURE_NOT_DISCO", cul) + "\n");

                foreach (KeyValuePair<string, AppClass.App> app in appClass.apps512)
                {
                    if (!app.Value.isSelectedForUpdate)
                    {
                        continue;
                    }
                    if (!appClass.isConnected)
                    {
                        UpdateInfoWindowText("\n\n" + res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                        isUpdated = false;
                        break;
                    }

                    appClass.currentApplication = app.Key;
                    foreach (KeyValuePair<string, AppClass.App.AppVers> avApp in app.Value.appver)
                    {
                        if (!FetchPackage(avApp.Value.avid))
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_AN_INTERNET_REQUIRED", cul) + "\n");
                            isUpdated = false;
                        }
                        else if (!FlashDoIPVCI(s19Type.Package, app.Value.AppSwName))
                        {
                            isUpdated = false;
                        }
                    }
                }

                if (isUpdated)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_UPDATE_SUCCESS", cul) + "\r\n");
                }

                // The same host and domain rule as the ST512 update, which the automatic update
                // starts on.
                if (appClass.hostname.ToLower().Contains("update") && appClass.domain.ToLower().Contains("vendor-office.example"))
                {
                    appClass.isDeviceUpdating = false;
                    appClass.isDeviceUpdated = true;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// A DAVINA's application is what its EEPROM holds: SetFTDI writes the chosen application
        /// and version with the licence the service gives for them, then restarts the adapter.
        /// Retried like the DoIP dongle's EEPROM step.
        /// </summary>
        private void BworkerThreadDAVINA_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ClearInfoWindowText();
                DoEvents();
                UpdateInfoWindowText(res_man.GetString("TXT_PLEASE_ENSURE_NOT_DISCO", cul) + "\n");

                int retryCtr = 0;
                int retVal = -1;
                while (retVal < 0)
                {
                    retVal = SetFTDI(appClass.Version);
                    if (retryCtr >= 5)
                    {
                        break;
                    }
                    Thread.Sleep(250);
                    retryCtr += 1;
                }

                if (retVal == 0)
                {
                    // The adapter comes back under its new description; the timer loads it again.
                    isFirstConnection = true;
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " (error code " + retVal.ToString() + ")\r\n");
                }

                if (appClass.hostname.ToLower().Contains("update") && appClass.domain.ToLower().Contains("vendor-office.example"))
                {
                    appClass.isDeviceUpdating = false;
                    appClass.isDeviceUpdated = true;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// Completed handler of BworkerThread, the DAVINA update and the engineering S19 flash.
        /// </summary>
        private void BworkerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            appClass.isReflashing = false;
            progressBar1.Value = 0;
            EnableFirmwareButtons(true);
        }

        #endregion

        #region Transfer

        // The lookups and the platform data start with a binary header: their callers turn the
        // first 200 hex characters into these 100 bytes and leave the S-records after it as they
        // are.
        private const int PartBinaryHeaderLength = 100;

        /// <summary>
        /// Sends the application image, appClass.S19File. When no image was fetched, the S19 file
        /// chosen on the form (FirmwareName) is sent.
        /// </summary>
        private bool SendS19(string s19FileName)
        {
            string data = appClass.S19File;
            if (String.IsNullOrEmpty(data) && !String.IsNullOrEmpty(s19FileName) && File.Exists(s19FileName))
            {
                data = File.ReadAllText(s19FileName);
            }
            return FlashLinearWrite(data, 0, progressBar1);
        }

        /// <summary>
        /// Sends a text table, appClass.S19File. Tables only come from the service, so the file
        /// name is not used.
        /// </summary>
        private bool SendS19Text(string s19FileName)
        {
            return FlashLinearWrite(appClass.S19File, 0, progressBar1);
        }

        /// <summary>
        /// Sends a lookup table, appClass.S19File: the binary header, then its S-records.
        /// </summary>
        private bool SendS19PartBinary(string s19FileName)
        {
            return FlashLinearWrite(appClass.S19File, PartBinaryHeaderLength, progressBar1);
        }

        /// <summary>
        /// Sends the platform, PDI+ or air compressor data in appClass.S19File like a lookup, with
        /// its progress on the Home tab's bar when isHomeTab is set.
        /// </summary>
        private bool SendS19PlatformXMLPartBinary(bool isHomeTab)
        {
            return FlashLinearWrite(appClass.S19File, PartBinaryHeaderLength, isHomeTab ? progressBarHome : progressBar1);
        }

        /// <summary>
        /// Writes the data to the adapter's flash through FlashLinearWriteBlock: the first binaryLength
        /// characters as one binary block (each character is one byte), then one S-record per
        /// call. True only when there was data and every write returned 0. The bar runs from 0 to
        /// 100 and is moved from any thread through the dispatcher.
        /// </summary>
        private unsafe bool FlashLinearWrite(string data, int binaryLength, ProgressBar bar)
        {
            if (String.IsNullOrEmpty(data))
            {
                return false;
            }

            try
            {
                binaryLength = Math.Min(binaryLength, data.Length);
                byte[] header = new byte[binaryLength];
                for (int i = 0; i < binaryLength; i++)
                {
                    header[i] = (byte)data[i];
                }
                string[] records = data.Substring(binaryLength).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                {
                    bar.IsIndeterminate = false;
                    bar.Value = 0;
                    bar.Maximum = 100;
                }), null);

                if (binaryLength > 0)
                {
                    fixed (byte* p = header)
                    {
                        if (FlashLinearWriteBlock(p, header.Length, false) != 0)
                        {
                            return false;
                        }
                    }
                }

                int shown = 0;
                for (int i = 0; i < records.Length; i++)
                {
                    byte[] record = Encoding.ASCII.GetBytes(records[i].Trim());
                    if (record.Length == 0)
                    {
                        continue;
                    }
                    fixed (byte* p = record)
                    {
                        if (FlashLinearWriteBlock(p, record.Length, true) != 0)
                        {
                            return false;
                        }
                    }

                    // The bar is moved once per percent, not once per record.
                    int percent = (i + 1) * 100 / records.Length;
                    if (percent > shown)
                    {
                        shown = percent;
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                        {
                            bar.Value = percent;
                        }), null);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// One _FlashLinearWrite through the library of the unit's link, as the erase, review and
        /// reflash steps choose it.
        /// </summary>
        private unsafe int FlashLinearWriteBlock(byte* pBuffer, int iNoBytes, bool bS19Data)
        {
            if (appClass.isRNDIS)
            {
                return DACommsRNDISWrapper._FlashLinearWrite(pBuffer, iNoBytes, bS19Data);
            }
            return DACommsWrapper._FlashLinearWrite(pBuffer, iNoBytes, bS19Data);
        }

        #endregion

        #region ST512 app status

        /// <summary>
        /// Sets the status of app appNumber on the ST512, a full licence or a trial of trialNumber
        /// uses, or with readTrialUses reads back the trial uses the app has had. A 0x5E app
        /// command like set_apps_inactive's, in the format [CMD RxLEN STATUS FLAGS TXLEN TIMEOUT
        /// BYTE 1..128]: RxLEN 2 (the status and uses bytes of the reply), TXLEN 5 for the bytes
        /// after TIMEOUT, which select set (0x03) or read (0x04), carry the app number
        /// (big-endian), the trial flag and the trial number. The reply's byte 3 is 0x00 on
        /// success and, when reading, byte 4 the uses (0xFF when none were counted). Returns 0
        /// after a set, the uses after a read, -1 on failure. The callers reset the device
        /// afterwards.
        /// </summary>
        private unsafe int Set512Status(int appNumber, bool isTrial, int trialNumber, bool readTrialUses)
        {
            int result = -1;
            try
            {
                if (!appClass.isListDevicesOK)
                {
                    for (int i = 0; i < 100; i++)
                    {
                        if (DACommsWrapper._ListDevices() == 1)
                        {
                            appClass.isListDevicesOK = true;
                            break;
                        }
                        Thread.Sleep(250);
                    }
                }

                if (appClass.isListDevicesOK && !appClass.isDAVINAHostConfigureOK)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        if (DACommsWrapper._HostConfigure(0) == 0)
                        {
                            appClass.isDAVINAHostConfigureOK = true;
                            break;
                        }
                        Thread.Sleep(250);
                    }
                }

                if (appClass.isDAVINAHostConfigureOK)
                {
                    byte[] message = new byte[300];
                    message[0] = 0x5E; message[1] = 0x02; message[2] = 0x00; message[3] = 0x00; message[4] = 0x05; message[5] = 0x00;
                    message[6] = (byte)(readTrialUses ? 0x04 : 0x03);
                    message[7] = (byte)((appNumber >> 8) & 0xFF);
                    message[8] = (byte)(appNumber & 0xFF);
                    message[9] = (byte)(isTrial ? 0x01 : 0x00);
                    message[10] = (byte)(trialNumber & 0xFF);
                    fixed (byte* replydata = message)
                    {
                        if (DACommsWrapper._FlashTest(replydata, 11) != 0)
                        {
                            UpdateInfoWindowText("USB error 15\r\n");
                        }
                        else if (replydata[3] != 0x00)
                        {
                            UpdateInfoWindowText("Error setting app status\r\n");
                        }
                        else
                        {
                            result = readTrialUses ? replydata[4] : 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            return result;
        }

        #endregion

        #region Engineering buttons

        /// <summary>
        /// Chooses the S19 file the engineering buttons work on.
        /// </summary>
        private void SelectFirmware_Btn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "S19 files (*.s19)|*.s19|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog().GetValueOrDefault())
            {
                FirmwareName = openFileDialog.FileName;
                FirmwareInfo = new DAFLASH();
                FirmwareInfo.FirmwareName = FirmwareName;
                Firmware_TextBox.Text = FirmwareName;
            }
        }

        /// <summary>
        /// Shows the application software name the adapter reports.
        /// </summary>
        private void GetFirmwareBtn_Click(object sender, RoutedEventArgs e)
        {
            textBox1.Clear();
            GetFirmwareBtn.IsEnabled = false;
            if (GetDACANApplicationSW())
            {
                UpdateInfoWindowText("Device Application S/W Name = " + Encoding.ASCII.GetString(Window1.AppSw, 0, Window1.AppSwLength[0] - 1) + "\r\n");
            }
            else
            {
                UpdateInfoWindowText("Failed to read Device Application S/W Name\r\n");
            }
            GetFirmwareBtn.IsEnabled = true;
        }

        /// <summary>
        /// Shows the application number and name in the chosen S19 file.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            textBox1.Clear();
            int appSwNum = GetApplicationSwNumFromS19();
            UpdateInfoWindowText("S19 Application S/W Number = " + appSwNum.ToString() + ", Name = " + ApplicationSwName + "\r\n");
        }

        /// <summary>
        /// Flashes the chosen S19 file to the adapter on BworkerThread.
        /// </summary>
        private void button3_Click_1(object sender, RoutedEventArgs e)
        {
            EnableFirmwareButtons(false);
            BworkerThread = StartUpdateWorker(BworkerThreadS19_DoWork, BworkerThread_RunWorkerCompleted);
        }

        /// <summary>
        /// Sends the file through Flash (appClass.S19File is cleared so SendS19 takes FirmwareName),
        /// shown under the application name the file holds.
        /// </summary>
        private void BworkerThreadS19_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                ClearInfoWindowText();
                GetApplicationSwNumFromS19();
                appClass.isMenuApplication = false;
                appClass.S19File = string.Empty;
                appClass.currentApplication = ApplicationSwName;

                Flash(s19Type.s19);
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// A trial button of the Trial applications tab: selects that trial app, or with the first
        /// button all of them, in lbxAvailable for the update. Trials with no uses left are not
        /// selected, as their buttons are disabled.
        /// </summary>
        private void btnSelectTrial_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string trial = res_man.GetString("TXT_TRIAL", cul);
                string content = ((Button)sender).Content.ToString();
                bool isAll = content == res_man.GetString("TXT_TRIAL_ALL_APPS", cul);

                foreach (AppClass.STApps stapp in lbxAvailable.Items)
                {
                    if (stapp.Name == null || !stapp.Name.ToLower().Contains("(" + trial.ToLower() + ":") || stapp.Name.ToLower().Contains("(" + trial.ToLower() + ":0"))
                    {
                        continue;
                    }
                    // The app buttons show the trial word and the name up to "(".
                    if (isAll || content == trial + " " + stapp.Name.Substring(0, stapp.Name.ToLower().IndexOf("(" + trial.ToLower())))
                    {
                        if (String.IsNullOrEmpty(stapp.SelectedVersion))
                        {
                            stapp.SelectedVersion = stapp.Version[0];
                        }
                        if (!lbxAvailable.SelectedItems.Contains(stapp))
                        {
                            lbxAvailable.SelectedItems.Add(stapp);
                        }
                        appClass.isTrialSelected = true;
                    }
                }

                if (appClass.isTrialSelected)
                {
                    tabUpdateApplications.IsSelected = true;
                    ReflashBtn.IsEnabled = true;
                    ReflashBtn.Focus();
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        #endregion
    }
}
