/*
 * Builds the main window's tabbed layout in code and handles the language-preference and
 * EEPROM-writing buttons. InitializeComponent creates the controls, stores them in the fields
 * declared here and wires their events; the handlers then work through those fields. The language
 * save writes a language name under a per-machine registry key, choosing the native or the
 * Wow6432Node path by whether a 'cul' value can be read, and Get512LanguageFromReg reads it back
 * in the same order. The EEPROM handler retries a device-specific write on the UI thread with
 * short sleeps, may cycle the USB port, and reports the outcome to the info text.
 */
namespace SelteRio
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Shapes;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Controls.Primitives;
    using Microsoft.Win32;
    using FTD2XX_NET;
    using System.Web.Services;
    using System.IO.Ports;
    using PdfSharp.Pdf;
    using PdfSharp.Drawing;
    using PdfSharp.Drawing.Layout;
    using WinSCP;


    public partial class Window1 : Window, IProgressContext
    {
        /// <summary>
        /// Points at the window itself once InitializeComponent runs, so the Loaded and Closing
        /// subscriptions made through it land on this window.
        /// </summary>
        internal Window1 mainAppWindow;
        internal TabControl tabCtrl;
        internal TabItem tabHome;
        internal Rectangle rectangleHome;
        internal Canvas tbybCanvas;
        internal Border border2;
        internal TextBlock txtBlockHome;
        internal ProgressBar progressBarHome;
        internal Grid gridHome;
        internal Image advertImage1;
        internal TextBlock advertTitle1;
        internal TextBlock advertText1;
        internal RadioButton rbFranchise;
        internal RadioButton rbIndependant;
        internal Label lblRegistrationTitle;
        internal Label lblName;
        internal Label lblEmail;
        internal Label lblReEnterEmail;
        internal Label lblCompanyName;
        internal Label lblTelephone;
        internal Label lblEmailWarn1;
        internal Label lblEmailWarn2;
        internal Label lblEmailWarn3;
        internal Label lblEmailWarn4;
        internal TextBox txtNameText;
        internal TextBox txtEmailText;
        internal TextBox txtReEnterEmailText;
        internal TextBox txtCompanyNameText;
        internal TextBox txtTelephoneText;
        internal Button btnSubmitRegistration;
        internal Label lblPAGCode;
        internal Label lblLine1;
        internal Label lblLine2;
        internal Label lblTown;
        internal Label lblCounty;
        internal Label lblPostcode;
        internal Label lblCountry;
        internal TextBox txtPAGCodeText;
        internal TextBox txtLine1Text;
        internal TextBox txtLine2Text;
        internal TextBox txtTownText;
        internal TextBox txtCountyText;
        internal TextBox txtPostcodeText;
        internal ComboBox cbxCountryText;
        internal ComboBox cbxTownText;
        internal ComboBox cbxDealerText;
        internal Label lblRequiredFields;
        internal Label lblRegisterText;
        internal TabItem tabUpdateApplications;
        internal Grid gridWindow;
        internal Rectangle rectangle1;
        internal Button btnAdvancedBasic;
        internal Button btnAdd;
        internal Button btnResetSelection;
        internal Button btnRemove;
        internal TextBox Firmware_TextBox;
        internal Button button2;
        internal Button ReflashBtn;
        internal ProgressBar progressBar1;
        internal TextBlock StatusText;
        internal TextBox textBox1;
        internal Button button3;
        internal Button SelectFirmware_Btn;
        internal Button GetFirmwareBtn;
        internal Button button1;
        internal Button btnCheckForUpdates;
        internal ComboBox cbxApplications;
        internal Label lblSoftware;
        internal Label lblSoftwareVersion;
        internal ComboBox cbxVersion;
        internal Label lblDeviceConnected;
        internal Label lblPartName;
        internal Label lblPartNameText;
        internal Label lblPartNumberText;
        internal Label lblPartNumber;
        internal Label lblSerialNumber;
        internal Label lblSerialNumberText;
        internal Label lblFirmwareText;
        internal Label lblFirmware;
        internal Label lblFirmwareVers;
        internal Label lblFirmwareVersText;
        internal Label lblInternetConn;
        internal Button btnDownloadApp;
        internal ListBox lbxAvailable;
        internal ListBox lbxAssigned;
        internal Label lblAvailSoftware;
        internal Label lblLoadedSoftware;
        internal Button btnEna;
        internal Button btnEEPROM;
        internal TabItem tabNewReleases;
        internal Rectangle rectangleNewReleases;
        internal Grid gridNewReleases;
        internal TabItem tabPurchase;
        internal Rectangle rectanglePurchase;
        internal Grid gridPurchase;
        internal TextBlock tbPurchase;
        internal TabItem tabPreferences;
        internal Rectangle rectanglePreferences;
        internal Grid gridPreferences;
        internal Label lblLanguages;
        internal ComboBox cbxLanguages;
        internal Button btnLanguages;
        internal Label lblLanguageFromReg;
        internal TextBlock lblWifiSettings;
        internal Label lblWifiName;
        internal TextBox txtWifiName;
        internal Label lblWifiSecurity;
        internal ComboBox cbxWifiSecurity;
        internal Label lblWifiPassword;
        internal TextBox txtWifiPassword;
        internal Button btnConfigureWifi;
        internal TabItem tabDTC;
        internal Rectangle rectangleDTC;
        internal Label lblDTCInformation;
        internal Label lblDTCSlot1;
        internal TextBox txtSlot1VIN;
        internal Label lblDTCSlot1Date;
        internal TextBox txtSlot1Date;
        internal Label lblDTCSlot1Time;
        internal TextBox txtSlot1Registration;
        internal Button btnDownloadDTCSlot1;
        internal Button btnEraseDTCSlot1;
        internal Label lblDTCSlot2;
        internal TextBox txtSlot2VIN;
        internal Label lblDTCSlot2Date;
        internal TextBox txtSlot2Date;
        internal Label lblDTCSlot2Time;
        internal TextBox txtSlot2Registration;
        internal Button btnDownloadDTCSlot2;
        internal Button btnEraseDTCSlot2;
        internal Label lblDTCSlot3;
        internal TextBox txtSlot3VIN;
        internal Label lblDTCSlot3Date;
        internal TextBox txtSlot3Date;
        internal Label lblDTCSlot3Time;
        internal TextBox txtSlot3Registration;
        internal Button btnDownloadDTCSlot3;
        internal Button btnEraseDTCSlot3;
        internal Label lblDTCSlot4;
        internal TextBox txtSlot4VIN;
        internal Label lblDTCSlot4Date;
        internal TextBox txtSlot4Date;
        internal Label lblDTCSlot4Time;
        internal TextBox txtSlot4Registration;
        internal Button btnDownloadDTCSlot4;
        internal Button btnEraseDTCSlot4;
        internal Label lblDTCSlot5;
        internal TextBox txtSlot5VIN;
        internal Label lblDTCSlot5Date;
        internal TextBox txtSlot5Date;
        internal Label lblDTCSlot5Time;
        internal TextBox txtSlot5Registration;
        internal Button btnDownloadDTCSlot5;
        internal Button btnEraseDTCSlot5;
        internal TabItem tabTrialApplications;
        internal Rectangle rectangleTrialApplications;
        internal Grid gridTrialApplications;
        internal Image DAGraphicBanner;
        internal Border border1;
        internal Image imageDeviceConnected;
        internal Image imageWorld;

        /// <summary>
        /// Plain holder of two strings with no validation; either may be null.
        /// </summary>
        public class Vehicle
        {
            public string VIN { get; set; }
            public string Registration { get; set; }
        }

        /// <summary>
        /// Plain record of five strings; ReleaseDate is kept as text and is not parsed here.
        /// </summary>
        public class DACANFirmware
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string File { get; set; }
            public string ReleaseDate { get; set; }
            public string Comments { get; set; }
        }

        /// <summary>
        /// Static, so one reference is shared by every Window1 instance; it starts as null.
        /// </summary>
        private static MemoryStream mem = null;

        /// <summary>
        /// Static fixed-size buffers shared by all instances: 100 bytes and 1 byte, sizes set here
        /// and not changed in this code.
        /// </summary>
        public static byte[] AppSw = new byte[100];
        public static byte[] AppSwLength = new byte[1];

        /// <summary>
        /// Asks for confirmation, maps the localized combo text to a lowercase language name,
        /// writes it to the registry and reads it back to confirm the save. On success it offers to
        /// apply the language at once by starting the reflash flow. Nothing happens when no
        /// language is selected or when the user answers anything but Yes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Catch-all handler")]
        private void btnLanguages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cbxLanguages.SelectedValue != null)
                {
                    // The WPF result is cast to the Windows Forms enum; the comparison with Yes
                    // holds because both enums give Yes the same value, 6.
                    System.Windows.Forms.DialogResult dlgRes = (System.Windows.Forms.DialogResult)System.Windows.MessageBox.Show(res_man.GetString("TXT_LANUGAGE_PREFERENCE", cul) + cbxLanguages.SelectedValue.ToString() + "?", "DA App Hub", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (dlgRes == System.Windows.Forms.DialogResult.Yes)
                    {
                        // If the selection matches none of the eight names below, lang512 stays
                        // empty and that empty string is what gets written.
                        string lang512 = string.Empty;
                        if (this.cbxLanguages != null)
                        {
                            // Matching is on localized display text, so it only works while these
                            // strings come from the same res_man keys and cul that
                            // PopulateLanguages used to fill the combo.
                            if (res_man.GetString("TXT_ENGLISH", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "english";
                            }
                            else if (res_man.GetString("TXT_FRENCH", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "french";
                            }
                            else if (res_man.GetString("TXT_GERMAN", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "german";
                            }
                            else if (res_man.GetString("TXT_ITALIAN", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "italian";
                            }
                            else if (res_man.GetString("TXT_SPANISH", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "spanish";
                            }
                            else if (res_man.GetString("TXT_DUTCH", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "dutch";
                            }
                            else if (res_man.GetString("TXT_PORTUGUESE", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "portuguese";
                            }
                            else if (res_man.GetString("TXT_CHINESE", cul) == cbxLanguages.SelectedValue.ToString())
                            {
                                lang512 = "chinese";
                            }

                            // The first path is the native view of the key; the second is the
                            // Wow6432Node path that WOW64 uses for 32-bit registry data.
                            string namekey64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\ValteLio Ltd\DA App Hub\Lang";
                            string namekey32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ValteLio Ltd\DA App Hub\Lang";

                            // if it's a 64 bit PC, 'cul' will be in the HKEY_LOCAL_MACHINE\SOFTWARE\ValteLio Ltd\DA App Hub as set in the install file
                            // GetValue returns null while the Lang key does not exist yet, e.g. on first use.
                            string regData = (Microsoft.Win32.Registry.GetValue(namekey64, "cul", "not_found") ?? "not_found").ToString();
                            // Set only by a read-back that returns exactly lang512, so a write
                            // that silently lands elsewhere is reported as a failure.
                            bool savedOkay = false;
                            if (regData != "not_found")
                            {
                                // Registry.SetValue creates the Lang key if it does not exist yet.
                                Microsoft.Win32.Registry.SetValue(namekey64, "512Lang", lang512, RegistryValueKind.String);
                                if (Microsoft.Win32.Registry.GetValue(namekey64, "512Lang", "not_found").ToString() == lang512)
                                {
                                    savedOkay = true;
                                }
                            }
                            // otherwise it's a 32 bit PC and that same data will be in 'HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ValteLio Ltd\DA App Hub' 
                            else
                            {
                                Microsoft.Win32.Registry.SetValue(namekey32, "512Lang", lang512, RegistryValueKind.String);
                                if (Microsoft.Win32.Registry.GetValue(namekey32, "512Lang", "not_found").ToString() == lang512)
                                {
                                    savedOkay = true;
                                }
                            }

                            if (savedOkay)
                            {
                                System.Windows.Forms.DialogResult questionResponse = (System.Windows.Forms.DialogResult)System.Windows.MessageBox.Show(cbxLanguages.SelectedValue.ToString() + " " + res_man.GetString("TXT_SPACE_SAVED", cul) + "\n\n" + res_man.GetString("TXT_UPDATE_LANGUAGE_NOW", cul), "DA App Hub", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                if (questionResponse == System.Windows.Forms.DialogResult.Yes)
                                {
                                    // Both flags are cleared before the update tab is selected and
                                    // ReflashBtn_Click is called directly with null event args,
                                    // running the reflash path as if the button had been pressed.
                                    appClass.isAdvanced512Form = false;
                                    appClass.isAutoUpdateTrial = false;
                                    tabUpdateApplications.IsSelected = true;
                                    ReflashBtn_Click(this, null);
                                }
                            }
                            else
                            {
                                MessageBox.Show(res_man.GetString("TXT_ERROR_SAVE_PREFS", cul), "DA App Hub", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // Classifies by message text rather than exception type; any failure whose message
                // lacks this phrase gets the generic save error.
                if (excep.Message.Contains("Access to the registry"))
                {
                    MessageBox.Show(res_man.GetString("TXT_LOCAL_ADMIN", cul), "DA App Hub", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    MessageBox.Show(res_man.GetString("TXT_ERROR_SAVE_PREFS", cul), "DA App Hub", System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Returns the stored language name, or "english" when it is stored in neither key.
        /// Example: no native key and no Wow6432Node value gives "not_found" from the first read,
        /// then "english" from the second. If a read throws, the value last assigned is returned:
        /// string.Empty when the first read fails, "not_found" when the second does.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Catch-all handler")]
        private string Get512LanguageFromReg()
        {
            string lang512 = string.Empty;

            try
            {
                string subkey64 = @"HKEY_LOCAL_MACHINE\SOFTWARE\ValteLio Ltd\DA App Hub\Lang";
                string subkey32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ValteLio Ltd\DA App Hub\Lang";

                // The native key is tried first. If the value or the key is missing there, the
                // Wow6432Node key is read with "english" as its default.
                lang512 = (Microsoft.Win32.Registry.GetValue(subkey64, "512Lang", "not_found") ?? "not_found").ToString();
                // otherwise it's a 32 bit PC and that same data will be in 'HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\ValteLio Ltd\DA App Hub' 
                if (lang512 == "not_found")
                {
                    // GetValue returns the "english" default when only the value is missing but
                    // null when the key itself is missing, which is why the null check follows.
                    lang512 = (string)Microsoft.Win32.Registry.GetValue(subkey32, "512Lang", "english");
                    if (lang512 == null)
                    {
                        lang512 = "english";
                    }
                }
            }
            catch (Exception)
            {
            }

            return lang512;
        }

        /// <summary>
        /// Empty on purpose of behaviour: changing the selection saves nothing; only
        /// btnLanguages_Click reads SelectedValue.
        /// </summary>
        private void cbxLanguages_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The object parameter is ignored; the single-object shape matches callbacks such as
        /// SendOrPostCallback. Each of these resets sets its bar to 0, and six such methods exist
        /// for the two bars.
        /// </summary>
        private void ResetProgressBar1A(object e)
        {
            progressBar1.Value = 0;
        }

        private void ResetProgressBar1B(object e)
        {
            progressBar1.Value = 0;
        }

        private void ResetProgressBarHomeA(object e)
        {
            progressBarHome.Value = 0;
        }

        private void ResetProgressBar1C(object e)
        {
            progressBar1.Value = 0;
        }

        private void ResetProgressBar1D(object e)
        {
            progressBar1.Value = 0;
        }

        private void ResetProgressBarHomeB(object e)
        {
            progressBarHome.Value = 0;
        }

        /// <summary>
        /// Fills the language combo with localized names and sets the button and label text. Any
        /// exception leaves the combo in whatever state it reached.
        /// </summary>
        private void PopulateLanguages()
        {
            try
            {
                btnLanguages.Content = res_man.GetString("TXT_SAVE_LANGUAGE", cul);

                // The label text starts with the current device name from appClass, followed by
                // the localized suffix.
                lblLanguages.Content = appClass.currentDevice + res_man.GetString("TXT_SUPPORTED_LANGUAGES", cul);

                // Cleared first so that repeated calls do not duplicate entries.
                cbxLanguages.Items.Clear();
                // Seven entries in a fixed order; btnLanguages_Click also accepts a Chinese name,
                // which this list does not offer.
                cbxLanguages.Items.Add(res_man.GetString("TXT_ENGLISH", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_FRENCH", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_GERMAN", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_ITALIAN", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_SPANISH", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_DUTCH", cul));
                cbxLanguages.Items.Add(res_man.GetString("TXT_PORTUGUESE", cul));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the device EEPROM, picking the write routine by connection type, and retries
        /// while the result is negative. Status 0 means success and any positive status ends the
        /// loop at once as a failure. The loop sleeps on the calling thread, so the window does not
        /// respond while it runs.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Catch-all handler")]
        private void btnEEPROM_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                UpdateInfoWindowText("Attempting to write EEPROM\n\n");
                // Queued at Background priority rather than set directly, so the bar turns
                // indeterminate only when the dispatcher processes background work.
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                      new System.Threading.SendOrPostCallback(delegate
                      {
                          progressBar1.IsIndeterminate = true;
                      }), null);

                // The loop exits on the first non-negative status or after the call made with x at
                // 50. Trace: calls are made for x = 0 through 50, 51 in all, with 50 sleeps of 250
                // ms between them, about 12.5 s at worst.
                int x = 0;
                int status = -1;
                while (status < 0)
                {
                    // RNDIS connections use a DoIP routine, the dongle variant taking
                    // appClass.Version and the other a 0 argument; other connections use
                    // SetFTDI(0).
                    if (appClass.isRNDIS)
                    {
                        if (appClass.DADevice == AppClass.DADeviceType.DOIP_DONGLE)
                        {
                            status = SetFTDI_DoIPDongle(appClass.Version);
                        }
                        else
                        {
                            status = SetFTDI_DoIPVCI(0);
                        }
                    }
                    else
                    {
                        // Application is set before SetFTDI is called on every attempt, which
                        // makes the assignment part of each retry.
                        appClass.Application = "DAVINA2";
                        status = SetFTDI(0);
                    }
                    if (x >= 50)
                    {
                        break;
                    }
                    Thread.Sleep(250);
                    x++;
                    UpdateInfoWindowText("Attempting to write EEPROM - attempt " + x.ToString() + "\n\n");
                }
                this.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new System.Threading.SendOrPostCallback(delegate
                    {
                        progressBar1.IsIndeterminate = false;
                    }), null);

                // Only an exact 0 counts as success; a negative status left after the retry limit
                // falls to the failure branch with its code shown.
                if (status == 0)
                {
                    if (!appClass.isRNDIS)
                    {
                        x = 0;
                        // Up to 26 attempts with 25 sleeps of 250 ms, about 6.25 s; the loop exits
                        // early once CycleUSBPort returns true. Its final result does not change
                        // the success message.
                        while (CycleUSBPort() == false)
                        {
                            if (x >= 25)
                            {
                                break;
                            }
                            Thread.Sleep(250);
                            x++;
                        }
                    }
                    ClearInfoWindowText();
                    DoEvents();

                    // A successful write clears the disconnected flag so that later code treats
                    // the device as present.
                    if (appClass.is512Disconnected)
                    {
                        appClass.is512Disconnected = false;
                    }
                    UpdateInfoWindowText("EEPROM SUCCESS");
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " (error code " + status.ToString() + ")\r\n");
                    UpdateInfoWindowText("EEPROM FAIL");
                }
            }
            catch (Exception)
            {
                // Set directly here, so the bar is stopped even if the queued reset above never
                // ran.
                progressBar1.IsIndeterminate = false;
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
            }
        }

        /// <summary>
        /// Both preference-tab focus handlers are wired in InitializeComponent and do nothing.
        /// </summary>
        private void tabPreferences_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void tabPreferences_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Builds the whole visual tree in code: a root grid holding the tab control, seven tabs in
        /// the order Home, Update applications, New releases, Purchase, Preferences, DTC and Trial
        /// applications, then four banner and status elements. tabCtrl must be assigned before the
        /// first AddTabPage call, which adds to it. The last four elements share the root grid's
        /// cell with the tab control and, being added later, draw above it. Both list boxes allow
        /// multiple selection. Each control is stored in its field before its event is wired.
        /// </summary>
        public void InitializeComponent()
        {
            Grid rootGrid = new Grid();
            this.Content = rootGrid;

            this.mainAppWindow = this;
            this.mainAppWindow.Loaded += Window_Loaded;
            this.mainAppWindow.Closing += Window_Closing;

            this.tabCtrl = AddTo(rootGrid, new TabControl());

            // Home tab with adverts and registration
            this.tabHome = new TabItem();
            Grid homePage = AddTabPage(this.tabHome);
            this.rectangleHome = AddTo(homePage, new Rectangle());
            this.tbybCanvas = AddTo(homePage, new Canvas());
            this.border2 = AddTo(this.tbybCanvas, new Border());
            this.txtBlockHome = new TextBlock();
            this.border2.Child = this.txtBlockHome;
            this.progressBarHome = AddTo(this.tbybCanvas, new ProgressBar());
            this.gridHome = AddTo(homePage, new Grid());
            this.advertImage1 = AddTo(this.gridHome, new Image());
            this.advertImage1.IsMouseDirectlyOverChanged += advertImage1_IsMouseDirectlyOverChanged;
            this.advertTitle1 = AddTo(this.gridHome, new TextBlock());
            this.advertTitle1.IsMouseDirectlyOverChanged += advertImage1_IsMouseDirectlyOverChanged;
            this.advertText1 = AddTo(this.gridHome, new TextBlock());
            this.advertText1.IsMouseDirectlyOverChanged += advertImage1_IsMouseDirectlyOverChanged;
            this.rbFranchise = AddTo(this.gridHome, new RadioButton());
            this.rbFranchise.Checked += rbFranchise_Checked;
            this.rbIndependant = AddTo(this.gridHome, new RadioButton());
            this.rbIndependant.Checked += rbIndependant_Checked;
            this.lblRegistrationTitle = AddTo(this.gridHome, new Label());
            this.lblName = AddTo(this.gridHome, new Label());
            this.lblEmail = AddTo(this.gridHome, new Label());
            this.lblReEnterEmail = AddTo(this.gridHome, new Label());
            this.lblCompanyName = AddTo(this.gridHome, new Label());
            this.lblTelephone = AddTo(this.gridHome, new Label());
            this.lblEmailWarn1 = AddTo(this.gridHome, new Label());
            this.lblEmailWarn2 = AddTo(this.gridHome, new Label());
            this.lblEmailWarn3 = AddTo(this.gridHome, new Label());
            this.lblEmailWarn4 = AddTo(this.gridHome, new Label());
            this.txtNameText = AddTo(this.gridHome, new TextBox());
            this.txtEmailText = AddTo(this.gridHome, new TextBox());
            this.txtReEnterEmailText = AddTo(this.gridHome, new TextBox());
            this.txtCompanyNameText = AddTo(this.gridHome, new TextBox());
            this.txtTelephoneText = AddTo(this.gridHome, new TextBox());
            this.btnSubmitRegistration = AddTo(this.gridHome, new Button());
            this.btnSubmitRegistration.Click += btnSubmitRegistration_Click;
            this.lblPAGCode = AddTo(this.gridHome, new Label());
            this.lblLine1 = AddTo(this.gridHome, new Label());
            this.lblLine2 = AddTo(this.gridHome, new Label());
            this.lblTown = AddTo(this.gridHome, new Label());
            this.lblCounty = AddTo(this.gridHome, new Label());
            this.lblPostcode = AddTo(this.gridHome, new Label());
            this.lblCountry = AddTo(this.gridHome, new Label());
            this.txtPAGCodeText = AddTo(this.gridHome, new TextBox());
            this.txtLine1Text = AddTo(this.gridHome, new TextBox());
            this.txtLine2Text = AddTo(this.gridHome, new TextBox());
            this.txtTownText = AddTo(this.gridHome, new TextBox());
            this.txtCountyText = AddTo(this.gridHome, new TextBox());
            this.txtPostcodeText = AddTo(this.gridHome, new TextBox());
            this.cbxCountryText = AddTo(this.gridHome, new ComboBox());
            this.cbxCountryText.SelectionChanged += cbxCountryText_SelectionChanged;
            this.cbxTownText = AddTo(this.gridHome, new ComboBox());
            this.cbxTownText.SelectionChanged += cbxTownText_SelectionChanged;
            this.cbxDealerText = AddTo(this.gridHome, new ComboBox());
            this.cbxDealerText.SelectionChanged += cbxDealerText_SelectionChanged;
            this.lblRequiredFields = AddTo(this.gridHome, new Label());
            this.lblRegisterText = AddTo(this.gridHome, new Label());

            // Update applications tab
            this.tabUpdateApplications = new TabItem();
            this.tabUpdateApplications.GotFocus += tabUpdateApplications_GotFocus;
            this.gridWindow = new Grid();
            this.tabUpdateApplications.Content = this.gridWindow;
            this.tabCtrl.Items.Add(this.tabUpdateApplications);
            this.rectangle1 = AddTo(this.gridWindow, new Rectangle());
            this.btnAdvancedBasic = AddTo(this.gridWindow, new Button());
            this.btnAdvancedBasic.Click += btnAdvancedBasic_OnClick;
            this.btnAdd = AddTo(this.gridWindow, new Button());
            this.btnAdd.Click += btnAdd_Click;
            this.btnResetSelection = AddTo(this.gridWindow, new Button());
            this.btnResetSelection.Click += btnResetSelection_Click;
            this.btnRemove = AddTo(this.gridWindow, new Button());
            this.btnRemove.Click += btnRemove_Click;
            this.Firmware_TextBox = AddTo(this.gridWindow, new TextBox());
            this.button2 = AddTo(this.gridWindow, new Button());
            this.button2.Click += button2_Click;
            this.ReflashBtn = AddTo(this.gridWindow, new Button());
            this.ReflashBtn.Click += UpdateDeviceBtn_Click;
            this.progressBar1 = AddTo(this.gridWindow, new ProgressBar());
            this.StatusText = AddTo(this.gridWindow, new TextBlock());
            this.textBox1 = AddTo(this.gridWindow, new TextBox());
            this.button3 = AddTo(this.gridWindow, new Button());
            this.button3.Click += button3_Click_1;
            this.SelectFirmware_Btn = AddTo(this.gridWindow, new Button());
            this.SelectFirmware_Btn.Click += SelectFirmware_Btn_Click;
            this.GetFirmwareBtn = AddTo(this.gridWindow, new Button());
            this.GetFirmwareBtn.Click += GetFirmwareBtn_Click;
            this.button1 = AddTo(this.gridWindow, new Button());
            this.button1.Click += button1_Click_1;
            this.btnCheckForUpdates = AddTo(this.gridWindow, new Button());
            this.btnCheckForUpdates.Click += btnCheckForUpdates_Click;
            this.cbxApplications = AddTo(this.gridWindow, new ComboBox());
            this.cbxApplications.SelectionChanged += cbxApplications_SelectionChanged;
            this.lblSoftware = AddTo(this.gridWindow, new Label());
            this.lblSoftwareVersion = AddTo(this.gridWindow, new Label());
            this.cbxVersion = AddTo(this.gridWindow, new ComboBox());
            this.cbxVersion.SelectionChanged += cbxVersion_SelectionChanged;
            this.lblDeviceConnected = AddTo(this.gridWindow, new Label());
            this.lblPartName = AddTo(this.gridWindow, new Label());
            this.lblPartNameText = AddTo(this.gridWindow, new Label());
            this.lblPartNumberText = AddTo(this.gridWindow, new Label());
            this.lblPartNumber = AddTo(this.gridWindow, new Label());
            this.lblSerialNumber = AddTo(this.gridWindow, new Label());
            this.lblSerialNumberText = AddTo(this.gridWindow, new Label());
            this.lblFirmwareText = AddTo(this.gridWindow, new Label());
            this.lblFirmware = AddTo(this.gridWindow, new Label());
            this.lblFirmwareVers = AddTo(this.gridWindow, new Label());
            this.lblFirmwareVersText = AddTo(this.gridWindow, new Label());
            this.lblInternetConn = AddTo(this.gridWindow, new Label());
            this.btnDownloadApp = AddTo(this.gridWindow, new Button());
            this.btnDownloadApp.Click += btnDownloadApp_Click;
            this.lbxAvailable = AddTo(this.gridWindow, new ListBox());
            this.lbxAvailable.SelectionMode = SelectionMode.Multiple;
            this.lbxAssigned = AddTo(this.gridWindow, new ListBox());
            this.lbxAssigned.SelectionMode = SelectionMode.Multiple;
            this.lbxAssigned.SelectionChanged += lbxAssigned_SelectionChanged;
            this.lblAvailSoftware = AddTo(this.gridWindow, new Label());
            this.lblLoadedSoftware = AddTo(this.gridWindow, new Label());
            this.btnEna = AddTo(this.gridWindow, new Button());
            this.btnEna.Click += btnEna_Click;
            this.btnEEPROM = AddTo(this.gridWindow, new Button());
            this.btnEEPROM.Click += btnEEPROM_Click;

            // New releases tab
            this.tabNewReleases = new TabItem();
            Grid newReleasesPage = AddTabPage(this.tabNewReleases);
            this.rectangleNewReleases = AddTo(newReleasesPage, new Rectangle());
            this.gridNewReleases = AddTo(newReleasesPage, new Grid());

            // Purchase tab
            this.tabPurchase = new TabItem();
            Grid purchasePage = AddTabPage(this.tabPurchase);
            this.rectanglePurchase = AddTo(purchasePage, new Rectangle());
            this.gridPurchase = AddTo(purchasePage, new Grid());
            this.tbPurchase = AddTo(this.gridPurchase, new TextBlock());

            // Preferences tab with language and Wi-Fi settings
            this.tabPreferences = new TabItem();
            this.tabPreferences.GotFocus += tabPreferences_GotFocus;
            this.tabPreferences.LostFocus += tabPreferences_LostFocus;
            Grid preferencesPage = AddTabPage(this.tabPreferences);
            this.rectanglePreferences = AddTo(preferencesPage, new Rectangle());
            this.gridPreferences = AddTo(preferencesPage, new Grid());
            this.lblLanguages = AddTo(this.gridPreferences, new Label());
            this.cbxLanguages = AddTo(this.gridPreferences, new ComboBox());
            this.cbxLanguages.SelectionChanged += cbxLanguages_SelectionChanged;
            this.btnLanguages = AddTo(this.gridPreferences, new Button());
            this.btnLanguages.Click += btnLanguages_Click;
            this.lblLanguageFromReg = AddTo(this.gridPreferences, new Label());
            this.lblWifiSettings = AddTo(this.gridPreferences, new TextBlock());
            this.lblWifiName = AddTo(this.gridPreferences, new Label());
            this.txtWifiName = AddTo(this.gridPreferences, new TextBox());
            this.lblWifiSecurity = AddTo(this.gridPreferences, new Label());
            this.cbxWifiSecurity = AddTo(this.gridPreferences, new ComboBox());
            this.cbxWifiSecurity.SelectionChanged += cbxWifiSecurity_SelectionChanged;
            this.lblWifiPassword = AddTo(this.gridPreferences, new Label());
            this.txtWifiPassword = AddTo(this.gridPreferences, new TextBox());
            this.btnConfigureWifi = AddTo(this.gridPreferences, new Button());
            this.btnConfigureWifi.Click += btnConfigureWifi_Click;

            // Stored fault code slots tab
            this.tabDTC = new TabItem();
            this.tabDTC.GotFocus += tabDTC_GotFocus;
            this.tabDTC.LostFocus += tabDTC_LostFocus;
            Grid dtcPage = AddTabPage(this.tabDTC);
            this.rectangleDTC = AddTo(dtcPage, new Rectangle());
            this.lblDTCInformation = AddTo(dtcPage, new Label());
            this.lblDTCSlot1 = AddTo(dtcPage, new Label());
            this.txtSlot1VIN = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot1Date = AddTo(dtcPage, new Label());
            this.txtSlot1Date = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot1Time = AddTo(dtcPage, new Label());
            this.txtSlot1Registration = AddTo(dtcPage, new TextBox());
            this.btnDownloadDTCSlot1 = AddTo(dtcPage, new Button());
            this.btnDownloadDTCSlot1.Click += btnDownloadDTCSlot1_Click;
            this.btnEraseDTCSlot1 = AddTo(dtcPage, new Button());
            this.btnEraseDTCSlot1.Click += btnEraseDTCSlot1_Click;
            this.lblDTCSlot2 = AddTo(dtcPage, new Label());
            this.txtSlot2VIN = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot2Date = AddTo(dtcPage, new Label());
            this.txtSlot2Date = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot2Time = AddTo(dtcPage, new Label());
            this.txtSlot2Registration = AddTo(dtcPage, new TextBox());
            this.btnDownloadDTCSlot2 = AddTo(dtcPage, new Button());
            this.btnDownloadDTCSlot2.Click += btnDownloadDTCSlot2_Click;
            this.btnEraseDTCSlot2 = AddTo(dtcPage, new Button());
            this.btnEraseDTCSlot2.Click += btnEraseDTCSlot2_Click;
            this.lblDTCSlot3 = AddTo(dtcPage, new Label());
            this.txtSlot3VIN = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot3Date = AddTo(dtcPage, new Label());
            this.txtSlot3Date = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot3Time = AddTo(dtcPage, new Label());
            this.txtSlot3Registration = AddTo(dtcPage, new TextBox());
            this.btnDownloadDTCSlot3 = AddTo(dtcPage, new Button());
            this.btnDownloadDTCSlot3.Click += btnDownloadDTCSlot3_Click;
            this.btnEraseDTCSlot3 = AddTo(dtcPage, new Button());
            this.btnEraseDTCSlot3.Click += btnEraseDTCSlot3_Click;
            this.lblDTCSlot4 = AddTo(dtcPage, new Label());
            this.txtSlot4VIN = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot4Date = AddTo(dtcPage, new Label());
            this.txtSlot4Date = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot4Time = AddTo(dtcPage, new Label());
            this.txtSlot4Registration = AddTo(dtcPage, new TextBox());
            this.btnDownloadDTCSlot4 = AddTo(dtcPage, new Button());
            this.btnDownloadDTCSlot4.Click += btnDownloadDTCSlot4_Click;
            this.btnEraseDTCSlot4 = AddTo(dtcPage, new Button());
            this.btnEraseDTCSlot4.Click += btnEraseDTCSlot4_Click;
            this.lblDTCSlot5 = AddTo(dtcPage, new Label());
            this.txtSlot5VIN = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot5Date = AddTo(dtcPage, new Label());
            this.txtSlot5Date = AddTo(dtcPage, new TextBox());
            this.lblDTCSlot5Time = AddTo(dtcPage, new Label());
            this.txtSlot5Registration = AddTo(dtcPage, new TextBox());
            this.btnDownloadDTCSlot5 = AddTo(dtcPage, new Button());
            this.btnDownloadDTCSlot5.Click += btnDownloadDTCSlot5_Click;
            this.btnEraseDTCSlot5 = AddTo(dtcPage, new Button());
            this.btnEraseDTCSlot5.Click += btnEraseDTCSlot5_Click;

            // Trial applications tab
            this.tabTrialApplications = new TabItem();
            Grid trialPage = AddTabPage(this.tabTrialApplications);
            this.rectangleTrialApplications = AddTo(trialPage, new Rectangle());
            this.gridTrialApplications = AddTo(trialPage, new Grid());

            // Banner and status images around the tabs
            this.DAGraphicBanner = AddTo(rootGrid, new Image());
            this.border1 = AddTo(rootGrid, new Border());
            this.imageDeviceConnected = AddTo(rootGrid, new Image());
            this.imageWorld = AddTo(rootGrid, new Image());
        }

        /// <summary>
        /// Gives the tab a new empty grid as content and appends the tab to tabCtrl, so tab order
        /// follows call order; tabCtrl must not be null when this runs.
        /// </summary>
        private Grid AddTabPage(TabItem tab)
        {
            Grid page = new Grid();
            tab.Content = page;
            this.tabCtrl.Items.Add(tab);
            return page;
        }

        /// <summary>
        /// Adds the element to the panel and returns the same instance so that creation, parenting
        /// and field assignment fit in one statement; T is restricted to UIElement because
        /// Panel.Children only holds UIElements.
        /// </summary>
        private static T AddTo<T>(Panel parent, T element) where T : UIElement
        {
            parent.Children.Add(element);
            return element;
        }
    }
}
