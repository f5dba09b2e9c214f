/*
 * Registers and activates a connected device from the registration form of the main window. A
 * submit click first validates the form. For three named device types it then drives the device
 * through DACommsWrapper (list devices, configure the host, send a flash enable/disable or test
 * command, reset) and reports the registration to a web service. Any other device is registered
 * after an optional DoIP enable, through one of two web services. The low-level device routines
 * share the appClass flags isListDevicesOK and isDAVINAHostConfigureOK: they skip listing or
 * configuring when a flag is already set, and clear both after resetting the device, so the next
 * routine starts afresh. On a successful registration the form is locked, and a five-second timer
 * later clears it and marks the device as no longer inactive.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using SelteRio.WebReference1;
using Application = System.Windows.Application;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGridCell = System.Windows.Controls.DataGridCell;
using Grid = System.Windows.Controls.Grid;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using UserControl = System.Windows.Controls.UserControl;
using System.Net.NetworkInformation;
using SelteRio.Properties;
using System.Resources;
using System.Data;
using System.Windows.Markup;
using System.IO.Ports;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace SelteRio
{
    public partial class Window1 : System.Windows.Window, IProgressContext
    {
        /// <summary>
        /// Sentinel passed as the event arguments when the submit handler calls itself. It is
        /// compared by reference, so only that recursive call is recognised as the retry, and the
        /// retry happens at most once per click.
        /// </summary>
        private static readonly System.EventArgs retrySubmitArgs = new System.EventArgs();

        private bool ValidateRegistrationForm()
        {
            int errorCount = 0;
            bool isRegistrationFormComplete = true;
            string missingFields = string.Empty;
            System.Text.RegularExpressions.Regex emailValidator = new System.Text.RegularExpressions.Regex("^[_a-z0-9-]+(\\.[_a-z0-9-]+)*@[a-z0-9-]+(\\.[a-z0-9-]+)*(\\.[a-z0-9-]+)*(\\.[a-z]{2,4})$");
            // Fields are compared with the empty string only, so a field holding just spaces
            // counts as filled here even though the submit handler trims it later.
            if (this.txtNameText.Text == string.Empty)
            {
                this.lblName.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblName.Content;
                ++errorCount;
            }
            else
                this.lblName.Foreground = Brushes.Black;
            // The first email block owns warning labels 1 and 2 and decides the result for the
            // email pair. An empty address, a malformed one, or one that differs from the
            // re-entered address (compared case-insensitively) each fails the form.
            if (this.txtEmailText.Text == string.Empty)
            {
                this.lblEmail.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                // With the field empty only the red label is shown, and warnings 1 and 2 left over
                // from an earlier check are hidden.
                this.lblEmailWarn1.Visibility = Visibility.Hidden;
                this.lblEmailWarn2.Visibility = Visibility.Hidden;

                missingFields = missingFields + ", " + this.lblEmail.Content;
                ++errorCount;
            }
            else if (!emailValidator.IsMatch(txtEmailText.Text.ToLower()))
            {
                this.lblEmail.Foreground = Brushes.Red;
                this.lblEmailWarn1.Visibility = Visibility.Visible;
                this.lblEmailWarn2.Visibility = Visibility.Visible;
                this.lblEmailWarn3.Visibility = Visibility.Visible;
                this.lblEmailWarn4.Visibility = Visibility.Visible;
                this.lblEmailWarn1.Content = res_man.GetString("TXT_INVALID", cul);
                this.lblEmailWarn2.Content = res_man.GetString("TXT_EMAIL_ADDRESS", cul);
                isRegistrationFormComplete = false;
            }
            else if (this.txtEmailText.Text.ToLower() != this.txtReEnterEmailText.Text.ToLower())
            {
                this.lblEmail.Foreground = Brushes.Red;
                this.lblReEnterEmail.Foreground = Brushes.Red;
                this.lblEmailWarn1.Visibility = Visibility.Visible;
                this.lblEmailWarn2.Visibility = Visibility.Visible;
                this.lblEmailWarn3.Visibility = Visibility.Visible;
                this.lblEmailWarn4.Visibility = Visibility.Visible;
                this.lblEmailWarn1.Content = "*" + res_man.GetString("TXT_EMAIL", cul);
                this.lblEmailWarn2.Content = res_man.GetString("TXT_MUST_MATCH", cul);
                isRegistrationFormComplete = false;
            }
            else
            {
                this.lblEmail.Foreground = Brushes.Black;
                this.lblReEnterEmail.Foreground = Brushes.Black;
                this.lblEmailWarn1.Visibility = Visibility.Hidden;
                this.lblEmailWarn2.Visibility = Visibility.Hidden;
                this.lblEmailWarn3.Visibility = Visibility.Hidden;
                this.lblEmailWarn4.Visibility = Visibility.Hidden;
            }
            // The re-entered email block owns warning labels 3 and 4. Its invalid and mismatch
            // branches only show warnings and do not fail the form. The result is still false in
            // those cases, because either one means the two addresses differ, and the first block
            // has already set the result to false.
            if (this.txtReEnterEmailText.Text == string.Empty)
            {
                this.lblReEnterEmail.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                this.lblEmailWarn3.Visibility = Visibility.Hidden;
                this.lblEmailWarn4.Visibility = Visibility.Hidden;
                missingFields = missingFields + ", " + this.lblReEnterEmail.Content;
                ++errorCount;
            }
            else if (!emailValidator.IsMatch(this.txtReEnterEmailText.Text.ToLower()))
            {
                this.lblReEnterEmail.Foreground = Brushes.Red;
                this.lblEmailWarn3.Visibility = Visibility.Visible;
                this.lblEmailWarn4.Visibility = Visibility.Visible;
                this.lblEmailWarn3.Content = res_man.GetString("TXT_INVALID", cul);
                this.lblEmailWarn4.Content = res_man.GetString("TXT_EMAIL_ADDRESS", cul);
            }
            else if (this.txtEmailText.Text.ToLower() != this.txtReEnterEmailText.Text.ToLower())
            {
                this.lblEmail.Foreground = Brushes.Red;
                this.lblReEnterEmail.Foreground = Brushes.Red;
                this.lblEmailWarn3.Visibility = Visibility.Visible;
                this.lblEmailWarn4.Visibility = Visibility.Visible;
                this.lblEmailWarn3.Content = "*" + res_man.GetString("TXT_EMAIL", cul);
                this.lblEmailWarn4.Content = res_man.GetString("TXT_MUST_MATCH", cul);
            }
            else
            {
                this.lblEmail.Foreground = Brushes.Black;
                this.lblReEnterEmail.Foreground = Brushes.Black;
                this.lblEmailWarn1.Visibility = Visibility.Hidden;
                this.lblEmailWarn2.Visibility = Visibility.Hidden;
                this.lblEmailWarn3.Visibility = Visibility.Hidden;
                this.lblEmailWarn4.Visibility = Visibility.Hidden;
            }
            if (this.txtCompanyNameText.Text == string.Empty)
            {
                this.lblCompanyName.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblCompanyName.Content;
                ++errorCount;
            }
            else
                this.lblCompanyName.Foreground = Brushes.Black;
            if (this.txtTelephoneText.Text == string.Empty)
            {
                this.lblTelephone.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblTelephone.Content;
                ++errorCount;
            }
            else
                this.lblTelephone.Foreground = Brushes.Black;
            if (this.txtLine1Text.Text == string.Empty)
            {
                this.lblLine1.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblLine1.Content;
                ++errorCount;
            }
            else
                this.lblLine1.Foreground = Brushes.Black;
            // Franchised installs pick the town and the dealer from combo boxes, so those are
            // checked instead of the free-text town box. A missing dealer is flagged on
            // lblPAGCode.
            if (this.appClass.isFranchised)
            {
                if (this.cbxTownText.Text == string.Empty)
                {
                    this.lblTown.Foreground = Brushes.Red;
                    isRegistrationFormComplete = false;
                    missingFields = missingFields + ", " + this.lblTown.Content;
                    ++errorCount;
                }
                else
                    this.lblTown.Foreground = Brushes.Black;
                if (this.cbxDealerText.Text == string.Empty)
                {
                    this.lblPAGCode.Foreground = Brushes.Red;
                    isRegistrationFormComplete = false;
                    missingFields = missingFields + ", " + this.lblPAGCode.Content;
                    ++errorCount;
                }
                else
                    this.lblPAGCode.Foreground = Brushes.Black;
            }
            else
            {
                if (this.txtTownText.Text == string.Empty)
                {
                    this.lblTown.Foreground = Brushes.Red;
                    isRegistrationFormComplete = false;
                    missingFields = missingFields + ", " + this.lblTown.Content;
                    ++errorCount;
                }
                else
                    this.lblTown.Foreground = Brushes.Black;
            }
            if (this.txtPostcodeText.Text == string.Empty)
            {
                this.lblPostcode.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblPostcode.Content;
                ++errorCount;
            }
            else
                this.lblPostcode.Foreground = Brushes.Black;
            // Country must be chosen from the list, since only SelectedIndex is checked. The
            // submit handler relies on this when it reads SelectedItem.
            if (this.cbxCountryText.SelectedIndex == -1)
            {
                this.lblCountry.Foreground = Brushes.Red;
                isRegistrationFormComplete = false;
                missingFields = missingFields + ", " + this.lblCountry.Content;
                ++errorCount;
            }
            else
                this.lblCountry.Foreground = Brushes.Black;
            return isRegistrationFormComplete;
        }

        /// <summary>
        /// Runs five seconds after a successful registration. It stops the timer and detaches
        /// itself so it fires only once per timer the submit handler creates, then empties the
        /// form.
        /// </summary>
        protected void fiveSecondTimer_tick(object sender, EventArgs e)
        {
            this.fiveSecondTimer.Stop();
            this.fiveSecondTimer.Tick -= new EventHandler(this.fiveSecondTimer_tick);

            this.ClearRegistrationForm();

            // For an RNDIS device the device is marked active and its details are refreshed. For
            // two listed part numbers the preferences tab is then selected through the dispatcher
            // at Background priority, so the selection runs after pending higher-priority
            // dispatcher work.
            if (this.appClass.isRNDIS)
            {
                this.appClass.isInActiveDevice = false;
                this.UpdateDeviceInfo(this, null);
                if (this.appClass.PartNumber == "BRATAVIK00010" || this.appClass.PartNumber == "DAPN0330")
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback((i) =>
                    {
                        this.tabPreferences.IsSelected = true;
                    }), null);
            }
            else
            {
                // For other devices, the active mark, a message box and the isFirstConnection flag
                // are set only when CyclePort reports success. On failure nothing further happens.
                if (this.CyclePort())
                {
                    MessageBox.Show(this.res_man.GetString("TXT_DISCO_USB", this.cul), this.res_man.GetString("TXT_DISCO", this.cul), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    this.appClass.isInActiveDevice = false;
                    this.isFirstConnection = true;
                }
            }
        }

        /// <summary>
        /// Stops the three-second timer and detaches this handler so the tick fires once. The tick
        /// does nothing else.
        /// </summary>
        protected void threeSecondTimer_tick(object sender, EventArgs e)
        {
            this.threeSecondTimer.Stop();
            this.threeSecondTimer.Tick -= new EventHandler(this.threeSecondTimer_tick);
        }

        /// <summary>
        /// Puts the device into its enabled state over DACommsWrapper, then resets the device and
        /// clears the shared connection flags. Listing is tried once, then up to 100 more times 250
        /// ms apart, which blocks the calling thread for about 25 seconds at most. Host
        /// configuration is tried up to 5 times. Either step is skipped when its appClass flag is
        /// already set.
        /// </summary>
        private void Enable()
        {
            // The buffer is pinned and passed to the native call, and byte 3 is read back from it
            // afterwards, so the call both takes the request from the buffer and returns state in
            // it.
            byte[] sTXbuffer = new byte[300];

            if (!appClass.isListDevicesOK)
            {
                if (DACommsWrapper._ListDevices() == 1U)
                {
                    appClass.isListDevicesOK = true;
                }
                else
                {
                    for (int i = 0; i < 100; ++i)
                    {
                        if (DACommsWrapper._ListDevices() == 1U)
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
                    for (int i = 0; i < 5; ++i)
                    {
                        if (DACommsWrapper._HostConfigure(0U) == 0)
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
                // This first call, with bytes 0 and 1 zero, is the same call DeviceStatus uses to
                // read the device state, which comes back in byte 3.
                sTXbuffer[0] = 0;
                sTXbuffer[1] = 0;

                unsafe //Set pinned pointer
                {
                    fixed (byte* pnt_s = sTXbuffer)
                    {
                        // A non-zero return shows the "USB error 3" line in the info window and
                        // skips the state change.
                        int iIsReadOnly = DACommsWrapper._FlashDisableEnable(pnt_s, 5);
                        if (iIsReadOnly != 0)
                        {
                            UpdateInfoWindowText("USB error 3\r\n");
                        }
                        else
                        {
                            // DeviceStatus treats a byte 3 of 0 as active. So only a device
                            // reading 1 gets the second call, with byte 0 set to 1 and byte 1 set
                            // to 0, and a device that already reads active is left alone.
                            if (sTXbuffer[3] == 1)
                            {
                                sTXbuffer[0] = 1;
                                sTXbuffer[1] = 0;

                                iIsReadOnly = DACommsWrapper._FlashDisableEnable(pnt_s, 5);
                            }
                        }
                    }
                }
            }
            else
            {
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
            }
            // SetFeedback runs while the connection flags are still set, so it reuses the open
            // connection instead of listing again. It then clears the flags and resets the device
            // itself, and the lines below clear the flags and reset the device once more.
            if (appClass.isJLRSST)
            {
                SetFeedback(true);
            }
            appClass.isListDevicesOK = false;
            appClass.isDAVINAHostConfigureOK = false;

            DACommsWrapper._ResetDevice();
        }

        /// <summary>
        /// Reports whether the device reads as active. It lists devices and configures the host
        /// once each, without retries, and returns true only when the status call returns 0 and
        /// byte 3 is 0. A failed step or an exception yields false. After the try block the device
        /// is reset and the shared flags are cleared, so callers start from a fresh connection.
        /// </summary>
        private bool DeviceStatus()
        {
            bool isActive = false;
            byte[] sTXbuffer = new byte[300];

            try
            {
                if (DACommsWrapper._ListDevices() == 1U)
                {
                    if (DACommsWrapper._HostConfigure(0U) == 0)
                    {
                        sTXbuffer[0] = 0;
                        sTXbuffer[1] = 0;

                        unsafe //Set pinned pointer
                        {
                            fixed (byte* pnt_s = sTXbuffer)
                            {
                                int iIsReadOnly = DACommsWrapper._FlashDisableEnable(pnt_s, 5);

                                if (iIsReadOnly != 0)
                                {
                                    //error
                                }
                                else
                                {
                                    if (sTXbuffer[3] == 0)
                                    {
                                        //normal
                                        isActive = true;

                                    }
                                    else
                                    {
                                        //error
                                        isActive = false;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                }
            }
            catch (Exception ex)
            {
                string strMessage = ex.Message;
            }

            DACommsWrapper._ResetDevice();
            appClass.isDAVINAHostConfigureOK = false;
            appClass.isListDevicesOK = false;

            return isActive;
        }

        /// <summary>
        /// Mirror of Enable with the same listing and configuration retries. After the status
        /// query, only a device whose byte 3 reads 0 (active, as DeviceStatus counts it) gets the
        /// second call, with bytes 0 and 1 both set to 1. A failed status call shows no message
        /// here.
        /// </summary>
        private void Disable()
        {
            byte[] sTXbuffer = new byte[300];
            if (!appClass.isListDevicesOK)
            {
                if (DACommsWrapper._ListDevices() == 1U)
                {
                    appClass.isListDevicesOK = true;
                }
                else
                {
                    for (int i = 0; i < 100; ++i)
                    {
                        if (DACommsWrapper._ListDevices() == 1U)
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
                    for (int i = 0; i < 5; ++i)
                    {
                        if (DACommsWrapper._HostConfigure(0U) == 0)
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
                sTXbuffer[0] = 0;
                sTXbuffer[1] = 0;

                unsafe //Set pinned pointer
                {
                    fixed (byte* pnt_s = sTXbuffer)
                    {
                        int iIsReadOnly = DACommsWrapper._FlashDisableEnable(pnt_s, 5);

                        if (iIsReadOnly == 0)
                        {
                            if (sTXbuffer[3] == 0)
                            {
                                sTXbuffer[0] = 1;
                                sTXbuffer[1] = 1;

                                iIsReadOnly = DACommsWrapper._FlashDisableEnable(pnt_s, 5);
                            }
                        }
                    }
                }
            }
            else
            {
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
            }

            // The reset and flag clearing run whether or not the device was reached, so a later
            // Enable, Disable, DeviceStatus or SetFeedback lists and configures afresh.
            DACommsWrapper._ResetDevice();

            appClass.isDAVINAHostConfigureOK = false;
            appClass.isListDevicesOK = false;
        }

        /// <summary>
        /// Builds host.domain from the machine's DNS host name and its IP domain name, unless the
        /// host name already contains the domain text. For example, host "pc1" with domain
        /// "corp.local" gives "pc1.corp.local", while host "pc1.corp.local" is returned unchanged.
        /// The check is a plain substring match, and an empty domain is contained in every string,
        /// so a machine without a domain gets its bare host name.
        /// </summary>
        public static string GetFQDN()
        {
            string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string hostName = Dns.GetHostName();
            string fqdn = "";
            if (!hostName.Contains(domainName))
                fqdn = hostName + "." + domainName;
            else
                fqdn = hostName;
            return fqdn;
        }

        /// <summary>
        /// Returns the DNS host name alone, without the domain suffix that GetFQDN may add.
        /// </summary>
        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        // Method (EnableDisable)
        private void EnableDisable(bool isEnable)
        {
            // Exceptions from Enable or Disable are caught and dropped here, and the call returns
            // nothing. The submit handler reads the outcome afterwards through DeviceStatus.
            try
            {
                if (isEnable)
                    Enable();
                else
                    Disable();
            }
            catch (Exception ex)
            {
                string strMessageError = ex.Message;
            }
        }

        // Event (btnSubmitRegistration_Click)
        private void btnSubmitRegistration_Click(object sender, System.EventArgs e)
        {
            // Nothing happens unless the form validates. Three named device types are enabled
            // through DACommsWrapper, checked with DeviceStatus and registered with
            // SetActiveDeviceStatus. Any other device is registered after an optional DoIP enable.
            // Any exception ends in the catch at the bottom, which shows an error in the info
            // window.
            try
            {
                if (ValidateRegistrationForm())
                {
                    // A franchised install sends the town it checked, from the combo box.
                    string town = appClass.isFranchised ? cbxTownText.Text : txtTownText.Text;

                    // These three device names take the direct-device path. The comparison is
                    // exact and case-sensitive.
                    if (appClass.currentDevice == "DA-ST512" || appClass.currentDevice == "DA-ID" || appClass.currentDevice == "BRATAVIK SST")
                    {
                        EnableDisable(true);

                        // Registration is sent to the web service only after the device reads as
                        // active. Otherwise the handler retries once, as described further below.
                        if (DeviceStatus())
                        {
                            // Free-text fields are lowercased and then title-cased with en-GB
                            // rules, so "JOHN SMITH" and "john smith" are both sent as "John
                            // Smith". The postcode is only uppercased and trimmed, and the email
                            // is only trimmed.
                            TextInfo myTI = new CultureInfo("en-GB", false).TextInfo;

                            string strLanguage = string.Empty;
                            // Only the country text "china", in any case, triggers the question.
                            // Answering Yes sends "china" as the language argument. No or Cancel
                            // send an empty string, and the registration still goes ahead.
                            if (cbxCountryText.Text.ToLower() == "china")
                            {
                                //ask whether to activate Chinese space support
                                MessageBoxResult result =
                                MessageBox.Show(this.res_man.GetString("TXT_WOULD_YOU_LIKE_YOUR_SPACE", cul) + appClass.currentDevice + this.res_man.GetString("TXT_TO_SUPPORT_CHINESE", cul), this.res_man.GetString("TXT_CHINESE_LANGUAGE_SUPPORT", cul),
                                                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                                if (result == MessageBoxResult.Yes)
                                {
                                    strLanguage = "china";
                                }
                            }

                            int returnID = 0;
                            // The argument order is fixed by the web service method, and the empty
                            // strings fill positions this form does not collect. SelectedItem is
                            // non-null here because validation requires a selected country.
                            DataSet ds = _WebService.SetActiveDeviceStatus(appClass.ptbid,
                                                            myTI.ToTitleCase(txtNameText.Text.Trim().ToLower()),
                                                            txtEmailText.Text.Trim(),
                                                            myTI.ToTitleCase(txtCompanyNameText.Text.Trim().ToLower()),
                                                            strLanguage,
                                                            string.Empty,
                                                            txtTelephoneText.Text.Trim(),
                                                            string.Empty,
                                                            myTI.ToTitleCase(txtLine1Text.Text.Trim().ToLower()),
                                                            myTI.ToTitleCase(txtLine2Text.Text.Trim().ToLower()),
                                                            myTI.ToTitleCase(town.Trim().ToLower()),
                                                            myTI.ToTitleCase(txtCountyText.Text.Trim().ToLower()),
                                                            txtPostcodeText.Text.ToUpper().Trim(),
                                                            myTI.ToTitleCase(cbxCountryText.SelectedItem.ToString().Trim().ToLower()));

                            // The server's answer is read from the Active column of the first
                            // table. With several rows the last row wins. With no rows, or a null
                            // DataSet, returnID stays 0 and the submission counts as failed. A
                            // DataSet with no tables throws on Tables[0] and ends in the catch
                            // below.
                            System.Data.DataView dataView = null;
                            System.Data.DataTable table = null;
                            if (ds != null)
                                table = ds.Tables[0];
                            if (table != null)
                                dataView = table.DefaultView;
                            if (dataView != null)
                            {
                                foreach (System.Data.DataRowView dataRowView in dataView)
                                    returnID = Convert.ToInt32(dataRowView["Active"]);
                            }

                            // On success every registration input and the submit button are
                            // disabled, so the form cannot be submitted again.
                            if (returnID == 1)
                            {
                                txtNameText.IsEnabled = false;
                                txtEmailText.IsEnabled = false;
                                txtCompanyNameText.IsEnabled = false;
                                txtReEnterEmailText.IsEnabled = false;
                                txtTelephoneText.IsEnabled = false;
                                txtLine1Text.IsEnabled = false;
                                txtLine2Text.IsEnabled = false;
                                txtTownText.IsEnabled = false;
                                txtCountyText.IsEnabled = false;
                                txtPostcodeText.IsEnabled = false;
                                cbxCountryText.IsEnabled = false;
                                btnSubmitRegistration.IsEnabled = false;

                                // Franchised installs also send the chosen dealer record,
                                // selectedPAGCode, to the web service and turn feedback on, while
                                // other installs turn it off. The brand and country codes are
                                // converted to integers, so a non-numeric value throws into the
                                // catch.
                                if (appClass.isFranchised)
                                {
                                    ds = _WebService.SetPAGCode(appClass.ptbid,
                                        appClass.SerialNumber,
                                        selectedPAGCode.Addr_1,
                                        selectedPAGCode.Addr_2,
                                        selectedPAGCode.Addr_3,
                                        Convert.ToInt32(selectedPAGCode.Brand_Code),
                                        selectedPAGCode.Brand_Number,
                                        Convert.ToInt32(selectedPAGCode.Country_Code),
                                        selectedPAGCode.Dealership_Number,
                                        selectedPAGCode.District,
                                        selectedPAGCode.Email,
                                        selectedPAGCode.Fax,
                                        selectedPAGCode.Latitude,
                                        selectedPAGCode.Longitude,
                                        selectedPAGCode.NSC_Number,
                                        selectedPAGCode.PostCode,
                                        selectedPAGCode.Status_Short_Name,
                                        selectedPAGCode.Telecom_Number,
                                        selectedPAGCode.Town,
                                        selectedPAGCode.Trading_Title,
                                        selectedPAGCode.URL);

                                    SetFeedback(true);
                                }
                                else
                                    SetFeedback(false);

                                //Tell the user the device is activated and ask him to restart the device.
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_REG_SUCCESS", cul) + appClass.currentDevice + res_man.GetString("TXT_NOW_RESTART", cul) + "\n");

                                // A new WinForms timer is created on each success. Its single
                                // tick, five seconds later, runs fiveSecondTimer_tick, which
                                // detaches the handler and finishes the activation.
                                fiveSecondTimer = new System.Windows.Forms.Timer();
                                fiveSecondTimer.Interval = 5000;
                                fiveSecondTimer.Enabled = true;
                                fiveSecondTimer.Tick += new EventHandler(fiveSecondTimer_tick);
                                fiveSecondTimer.Start();
                            }
                            else
                            {
                                // Online and offline states, as last recorded in appClass, get
                                // different resubmit messages.
                                ClearInfoWindowText();
                                if (appClass.InternetStatus == AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_ERROR_ACTIVATING", cul) + appClass.currentDevice + res_man.GetString("TXT_SUBMIT_REG_AGAIN", cul));
                                }
                                else
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_ENSURE_ACT_INTERNET", cul) + appClass.currentDevice + res_man.GetString("TXT_DEVICE_SUBMIT_REG_AGAIN", cul));
                                }
                            }
                        }
                        else
                        {
                            // When the device did not read as active, the handler calls itself
                            // once with retrySubmitArgs, which repeats the enable, the status
                            // check and the submission. If the retry also fails, that inner call
                            // reaches this point with the sentinel and shows the error instead of
                            // recursing again.
                            if (!ReferenceEquals(e, retrySubmitArgs))
                            {
                                btnSubmitRegistration_Click(this, retrySubmitArgs);
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_ERROR_ACTIVATING", cul) + appClass.currentDevice + res_man.GetString("TXT_CONTACT_DA_ASSISTANCE", cul) + "\n");
                            }
                        }
                    }
                    else
                    {
                        // On this path returnID first records whether the device step succeeded.
                        // It is then reset to 0 and reused for the server's answer.
                        int returnID = 0;
                        // RNDIS devices with these three part numbers must pass EnableDisableDoIP,
                        // with the appClass connection opened before the call and closed after it.
                        // Every other device skips this step and counts as ready.
                        if (appClass.isRNDIS && (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0338" || appClass.PartNumber == "DAPN0330"))
                        {
                            appClass.winSCP.Connect();
                            if (EnableDisableDoIP(true))
                            {
                                returnID = 1;

                                System.Diagnostics.Trace.WriteLine("Device p/n " + appClass.PartNumber + " s/n " + appClass.SerialNumber + " activated!");
                            }
                            appClass.winSCP.Disconnect();
                        }
                        else
                        {
                            returnID = 1;
                        }

                        if (returnID == 1)
                        {
                            returnID = 0;
                            DataSet ds;
                            // isAWSDatabase selects which web service receives the registration,
                            // and the AWS variant takes one extra trailing argument, passed as
                            // null. Unlike the direct-device path, values are only trimmed, not
                            // title-cased, and no language is sent.
                            if (appClass.isAWSDatabase)
                                ds = _WebServiceAWS.SetActiveDeviceStatus(appClass.ptbid, txtNameText.Text.Trim(), txtEmailText.Text.Trim(), txtCompanyNameText.Text.Trim(), string.Empty, string.Empty, txtTelephoneText.Text.Trim(), string.Empty, txtLine1Text.Text.Trim(), txtLine2Text.Text.Trim(), town.Trim(), txtCountyText.Text.Trim(), txtPostcodeText.Text.Trim(), cbxCountryText.SelectedItem.ToString().Trim(), null);
                            else
                                ds = _WebService.SetActiveDeviceStatus(appClass.ptbid, txtNameText.Text.Trim(), txtEmailText.Text.Trim(), txtCompanyNameText.Text.Trim(), string.Empty, string.Empty, txtTelephoneText.Text.Trim(), string.Empty, txtLine1Text.Text.Trim(), txtLine2Text.Text.Trim(), town.Trim(), txtCountyText.Text.Trim(), txtPostcodeText.Text.Trim(), cbxCountryText.SelectedItem.ToString().Trim());

                            // Same parsing as above: the Active value of the last row decides, and
                            // no rows means failure.
                            System.Data.DataView dataView = null;
                            System.Data.DataTable table = null;
                            if (ds != null)
                                table = ds.Tables[0];
                            if (table != null)
                                dataView = table.DefaultView;
                            if (dataView != null)
                            {
                                foreach (System.Data.DataRowView dataRowView in dataView)
                                    returnID = Convert.ToInt32(dataRowView["Active"]);
                            }

                            if (returnID == 1)
                            {
                                txtNameText.IsEnabled = false;
                                txtEmailText.IsEnabled = false;
                                txtCompanyNameText.IsEnabled = false;
                                txtReEnterEmailText.IsEnabled = false;
                                txtTelephoneText.IsEnabled = false;
                                txtLine1Text.IsEnabled = false;
                                txtLine2Text.IsEnabled = false;
                                txtTownText.IsEnabled = false;
                                txtCountyText.IsEnabled = false;
                                txtPostcodeText.IsEnabled = false;
                                cbxCountryText.IsEnabled = false;
                                btnSubmitRegistration.IsEnabled = false;

                                //Tell the user the device is activated and ask him to restart the device.
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_REG_SUCCESS", cul) + appClass.currentDevice + res_man.GetString("TXT_NOW_RESTART", cul) + "\n");
                                this.fiveSecondTimer = new System.Windows.Forms.Timer();
                                this.fiveSecondTimer.Interval = 5000;
                                this.fiveSecondTimer.Enabled = true;
                                this.fiveSecondTimer.Tick += new EventHandler(this.fiveSecondTimer_tick);
                                this.fiveSecondTimer.Start();

                                System.Diagnostics.Trace.WriteLine("Device p/n " + appClass.PartNumber + " s/n " + appClass.SerialNumber + " registered!");
                            }
                        }

                        // Reached both when the DoIP step failed and when the server did not
                        // confirm the registration, so both cases show the same resubmit message.
                        if (returnID == 0)
                        {
                            ClearInfoWindowText();
                            if (appClass.InternetStatus == AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_ERROR_ACTIVATING", cul) + appClass.currentDevice + res_man.GetString("TXT_SUBMIT_REG_AGAIN", cul));
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_ENSURE_ACT_INTERNET", cul) + appClass.currentDevice + res_man.GetString("TXT_DEVICE_SUBMIT_REG_AGAIN", cul));
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception from the device calls, the web service or the parsing is written
                // to the trace output and shown as the contact-assistance error.
                string strMessageError = ex.Message;
                System.Diagnostics.Trace.WriteLine("btnSubmitRegistration_Click exception: " + ex.ToString());
                ClearInfoWindowText();
                UpdateInfoWindowText(res_man.GetString("TXT_ERROR_ACTIVATING", cul) + appClass.currentDevice + res_man.GetString("TXT_CONTACT_DA_ASSISTANCE", cul) + "\n");
            }
        }

        /// <summary>
        /// Switches device feedback on or off by sending a six-byte command through _FlashTest. It
        /// reuses the shared connection when the appClass flags show it is already listed and
        /// configured, and otherwise uses the same retry counts as Enable. Returns true only when
        /// the command returns 0 and the reply confirms success. Any exception, including one from
        /// the final device reset, gives false.
        /// </summary>
        public bool SetFeedback(bool isEnabled)
        {
            bool ret = false;

            try
            {
                if (!appClass.isListDevicesOK)
                {
                    if (DACommsWrapper._ListDevices() == 1U)
                    {
                        appClass.isListDevicesOK = true;
                    }
                    else
                    {
                        for (int i = 0; i < 100; ++i)
                        {
                            if (DACommsWrapper._ListDevices() == 1U)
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
                        for (int i = 0; i < 5; ++i)
                        {
                            if (DACommsWrapper._HostConfigure(0U) == 0)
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

                    byte[] sTXbuffer = new byte[300];
                    byte[] rTXbuffer = new byte[300];

                    // Byte 0 is 0x5f, byte 1 selects the action (0x14 enables, 0x15 disables), and
                    // four 0x01 bytes follow. The length passed is 6, covering exactly these
                    // bytes.
                    sTXbuffer[0] = 0x5f;

                    //Enable /Disable feedback
                    if (isEnabled)
                        sTXbuffer[1] = 0x14;
                    else
                        sTXbuffer[1] = 0x15;

                    sTXbuffer[2] = 0x01;
                    sTXbuffer[3] = 0x01;
                    sTXbuffer[4] = 0x01;
                    sTXbuffer[5] = 0x01;

                    unsafe
                    {
                        fixed (byte* pnt_s = sTXbuffer)
                        {
                            int iIsReadOnly = DACommsWrapper._FlashTest(pnt_s, 6);
                            // Success needs a zero return and is read from byte 3 of the same
                            // buffer after the call, so the request bytes written above are
                            // expected to be overwritten by the reply.
                            if (iIsReadOnly == 0 && pnt_s[3] == 0x01)
                            {
                                ret = true;
                            }
                        }
                    }

                    // The flags are cleared and the device reset only when configuration
                    // succeeded. If listing worked but configuration failed, isListDevicesOK stays
                    // set, so the next routine skips listing.
                    appClass.isListDevicesOK = false;
                    appClass.isDAVINAHostConfigureOK = false;

                    try
                    {
                        DACommsWrapper._ResetDevice();
                    }
                    catch (Exception ex)
                    {
                        string strMessageError = ex.Message;
                        ret = false;
                    }
                }
            }
            catch (Exception ex)
            {
                string strMessageError = ex.Message;
                ret = false;
            }

            return ret;
        }
    }
}
