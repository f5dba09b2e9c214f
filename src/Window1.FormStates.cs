/*
 * Switches the main window between the basic and advanced 512 layouts, switches form controls on
 * or off, and resets the window and the shared appClass state when a device is disconnected. The
 * layout changes resize the window one pixel per step in a loop, shifting the same set of control
 * margins each time. The advanced resize runs 70 steps down and 70 steps back up, so the two must
 * be called in pairs. appClass.isAdvanced512Form records which layout is showing, and the
 * disconnect reset reads it to decide whether to shrink the window back. Setting the expander
 * fields to null makes cbxApplications_SelectionChanged rebuild the expanders the next time a
 * version list is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DAWebServiceAWS;
using System.Resources;
using System.Text;
using FTD2XX_NET;
using System.Data;
using System.Web.Services.Description;


namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        /// <summary>
        /// Convert form to show the 512 CANControl form - advanced
        /// </summary>
        private void UpdateFormFor512Advanced()
        {
            // Sets the flag before the layout changes so that UpdateFormDeviceDisconnected knows
            // the window is tall and needs shrinking. Nothing here checks the flag first, so each
            // call grows the window by another 70 pixels.
            appClass.isAdvanced512Form = true;

            // update visibility of controls               
            lblSoftware.Visibility = System.Windows.Visibility.Hidden;
            cbxApplications.Visibility = System.Windows.Visibility.Hidden;

            lblSoftwareVersion.Visibility = System.Windows.Visibility.Hidden;
            cbxVersion.Visibility = System.Windows.Visibility.Hidden;

            lblFirmwareVersText.Visibility = System.Windows.Visibility.Hidden;
            lblFirmwareVers.Visibility = System.Windows.Visibility.Hidden;

            lblFirmwareText.Visibility = System.Windows.Visibility.Hidden;
            lblFirmware.Visibility = System.Windows.Visibility.Hidden;

            // The loop below runs while Height <= start + 69 and adds 1 each time, so it runs 70
            // times. For example, a window 431 high ends at 501.
            double target_height = (mainAppWindow.Height + 69);

            // These margins are fixed starting points, not read from the controls. After the loop,
            // each control ends at this value plus or minus 70. For example, progressBar1's top
            // goes from 164 to 234.
            Thickness margin_border1 = new Thickness(0, 0, 0, 0);
            Thickness margin_textBox1 = new Thickness(23, 75, 52, 107);
            Thickness margin_progressBar1 = new Thickness(180, 164, 52, 0);
            Thickness margin_loadReflashBtn = new Thickness(23, 164, 0, 0);
            Thickness margin_btnAdvancedBasic = new Thickness(168, 129, 52, 0);
            Thickness margin_btnEna = new Thickness(174, 95, 0, 0);
            Thickness margin_btnEEPROM = new Thickness(174, 65, 0, 0);
            Thickness margin_panelRectPurchase = new Thickness(0, 0, 0, 0);
            Thickness margin_panelRectTrialApps = new Thickness(0, 0, 0, 0);
            Thickness margin_panelRectHome = new Thickness(0, 0, 0, 0);
            Thickness margin_panelRectNewRel = new Thickness(0, 0, 0, 0);

            // Toggles each pass so that the four coloured rectangles move only every second step.
            // Over 70 steps they move 35 times, so their top margin goes from 0 to -35.
            bool doOnce = false;

            // Every step writes the new margins back to the controls, so the window visibly grows
            // in one-pixel increments rather than jumping.
            while (mainAppWindow.Height <= target_height)
            {
                gridNewReleases.Height++;
                gridTrialApplications.Height++;
                tabCtrl.Height++;
                margin_btnAdvancedBasic.Top++;
                mainAppWindow.Height++;
                margin_border1.Top++;
                margin_textBox1.Bottom--;
                margin_textBox1.Top++;
                margin_progressBar1.Top++;
                margin_loadReflashBtn.Top++;
                margin_btnEna.Top++;
                margin_btnEEPROM.Top++;

                // The first pass only sets the flag, and the second pass moves the rectangles. The
                // pattern repeats, giving 35 moves from 70 passes.
                if (doOnce)
                {
                    doOnce = false;
                    margin_panelRectPurchase.Top--;
                    margin_panelRectTrialApps.Top--;
                    margin_panelRectHome.Top--;
                    margin_panelRectNewRel.Top--;
                }
                else
                {
                    doOnce = true;
                }

                // Thickness is a struct, so the loop changes local copies. The changes show only
                // once the copies are assigned back to each control's Margin here.
                rectanglePurchase.Margin = margin_panelRectPurchase;
                rectangleTrialApplications.Margin = margin_panelRectTrialApps;
                rectangleHome.Margin = margin_panelRectHome;
                rectangleNewReleases.Margin = margin_panelRectNewRel;

                btnEna.Margin = margin_btnEna;
                btnEEPROM.Margin = margin_btnEEPROM;
                btnAdvancedBasic.Margin = margin_btnAdvancedBasic;
                border1.Margin = margin_border1;
                textBox1.Margin = margin_textBox1;
                progressBar1.Margin = margin_progressBar1;
                ReflashBtn.Margin = margin_loadReflashBtn;
            }

            // The list boxes and Add/Remove/Reset buttons now sit in the space made by the resize,
            // replacing the single application and version combo boxes hidden above.
            lbxAssigned.Visibility = System.Windows.Visibility.Visible;
            lbxAvailable.Visibility = System.Windows.Visibility.Visible;
            btnAdd.Visibility = System.Windows.Visibility.Visible;
            btnResetSelection.Visibility = System.Windows.Visibility.Visible;
            btnRemove.Visibility = System.Windows.Visibility.Visible;
            lblAvailSoftware.Visibility = System.Windows.Visibility.Visible;
            lblLoadedSoftware.Visibility = System.Windows.Visibility.Visible;

            // Turns the editing buttons back on, because a previous DisableForm or
            // background-worker call may have left them off.
            btnAdd.IsEnabled = true;
            btnResetSelection.IsEnabled = true;
            btnRemove.IsEnabled = true;

            // The toggle button now offers the way back, so its caption and tooltip name the basic
            // layout.
            btnAdvancedBasic.Content = res_man.GetString("TXT_BASIC", cul);
            btnAdvancedBasic.ToolTip = res_man.GetString("TXT_CLICK_FOR_BASIC", cul);
            ReflashBtn.ToolTip = res_man.GetString("TXT_UPDATE_APP_VERS_SELECTED", cul);
        }

        /// <summary>
        /// Convert form to show the 512 CANControl form - basic.
        /// </summary>
        private void UpdateFormFor512Basic()
        {
            // Cleared first so the rest of the program treats the window as basic even if the
            // shrink below is skipped.
            appClass.isAdvanced512Form = false;

            // Shrinks only when the window is at least 500 high. On a shorter window, the layout
            // is left alone and only the combo box, labels and tooltips below are reset.
            if (mainAppWindow.Height >= 500)
            {
                // The loop runs while Height >= start - 69 and takes 1 each time, so it runs 70
                // times. For example, 501 ends at 431, undoing the 70-step growth in
                // UpdateFormFor512Advanced.
                double target_height = (mainAppWindow.Height - 69);

                // The starting margins are fixed values, set up for the tall layout. The
                // rectangles start at a top of 35 and lose 1 on every second step, ending at 0
                // after 35 moves.
                Thickness margin_border1 = new Thickness(0, 69, 0, 0);
                Thickness margin_textBox1 = new Thickness(23, 144, 52, 38);
                Thickness margin_progressBar1 = new Thickness(180, 233, 52, 0);
                Thickness margin_loadReflashBtn = new Thickness(23, 233, 0, 0);
                Thickness margin_btnAdvancedBasic = new Thickness(168, 198, 0, 0);
                Thickness margin_btnEna = new Thickness(174, 164, 0, 0);
                Thickness margin_btnEEPROM = new Thickness(174, 134, 0, 0);
                Thickness margin_panelRectPurchase = new Thickness(0, 35, 0, 0);
                Thickness margin_panelRectTrialApps = new Thickness(0, 35, 0, 0);
                Thickness margin_panelRectHome = new Thickness(0, 35, 0, 0);
                Thickness margin_panelRectNewRel = new Thickness(0, 35, 0, 0);

                // update visibility of controls
                lbxAssigned.Visibility = System.Windows.Visibility.Hidden;
                lbxAvailable.Visibility = System.Windows.Visibility.Hidden;
                btnAdd.Visibility = System.Windows.Visibility.Hidden;
                btnResetSelection.Visibility = System.Windows.Visibility.Hidden;
                btnRemove.Visibility = System.Windows.Visibility.Hidden;
                lblAvailSoftware.Visibility = System.Windows.Visibility.Hidden;
                lblLoadedSoftware.Visibility = System.Windows.Visibility.Hidden;

                // update visibility of controls in form                    
                bool doOnce = false;

                // Each step applies the new margins at once, so the shrink is animated in the same
                // way as the growth.
                while (mainAppWindow.Height >= target_height)
                {
                    gridNewReleases.Height--;
                    gridTrialApplications.Height--;
                    margin_btnAdvancedBasic.Top--;
                    mainAppWindow.Height--;
                    tabCtrl.Height--;
                    margin_border1.Top--;
                    margin_textBox1.Bottom++;
                    margin_textBox1.Top--;
                    margin_progressBar1.Top--;
                    margin_loadReflashBtn.Top--;
                    margin_btnEna.Top--;
                    margin_btnEEPROM.Top--;

                    // Same alternation as in the advanced resize: over 70 passes, the rectangles
                    // move 35 times.
                    if (doOnce)
                    {
                        doOnce = false;
                        margin_panelRectPurchase.Top--;
                        margin_panelRectTrialApps.Top--;
                        margin_panelRectHome.Top--;
                        margin_panelRectNewRel.Top--;
                    }
                    else
                    {
                        doOnce = true;
                    }

                    rectanglePurchase.Margin = margin_panelRectPurchase;
                    rectangleTrialApplications.Margin = margin_panelRectTrialApps;
                    rectangleHome.Margin = margin_panelRectHome;
                    rectangleNewReleases.Margin = margin_panelRectNewRel;

                    btnEna.Margin = margin_btnEna;
                    btnEEPROM.Margin = margin_btnEEPROM;
                    btnAdvancedBasic.Margin = margin_btnAdvancedBasic;
                    border1.Margin = margin_border1;
                    textBox1.Margin = margin_textBox1;
                    progressBar1.Margin = margin_progressBar1;
                    ReflashBtn.Margin = margin_loadReflashBtn;
                }
            }
            // The basic layout offers one combined entry instead of a list of applications. Its
            // text is built from two resource strings around appClass.currentDevice.
            cbxApplications.Items.Clear();

            cbxApplications.Items.Add(res_man.GetString("TXT_ALL_AVAILABLE_SPACE", cul) + appClass.currentDevice + 
                res_man.GetString("TXT_SPACE_APPLICATIONS", cul));
                       
            // Selecting index 0 raises cbxApplications_SelectionChanged, which rebuilds cbxVersion
            // from the selected item's text.
            cbxApplications.SelectedIndex = 0;

            // update visibility of controls
            lblSoftware.Visibility = System.Windows.Visibility.Visible;
            cbxApplications.Visibility = System.Windows.Visibility.Visible;

            lblSoftwareVersion.Visibility = System.Windows.Visibility.Hidden;
            cbxVersion.Visibility = System.Windows.Visibility.Hidden;

            lblFirmwareVersText.Visibility = System.Windows.Visibility.Hidden;
            lblFirmwareVers.Visibility = System.Windows.Visibility.Hidden;

            btnAdvancedBasic.Visibility = System.Windows.Visibility.Visible;

            // Empties the info window before the captions change, so text from the advanced layout
            // does not carry over.
            ClearInfoWindowText();
            DoEvents();

            btnAdvancedBasic.Content = res_man.GetString("TXT_ADVANCED", cul);
            btnAdvancedBasic.ToolTip = res_man.GetString("TXT_CLICK_FOR_ADVANCED_UPDATE_FEATURES", cul);
       
            ReflashBtn.ToolTip = res_man.GetString("TXT_CLICK_TO_UPDATE_THE_DEVICE", cul);
            // Focus moves to the update button, which is the main action in the basic layout.
            ReflashBtn.Focus();
        }
        
        
        /// <summary>
        /// Disable form controls used in a back ground worker class
        /// </summary>
        /// <param name="isEnable"></param>
        private void Bworker512SessionDataDisableForm(bool isEnable)
        {
            // Each control is changed in its own BeginInvoke, queued on the window's UI thread at
            // Send priority, so this method can be called from a background worker. BeginInvoke
            // returns at once, so the controls may not have changed yet when the method returns.
            // Unlike Bworker512DisableForm, this method switches tabUpdateApplications and leaves
            // tabHome alone.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                ReflashBtn.IsEnabled = isEnable;
            }), null);
            
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                lbxAssigned.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                lbxAvailable.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                btnAdd.IsEnabled = isEnable;
            }), null);
   
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                btnResetSelection.IsEnabled = isEnable;
            }), null);
            
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                btnRemove.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                btnAdvancedBasic.IsEnabled = isEnable;
            }), null);
            
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                tabTrialApplications.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                tabNewReleases.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {

                tabPurchase.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate 
            {
                tabUpdateApplications.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabPreferences.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabDTC.IsEnabled = isEnable;
            }), null);
        }

        /// <summary>
        /// Disable form controls for 512CAN model
        /// </summary>
        /// <param name="isEnable"></param>
        private void Bworker512DisableForm(bool isEnable)
        {
            // Same UI-thread queuing as Bworker512SessionDataDisableForm, but this method switches
            // tabHome instead of tabUpdateApplications. Each queued delegate captures isEnable, so
            // a later call with the opposite value queues its own updates after these.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                ReflashBtn.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                lbxAssigned.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                lbxAvailable.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                btnAdd.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                btnResetSelection.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                btnRemove.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                btnAdvancedBasic.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabTrialApplications.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabNewReleases.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {

                tabPurchase.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabHome.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabPreferences.IsEnabled = isEnable;
            }), null);

            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate
            {
                tabDTC.IsEnabled = isEnable;
            }), null);
        }

        /// <summary>
        /// Disable form controls
        /// </summary>
        /// <param name="isEnable"></param>
        private void DisableForm(bool isEnable)
        {
            // Sets the controls directly rather than through the Dispatcher, so the caller must
            // already be on the UI thread. This method leaves tabHome and tabPreferences as they
            // are.
            ReflashBtn.IsEnabled = isEnable;
            lbxAssigned.IsEnabled = isEnable;
            lbxAvailable.IsEnabled = isEnable;
            btnAdd.IsEnabled = isEnable;
            btnResetSelection.IsEnabled = isEnable;

            btnRemove.IsEnabled = isEnable;
            btnAdvancedBasic.IsEnabled = isEnable;

            tabTrialApplications.IsEnabled = isEnable;
            tabNewReleases.IsEnabled = isEnable;
            tabPurchase.IsEnabled = isEnable;
            tabUpdateApplications.IsEnabled = isEnable;

            tabDTC.IsEnabled = isEnable;
        }
        
        /// <summary>
        /// Update form after device has been disconnected
        /// </summary>
        private void UpdateFormDeviceDisconnected()
        {
            // Clearing the grids and the Home scroll viewers is wrapped in a try, so an exception
            // here still lets the rest of the reset run.
            try
            {
                if (appClass.isTrialSelected)
                {
                    appClass.isTrialSelected = false;
                }

                appClass.isSubscriptionReq = false;
                appClass.SubscriptionExpiryDate = string.Empty;

                // Removes every child of the trial and new-release grids. The content is rebuilt
                // when the next device's applications are listed.
                gridTrialApplications.Children.Clear();
                gridNewReleases.Children.Clear();
                // Only the expanders' scroll viewer goes: the adverts and the registration form stay.
                foreach (ScrollViewer sv in gridHome.Children.OfType<ScrollViewer>().ToList())
                {
                    gridHome.Children.Remove(sv);
                }

                // Nulling the expanders lets cbxApplications_SelectionChanged see that they are
                // gone and create new ones for the next device.
                expUpdates = null;
                expTrialApps = null;
                expNewReleases = null;
            }
            catch (Exception er)
            {
                // The exception is caught and the reset carries on. Its message is kept only in
                // this local.
                string err = er.Message;
            }

            // These flags are set again outside the try, so they are cleared even if the try
            // failed before reaching them.
            appClass.isTrialSelected = false;
            appClass.isSubscriptionReq = false;
            appClass.SubscriptionExpiryDate = string.Empty;

            // dict is dropped along with the rest of the per-device data.
            dict = null;

            ClearInfoWindowText();
            appClass.InfoWindowBuffer = string.Empty;

            lbxAssigned.Visibility = System.Windows.Visibility.Hidden;
            lbxAvailable.Visibility = System.Windows.Visibility.Hidden;
            btnAdd.Visibility = System.Windows.Visibility.Hidden;
            btnResetSelection.Visibility = System.Windows.Visibility.Hidden;

            btnRemove.Visibility = System.Windows.Visibility.Hidden;
            lblAvailSoftware.Visibility = System.Windows.Visibility.Hidden;
            lblLoadedSoftware.Visibility = System.Windows.Visibility.Hidden;
            btnAdvancedBasic.Visibility = System.Windows.Visibility.Hidden;
            btnAdvancedBasic.IsEnabled = true;

            lblSoftware.Visibility = Visibility.Visible;
            cbxApplications.Visibility = Visibility.Visible;
            lblSoftwareVersion.Visibility = Visibility.Visible;
            cbxVersion.Visibility = Visibility.Visible;
            lblFirmwareVersText.Visibility = Visibility.Visible;
            lblFirmwareVers.Visibility = Visibility.Visible;
            lblFirmwareText.Visibility = Visibility.Visible;
            lblFirmware.Visibility = Visibility.Visible;
            btnEna.Visibility = Visibility.Hidden;
            btnEEPROM.Visibility = Visibility.Hidden;
            tabTrialApplications.Visibility = Visibility.Hidden;

            ClearErrorLabels();
            
            cbxTownText.Items.Clear(); 
            cbxDealerText.Items.Clear();
            txtLine1Text.Text = string.Empty;
            txtLine2Text.Text = string.Empty;
            txtPAGCodeText.Text = string.Empty;
            txtCompanyNameText.Text = string.Empty;
            txtCountyText.Text = string.Empty;
            txtEmailText.Text = string.Empty;
            txtReEnterEmailText.Text = string.Empty;
            txtPostcodeText.Text = string.Empty;
            txtTelephoneText.Text = string.Empty;

            ReflashBtn.IsEnabled = false;

            // Version numbers go back to 0, so later comparisons start from no known version.
            appClass.Version = 0;
            appClass.currentVersion = 0;

            // clear apps512

            appClass.apps512Existing = null;
            // All the per-device application lists are set to null rather than emptied. Code that
            // reads them afterwards has to allow for null, as cbxApplications_SelectionChanged
            // does for appClass.apps.
            appClass.apps512 = null;
            appClass.apps = null;
            appClass.manufacturer = null;
            appClass.apps512ForDeletion = null;
            appClass.apps512Deleted = null;
            appClass.apps512Added = null;
            appClass.apps512Selected = null;
            // The connection flags and device identity are reset, and the device type goes back to
            // DAVINA, ready for whatever device is attached next.
            appClass.isDAVINAHostConfigureOK = false;
            appClass.isListDevicesOK = false;
            appClass.isRTCSet = false;
            appClass.isInactive = false;
            appClass.DADevice = AppClass.DADeviceType.DAVINA;
            appClass.isAutoUpdateTrial = false;
            appClass.isRNDIS = false;
            appClass.PartNumber = string.Empty;
            appClass.SerialNumber = string.Empty;
            appClass.Language = string.Empty;
            appClass.isReadOnlyFS = false;
            appClass.isAWSDatabase = false;

            // Moves off the trial tab, which was hidden above, so the selected tab is not one the
            // user can no longer see.
            if (tabTrialApplications.IsSelected)
            {
                tabHome.IsSelected = true;
            }

            appClass.isSendingFeedback = false;

            // The flag must still be set here: UpdateForm512DisconnectedAdvanced shrinks the
            // window only because this check finds the advanced layout is showing. That is why the
            // flag is cleared only afterwards.
            if (appClass.isAdvanced512Form)
            {
                UpdateForm512DisconnectedAdvanced();
            }

            // The flag is cleared again here, because the call above is skipped when the layout
            // was already basic.
            appClass.isAdvanced512Form = false;
            appClass.isTurkish = false;

            // All five DTC slots get the same reset: erase and download are switched off and the
            // date, registration and VIN boxes are emptied.
            btnEraseDTCSlot1.IsEnabled = false;
            btnDownloadDTCSlot1.IsEnabled = false;

            txtSlot1Date.Text = string.Empty;
            txtSlot1Registration.Text = string.Empty;
            txtSlot1VIN.Text = string.Empty;
                        
            btnEraseDTCSlot2.IsEnabled = false;
            btnDownloadDTCSlot2.IsEnabled = false;

            txtSlot2Date.Text = string.Empty;
            txtSlot2Registration.Text = string.Empty;
            txtSlot2VIN.Text = string.Empty;
            
            btnEraseDTCSlot3.IsEnabled = false;
            btnDownloadDTCSlot3.IsEnabled = false;

            txtSlot3Date.Text = string.Empty;
            txtSlot3Registration.Text = string.Empty;
            txtSlot3VIN.Text = string.Empty;
            
            btnEraseDTCSlot4.IsEnabled = false;
            btnDownloadDTCSlot4.IsEnabled = false;

            txtSlot4Date.Text = string.Empty;
            txtSlot4Registration.Text = string.Empty;
            txtSlot4VIN.Text = string.Empty;
            
            btnEraseDTCSlot5.IsEnabled = false;
            btnDownloadDTCSlot5.IsEnabled = false;

            txtSlot5Date.Text = string.Empty;
            txtSlot5Registration.Text = string.Empty;
            txtSlot5VIN.Text = string.Empty;

            lblDTCInformation.Content = string.Empty;

            // The Preferences tab is hidden and returned to its language-only content. The Wi-Fi
            // controls are hidden until a device that needs them is connected.
            tabPreferences.Visibility = Visibility.Hidden;
            tabPreferences.Header = res_man.GetString("TXT_PREFERENCES", cul);
            lblLanguages.Visibility = Visibility.Visible;
            cbxLanguages.Visibility = Visibility.Visible;
            btnLanguages.Visibility = Visibility.Visible;
            lblLanguageFromReg.Visibility = Visibility.Visible;
            lblWifiSettings.Visibility = Visibility.Hidden;
            lblWifiName.Visibility = Visibility.Hidden;
            txtWifiName.Visibility = Visibility.Hidden;
            lblWifiSecurity.Visibility = Visibility.Hidden;
            cbxWifiSecurity.Visibility = Visibility.Hidden;
            lblWifiPassword.Visibility = Visibility.Hidden;
            txtWifiPassword.Visibility = Visibility.Hidden;
            btnConfigureWifi.Visibility = Visibility.Hidden;

            tabDTC.Visibility = Visibility.Hidden;

            // Always ends on the Home tab, whichever tab was open before the disconnect.
            tabHome.IsSelected = true;
        }
        
        /// <summary>
        /// Update form after device has been disconnected - 512
        /// </summary>
        private void UpdateForm512DisconnectedAdvanced()
        {
            // Unlike UpdateFormDeviceDisconnected, this method clears only the new-releases grid
            // and the Home scroll viewers, and any exception is caught so the reset continues.
            try
            {
                gridNewReleases.Children.Clear();
                
                // Only the expanders' scroll viewer goes: the adverts and the registration form stay.
                foreach (ScrollViewer sv in gridHome.Children.OfType<ScrollViewer>().ToList())
                {
                    gridHome.Children.Remove(sv);
                }

                expUpdates = null;
                expTrialApps = null;
                expNewReleases = null;
            }
            catch (Exception er)
            {
                string err = er.Message;
            }

            // These per-device flags are reset here as well as in UpdateFormDeviceDisconnected, so
            // this method leaves them cleared even when it is called on its own.
            appClass.isTrialSelected = false;
            appClass.isSubscriptionReq = false;
            appClass.SubscriptionExpiryDate = string.Empty;

            dict = null;

            ClearInfoWindowText();
            appClass.InfoWindowBuffer = string.Empty;

            lbxAssigned.Visibility = System.Windows.Visibility.Hidden;
            lbxAvailable.Visibility = System.Windows.Visibility.Hidden;
            btnAdd.Visibility = System.Windows.Visibility.Hidden;
            btnResetSelection.Visibility = System.Windows.Visibility.Hidden;

            btnRemove.Visibility = System.Windows.Visibility.Hidden;
            lblAvailSoftware.Visibility = System.Windows.Visibility.Hidden;
            lblLoadedSoftware.Visibility = System.Windows.Visibility.Hidden;

            // The toggle button is enabled but hidden, so it starts in a usable state when a 512
            // device shows it again.
            btnAdvancedBasic.IsEnabled = true;
            btnAdvancedBasic.Visibility = System.Windows.Visibility.Hidden;

            // The shrink has no 500-height check, so this method assumes the advanced layout is
            // showing. Its caller checks isAdvanced512Form before calling it. The loop runs 70
            // times, as in UpdateFormFor512Basic.
            double target_height = (mainAppWindow.Height - 69);

            Thickness margin_border1 = new Thickness(0, 69, 0, 0);
            Thickness margin_textBox1 = new Thickness(23, 144, 52, 38);
            Thickness margin_progressBar1 = new Thickness(180, 233, 52, 0);
            Thickness margin_loadReflashBtn = new Thickness(23, 233, 0, 0);
            Thickness margin_btnAdvancedBasic = new Thickness(168, 198, 52, 0);
            Thickness margin_btnEna = new Thickness(174, 164, 0, 0);
            Thickness margin_btnEEPROM = new Thickness(174, 134, 0, 0);
            // The rectangles start at -35, where the advanced growth left them, and go up by 1 on
            // every second step, so after 35 moves they are back at 0.
            Thickness margin_panelRectPurchase = new Thickness(0, -35, 0, 0);
            Thickness margin_panelRectTrialApps = new Thickness(0, -35, 0, 0);
            Thickness margin_panelRectHome = new Thickness(0, -35, 0, 0);
            Thickness margin_panelRectNewRel = new Thickness(0, -35, 0, 0);

            // update visibility of controls in form                    
            bool doOnce = false;

            // Each step shrinks the window, tab control and grids by one pixel and writes the
            // shifted margins back to the controls.
            while (mainAppWindow.Height >= target_height)
            {
                gridNewReleases.Height--;
                gridTrialApplications.Height--;
                margin_btnAdvancedBasic.Top--;
                mainAppWindow.Height--;
                tabCtrl.Height--;
                margin_border1.Top--;
                margin_textBox1.Bottom++;
                margin_textBox1.Top--;
                margin_progressBar1.Top--;
                margin_loadReflashBtn.Top--;
                margin_btnEna.Top--;
                margin_btnEEPROM.Top--;

                // The alternation gives 35 rectangle moves from the 70 passes, matching the 35
                // moves made while growing.
                if (doOnce)
                {
                    doOnce = false;
                    margin_panelRectPurchase.Top++;
                    margin_panelRectTrialApps.Top++;
                    margin_panelRectHome.Top++;
                    margin_panelRectNewRel.Top++;
                }
                else
                {
                    doOnce = true;
                }

                rectanglePurchase.Margin = margin_panelRectPurchase;
                rectangleTrialApplications.Margin = margin_panelRectTrialApps;
                rectangleHome.Margin = margin_panelRectHome;
                rectangleNewReleases.Margin = margin_panelRectNewRel;

                btnEna.Margin = margin_btnEna;
                btnEEPROM.Margin = margin_btnEEPROM;
                btnAdvancedBasic.Margin = margin_btnAdvancedBasic;
                border1.Margin = margin_border1;
                textBox1.Margin = margin_textBox1;
                progressBar1.Margin = margin_progressBar1;
                ReflashBtn.Margin = margin_loadReflashBtn;
            }

            // The single-selection combo boxes and firmware labels come back in place of the
            // advanced list boxes hidden above.
            lblSoftware.Visibility = Visibility.Visible;
            cbxApplications.Visibility = Visibility.Visible;
            lblSoftwareVersion.Visibility = Visibility.Visible;
            cbxVersion.Visibility = Visibility.Visible;
            lblFirmwareVersText.Visibility = Visibility.Visible;
            lblFirmwareVers.Visibility = Visibility.Visible;
            lblFirmwareText.Visibility = Visibility.Visible;
            lblFirmware.Visibility = Visibility.Visible;
            lblDTCInformation.Content = string.Empty;
            btnEna.Visibility = Visibility.Hidden;
            btnEEPROM.Visibility = Visibility.Hidden;
            ReflashBtn.IsEnabled = false;

            // Cleared here because this method can run outside UpdateFormDeviceDisconnected.
            appClass.isAdvanced512Form = false;

            // clear apps512

            appClass.apps512Existing = null;
            // Same per-device reset as in UpdateFormDeviceDisconnected: the application lists are
            // set to null and the device flags and identity return to their defaults.
            appClass.apps512 = null;
            appClass.apps = null;
            appClass.manufacturer = null;
            appClass.apps512ForDeletion = null;
            appClass.apps512Deleted = null;
            appClass.apps512Added = null;
            appClass.apps512Selected = null;
            appClass.isDAVINAHostConfigureOK = false;
            appClass.isListDevicesOK = false;
            appClass.isRTCSet = false;
            appClass.isInactive = false;
            appClass.DADevice = AppClass.DADeviceType.DAVINA;
            appClass.isAutoUpdateTrial = false;
            appClass.isRNDIS = false;
            appClass.PartNumber = string.Empty;
            appClass.SerialNumber = string.Empty;
            appClass.Language = string.Empty;
            appClass.isReadOnlyFS = false;
            appClass.isAWSDatabase = false;

            // The toggle's caption goes back to the advanced wording, so the next 512 device
            // starts from the basic layout.
            tabTrialApplications.Visibility = Visibility.Hidden;
            appClass.isTurkish = false;
            btnAdvancedBasic.Content = res_man.GetString("TXT_ADVANCED", cul);

            // Each of the five DTC slots has its buttons switched off and its date, registration
            // and VIN boxes emptied.
            btnEraseDTCSlot1.IsEnabled = false;
            btnDownloadDTCSlot1.IsEnabled = false;

            txtSlot1Date.Text = string.Empty;
            txtSlot1Registration.Text = string.Empty;
            txtSlot1VIN.Text = string.Empty;
                        
            btnEraseDTCSlot2.IsEnabled = false;
            btnDownloadDTCSlot2.IsEnabled = false;

            txtSlot2Date.Text = string.Empty;
            txtSlot2Registration.Text = string.Empty;
            txtSlot2VIN.Text = string.Empty;
            
            btnEraseDTCSlot3.IsEnabled = false;
            btnDownloadDTCSlot3.IsEnabled = false;

            txtSlot3Date.Text = string.Empty;
            txtSlot3Registration.Text = string.Empty;
            txtSlot3VIN.Text = string.Empty;
            
            btnEraseDTCSlot4.IsEnabled = false;
            btnDownloadDTCSlot4.IsEnabled = false;

            txtSlot4Date.Text = string.Empty;
            txtSlot4Registration.Text = string.Empty;
            txtSlot4VIN.Text = string.Empty;
            
            btnEraseDTCSlot5.IsEnabled = false;
            btnDownloadDTCSlot5.IsEnabled = false;

            txtSlot5Date.Text = string.Empty;
            txtSlot5Registration.Text = string.Empty;
            txtSlot5VIN.Text = string.Empty;

            // The Preferences tab is hidden and reset to its language controls, and the Wi-Fi
            // settings are hidden.
            tabPreferences.Visibility = Visibility.Hidden;

            tabPreferences.Header = res_man.GetString("TXT_PREFERENCES", cul);
            lblLanguages.Visibility = Visibility.Visible;
            cbxLanguages.Visibility = Visibility.Visible;
            btnLanguages.Visibility = Visibility.Visible;
            lblLanguageFromReg.Visibility = Visibility.Visible;
            lblWifiSettings.Visibility = Visibility.Hidden;
            lblWifiName.Visibility = Visibility.Hidden;
            txtWifiName.Visibility = Visibility.Hidden;
            lblWifiSecurity.Visibility = Visibility.Hidden;
            cbxWifiSecurity.Visibility = Visibility.Hidden;
            lblWifiPassword.Visibility = Visibility.Hidden;
            txtWifiPassword.Visibility = Visibility.Hidden;
            btnConfigureWifi.Visibility = Visibility.Hidden;

            tabDTC.Visibility = Visibility.Hidden;

            appClass.isSendingFeedback = false;
        }
        
        /// <summary>
        /// Feature to carry out when version index changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the list is cleared or nothing is chosen, so only a real
            // selection enables the update button. This handler never disables the button.
            if (cbxVersion.SelectedIndex >= 0)
            {
                ReflashBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Feature to carry out when software selection index changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
         private void cbxApplications_SelectionChanged(object sender, SelectionChangedEventArgs e)
         {
            // Exceptions are caught, so a bad entry leaves the version list in whatever state it
            // reached rather than stopping the window.
            try
            {
                // Clearing first means the version list shows only versions of the newly selected
                // application. If nothing matches, the list stays empty.
                cbxVersion.Items.Clear();

                if (appClass.apps != null)
                {
                    // Each entry in appClass.apps is compared by key against the selected item's
                    // text. Only the matching application contributes versions.
                    foreach (KeyValuePair<string, AppClass.App> entry in appClass.apps)
                    {
                        if (cbxApplications.SelectedItem != null)
                        {
                            if (entry.Key == cbxApplications.SelectedItem.ToString())
                            {

                                foreach (KeyValuePair<string, AppClass.App.AppVers> appVers in entry.Value.appver)
                                {
                                    // The Contains check keeps each version number once, even if
                                    // more than one version entry carries the same number.
                                    if (!(cbxVersion.Items.Contains(appVers.Value.VersionNumber)))
                                    {
                                        cbxVersion.Items.Add(appVers.Value.VersionNumber);
                                    }
                                }
                            }
                        }
                    }
                }
                // The labels, expanders and application info are updated only when at least one
                // version was found.
                if (cbxVersion.Items.Count > 0)
                {
                    // Selecting the first version raises cbxVersion_SelectionChanged, which
                    // enables the update button.
                    cbxVersion.SelectedIndex = 0;
                    // DecodeApp's result is shown only if it is not empty, so an empty result
                    // leaves the firmware labels as they were.
                    string manName = DecodeApp(appClass.Application);
                    if (manName != string.Empty)
                    {
                        lblFirmware.Content = res_man.GetString("TXT_SOFTWARE", cul) + ":";
                        lblFirmwareText.Content = manName;
                        lblFirmwareVersText.Content = appClass.Version.ToString();
                    }

                    if (cbxVersion.Items.Count > 0)
                    {
                        // The expanders are created only when missing. After a disconnect has set
                        // them to null, the first version list for the next device builds them
                        // again.
                        if (expNewReleases == null)
                        {
                            CreateNewReleasesExpander();
                        }
                        if (expUpdates == null)
                        {
                            txtBlockHome.Visibility = Visibility.Hidden; // text messsage
                            CreateHomeExpander();
                        }

                        // ApplicationInfo runs on every selection that finds versions, not only
                        // when the expanders are first created.
                        ApplicationInfo();
                    }
                }
            }
            catch (Exception er)
            {
                // The exception message is kept only in this local, and the handler returns
                // normally.
                string err = er.Message;
            }
         }
    }
}
