using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SelteRio
{
    /// <summary>
    /// The window shell and the device detection: what runs when the window is shown and closed,
    /// the two timers of the constructor, and reading the identity of the adapter that is plugged
    /// in.
    /// </summary>
    public partial class Window1 : System.Windows.Window, IProgressContext
    {
        #region Window

        /// <summary>
        /// Keeps a second copy of the program from running: the mutex is held for the life of the
        /// process, so a second start finds it taken and shuts down.
        /// </summary>
        private void OneApplication()
        {
            bool isOnlyInstance;
            myMutex = new Mutex(true, "DA App Hub", out isOnlyInstance);
            if (!isOnlyInstance)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// The program's name and version, e.g. "DA App Hub V1.4.2", from the executing assembly.
        /// </summary>
        private string GetApplicationAss()
        {
            return "DA App Hub V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }

        /// <summary>
        /// Starts the advert banners: the first one is shown after 1 second, then the banner code
        /// switches timerAdBanner to 15 seconds.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BworkerThreadBanners = new BackgroundWorker();
            BworkerThreadBanners.DoWork += new DoWorkEventHandler(BworkerThreadBanners_DoWork);
            BworkerThreadBanners.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BworkerThreadBanners_RunWorkerCompleted);

            timerAdBanner = new System.Windows.Forms.Timer();
            timerAdBanner.Interval = 1000;
            timerAdBanner.Tick += delegate
            {
                // The banners come from the web service, which is only taken while online.
                if (_WebService != null && !BworkerThreadBanners.IsBusy)
                {
                    BworkerThreadBanners.RunWorkerAsync();
                }
            };
            timerAdBanner.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            timer.Stop();
            timerInternet.Stop();
            if (timerAdBanner != null)
            {
                timerAdBanner.Stop();
            }
            if (appClass.winSCP.IsConnected())
            {
                appClass.winSCP.Disconnect();
            }
        }

        /// <summary>
        /// Repeats the constructor's internet check every second. The web services are taken when
        /// the PC comes online, and the world image changes only when the state does.
        /// </summary>
        private void timerInternet_tick(object sender, EventArgs e)
        {
            AppClass.InternetConnectionState state = InternetGetConnectedState(ref connectionFlags, 0) ? AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE : AppClass.InternetConnectionState.INTERNET_CONNECTION_OFFLINE;
            if (state == appClass.InternetStatus)
            {
                return;
            }
            appClass.InternetStatus = state;

            ShowInternetStatus();
        }

        /// <summary>
        /// Shows appClass.InternetStatus on imageWorld, and takes the web services when online.
        /// </summary>
        private void ShowInternetStatus()
        {
            if (appClass.InternetStatus == AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE)
            {
                // The web service references are taken only when online, so both stay null in
                // offline mode.
                this._WebService = appClass.daService;
                this._WebServiceAWS = appClass.daServiceAWS;
                imageWorld.ToolTip = res_man.GetString("TXT_INTERNET_CONNECTED", cul);
                imageWorld.Source = new BitmapImage(new Uri("/PriteTo;component/Images/World.png", UriKind.Relative));
            }
            else
            {
                // DiscoWorld
                imageWorld.ToolTip = res_man.GetString("TXT_INTERNET_NOT_CONNECTED", cul);
                imageWorld.Source = new BitmapImage(new Uri("/PriteTo;component/Images/DiscoWorld.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// The counterpart of UpdateInfoWindowText: posted at the same Send priority, so a clear
        /// and the text that follows it keep their order. Can be called from any thread.
        /// </summary>
        private void ClearInfoWindowText()
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Send, (SendOrPostCallback)delegate
            {
                textBox1.Clear();
            }, null);
        }

        /// <summary>
        /// Waits until the UI thread has run everything queued above Background priority, the info
        /// window text and the redraw included. On the UI thread the queue is run in place.
        /// </summary>
        private void DoEvents()
        {
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }

        #endregion

        #region Device detection

        /// <summary>
        /// Every 500 ms: loads a device that has been plugged in (or that an update asked to be
        /// loaded again through isFirstConnection) and resets the form when it is unplugged. The
        /// timer is stopped while this runs, since loading blocks the UI thread and pumps messages.
        /// </summary>
        private void timer_tick(object sender, EventArgs e)
        {
            timer.Stop();
            try
            {
                if (appClass.isReflashing)
                {
                    // A DoIP unit restarts during its update, so it is left alone. A USB adapter
                    // that is gone only stops the update's further steps.
                    if (!appClass.isRNDIS && FindFtdiAdapter() == null)
                    {
                        appClass.isConnected = false;
                        appClass.is512Disconnected = true;
                    }
                    return;
                }

                // DoIP units are looked for first: the older ones carry an FTDI chip as well.
                bool isRNDIS = IsDoIPUnitListed();
                bool isFound = isRNDIS || FindFtdiAdapter() != null;

                if (isFound && (isFirstConnection || !appClass.isConnected))
                {
                    appClass.isRNDIS = isRNDIS;
                    UpdateDeviceInfo(this, EventArgs.Empty);
                }
                else if (!isFound && (!isFirstConnection || appClass.isConnected))
                {
                    isFirstConnection = true;
                    appClass.isConnected = false;
                    appClass.is512Disconnected = true;
                    imageDeviceConnected.Visibility = Visibility.Hidden;
                    lblPartNameText.Content = string.Empty;
                    lblPartNumberText.Content = string.Empty;
                    lblSerialNumberText.Content = string.Empty;
                    UpdateFormDeviceDisconnected();
                }
            }
            finally
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Reads the identity of the connected device into appClass, fills the device labels and
        /// loads its applications. appClass.isRNDIS says which kind it is. When the identity cannot
        /// be read, isConnected stays false and the timer tries again.
        /// </summary>
        private void UpdateDeviceInfo(object sender, EventArgs e)
        {
            appClass.PartNumber = string.Empty;
            appClass.DeviceID = string.Empty;
            appClass.isConnected = appClass.isRNDIS ? ReadDoIPIdentity() : ReadUSBIdentity();
            if (!appClass.isConnected)
            {
                return;
            }

            isFirstConnection = false;
            appClass.is512Disconnected = false;
            appClass.currentVersion = appClass.Version;
            appClass.VersionString = appClass.Version.ToString();
            appClass.currentDevice = DecodeApp(appClass.Application);

            lblPartNameText.Content = appClass.currentDevice;
            lblPartNumberText.Content = appClass.PartNumber;
            lblSerialNumberText.Content = appClass.SerialNumber;
            imageDeviceConnected.ToolTip = appClass.currentDevice;
            imageDeviceConnected.Visibility = Visibility.Visible;

            GetApplications();
        }

        /// <summary>
        /// The USB adapter's chip: the first FT232R in the list. Returns numDevices when there is
        /// none.
        /// </summary>
        private uint CheckFtdiDeviceList(FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList, uint numDevices)
        {
            uint index = 0;
            while (index < numDevices && (deviceList[index] == null || deviceList[index].Type != FTD2XX_NET.FTDI.FT_DEVICE.FT_DEVICE_232R))
            {
                index++;
            }
            return index;
        }

        /// <summary>
        /// The serial number of the adapter's chip in the FTDI list, or null when there is none
        /// (or no FTDI driver).
        /// </summary>
        private string FindFtdiAdapter()
        {
            try
            {
                FTD2XX_NET.FTDI ftdi = new FTD2XX_NET.FTDI();
                uint numDevices = 0;
                if (ftdi.GetNumberOfDevices(ref numDevices) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK && numDevices > 0)
                {
                    FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[numDevices];
                    if (ftdi.GetDeviceList(deviceList) == FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                    {
                        uint index = CheckFtdiDeviceList(deviceList, numDevices);
                        if (index < numDevices)
                        {
                            return deviceList[index].SerialNumber;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// True when exactly one DoIP unit is on the RNDIS link, as the update needs.
        /// </summary>
        private bool IsDoIPUnitListed()
        {
            try
            {
                return DACommsRNDISWrapper._ListDevices(true) == 1;
            }
            catch (Exception)
            {
                // No RNDIS comms library installed.
                return false;
            }
        }

        /// <summary>
        /// The device id of the adapter's USB chip: the FTDI stand-in gives no chip id, so the
        /// serial number the chip reports in the FTDI list is taken.
        /// </summary>
        private bool GetFTDI()
        {
            string chipSerial = FindFtdiAdapter();
            if (chipSerial == null)
            {
                return false;
            }
            appClass.DeviceID = chipSerial;
            return true;
        }

        /// <summary>
        /// Takes the device id (GetFTDI), then reads the USB adapter's EEPROM where SetFTDI writes
        /// it: the description is the application, then the serial number, and the user area
        /// starts with the version, high byte first.
        /// </summary>
        private bool ReadUSBIdentity()
        {
            if (!GetFTDI())
            {
                return false;
            }
            string chipSerial = appClass.DeviceID;

            FTD2XX_NET.FTDI ftdi = new FTD2XX_NET.FTDI();
            try
            {
                FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE eeprom = new FTD2XX_NET.FTDI.FT232R_EEPROM_STRUCTURE();
                uint size = 0;
                if (ftdi.OpenBySerialNumber(chipSerial) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK ||
                    ftdi.ReadFT232REEPROM(eeprom) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK ||
                    ftdi.EEUserAreaSize(ref size) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK || size < 2)
                {
                    return false;
                }
                byte[] userArea = new byte[size];
                if (ftdi.EEReadUserArea(userArea, ref size) != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }

                appClass.Application = eeprom.Description;
                appClass.SerialNumber = eeprom.SerialNumber;
                appClass.Version = (userArea[0] << 8) | userArea[1];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                ftdi.Close();
            }
        }

        /// <summary>
        /// Reads a DoIP unit's identity over the RNDIS link where SetFTDI_DoIPVCI writes it: the
        /// serial number, the application (the description) and the version (user area bytes 0
        /// and 1). The part number is the front of the unit's host name, which SetDoIPHostNameInfo
        /// keeps as "part number-serial number"; without the shell link it stays empty.
        /// </summary>
        private unsafe bool ReadDoIPIdentity()
        {
            byte[] serial = new byte[64];
            byte[] description = new byte[64];
            byte[] userArea = new byte[256];
            uint serialSize = 0;
            uint descriptionSize = 0;
            uint userAreaSize = 0;

            try
            {
                fixed (byte* s = serial, d = description, u = userArea)
                {
                    if (DACommsRNDISWrapper._ReadFTDISerialNo(s, (uint)serial.Length, &serialSize) != 0 ||
                        DACommsRNDISWrapper._ReadFTDIDescription(d, (uint)description.Length, &descriptionSize) != 0 ||
                        DACommsRNDISWrapper._ReadFTDIUserArea(u, (uint)userArea.Length, &userAreaSize) != 0)
                    {
                        return false;
                    }
                }
                // The string sizes count the terminating zero.
                appClass.SerialNumber = Encoding.ASCII.GetString(serial, 0, (int)serialSize - 1);
                appClass.Application = Encoding.ASCII.GetString(description, 0, (int)descriptionSize - 1);
                appClass.Version = (userArea[0] << 8) | userArea[1];
            }
            catch (Exception)
            {
                return false;
            }

            string hostName;
            if (appClass.winSCP.Connect() && appClass.winSCP.DoCommandOutput("cat /etc/hostname", out hostName))
            {
                appClass.PartNumber = hostName.Trim().Split('-')[0];
            }
            appClass.winSCP.Disconnect();
            return true;
        }

        #endregion

        #region Device settings

        /// <summary>
        /// Sets the device's clock to the PC's local time. A DoIP unit runs Linux and is set over
        /// the shell link that GetApplications holds open around this call; a USB adapter gets
        /// second, minute, hour, day, month and year past 2000, one byte each.
        /// </summary>
        private unsafe void Set_RTC()
        {
            DateTime now = DateTime.Now;
            try
            {
                if (appClass.isRNDIS)
                {
                    appClass.winSCP.DoCommand("date -s '" + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'");
                    return;
                }

                if (!appClass.isListDevicesOK)
                {
                    appClass.isListDevicesOK = DACommsWrapper._ListDevices() == 1;
                }
                if (appClass.isListDevicesOK && !appClass.isDAVINAHostConfigureOK)
                {
                    appClass.isDAVINAHostConfigureOK = DACommsWrapper._HostConfigure(0) == 0;
                }
                if (appClass.isDAVINAHostConfigureOK)
                {
                    byte[] rtc = { (byte)now.Second, (byte)now.Minute, (byte)now.Hour, (byte)now.Day, (byte)now.Month, (byte)(now.Year - 2000) };
                    fixed (byte* p = rtc)
                    {
                        if (DACommsWrapper._FlashSetRTC(p, rtc.Length) != 0)
                        {
                            UpdateInfoWindowText("USB error RTC\r\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// Reads the registered device's subscription again from the service, taking only the
        /// fields the service returns.
        /// </summary>
        private void RefreshDeviceSubscription(int ptbid)
        {
            try
            {
                DataSet ds = appClass.isAWSDatabase ? _WebServiceAWS.GetActiveDeviceStatus(ptbid) : _WebService.GetActiveDeviceStatus(ptbid);
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    if (row.Table.Columns.Contains("SubscriptionReq") && !DBNull.Value.Equals(row["SubscriptionReq"]))
                    {
                        appClass.isSubscriptionReq = (bool)row["SubscriptionReq"];
                    }
                    if (row.Table.Columns.Contains("SubscriptionExpiryDate") && !DBNull.Value.Equals(row["SubscriptionExpiryDate"]))
                    {
                        appClass.SubscriptionExpiryDate = row["SubscriptionExpiryDate"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
        }

        /// <summary>
        /// The DoIP counterpart of DisplayLanguageFromReg: the language is the one the service holds
        /// for the device (appClass.Language). An empty language leaves the labels unchanged.
        /// </summary>
        private void DisplayLanguageFromAWS()
        {
            try
            {
                string language = GetTranslation(appClass.Language);
                lblFirmware.Content = res_man.GetString("TXT_CURRENT_LANGUAGE", cul);
                lblFirmwareText.Content = language.Substring(0, 1).ToUpper() + language.Substring(1).ToLower();
                lblFirmware.Visibility = Visibility.Visible;
                lblFirmwareText.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region EXPANDERS

        /// <summary>
        /// Builds the New releases tab: each application of the device with its description, then
        /// a line per version with its release date and comment. UpdateFormDeviceDisconnected
        /// clears it.
        /// </summary>
        private void CreateNewReleasesExpander()
        {
            try
            {
                StackPanel releases = new StackPanel();
                if (appClass.apps != null)
                {
                    foreach (KeyValuePair<string, AppClass.App> app in appClass.apps)
                    {
                        TextBlock line = new TextBlock();
                        line.Text = app.Key + "  " + app.Value.Description;
                        foreach (KeyValuePair<string, AppClass.App.AppVers> version in app.Value.appver)
                        {
                            line.Text += "\n    V" + version.Value.VersionNumber + "  " + version.Value.ReleaseDate + "  " + version.Value.Comment;
                        }
                        line.Margin = new Thickness(20, 0, 0, 0);
                        releases.Children.Add(line);
                    }
                }

                expNewReleases = new Expander();
                TextBlock header = new TextBlock();
                header.Text = res_man.GetString("TXT_NEW_RELEASES", cul);
                header.FontWeight = FontWeights.Bold;
                expNewReleases.Header = header;
                expNewReleases.Content = releases;
                expNewReleases.IsExpanded = true;

                ScrollViewer svStack = new ScrollViewer();
                svStack.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                svStack.Content = expNewReleases;
                gridNewReleases.Children.Add(svStack);
            }
            catch (Exception myError)
            {
                string errorstr = myError.Message;
            }
        }

        #endregion
    }
}
