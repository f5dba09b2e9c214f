/*
 * Builds the main window at startup and fills in its localized content. The constructor takes the
 * UI culture from the registry (falling back to en-US), asks before ending two named diagnostic
 * processes, resets the shared AppClass flags and collections, and loads the XAML. It then
 * localizes labels through SetLanguage, records an online or offline snapshot, starts two timers
 * and assembles the Purchase tab text with its hyperlinks. CreateHomeExpander and
 * CreateTrialApplicationsTabExpander build scrollable panels in code, and the second lists each
 * entry of appClass.apps whose key holds the localized trial word and whose name is not already in
 * lbxAssigned.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Web;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using SelteRio.WebReference1;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Net.Mail;

using WinSCP;

using System.Xml.Linq;
using System.Security.Principal;
using System.Reflection;
using FTD2XX_NET;
using PdfSharp.Pdf;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Resources;
using System.Globalization;
using System.Windows.Markup;
using Button = System.Windows.Controls.Button;
using Label = System.Windows.Controls.Label;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using FontFamily = System.Windows.Media.FontFamily;
using Brushes = System.Windows.Media.Brushes;


namespace SelteRio
{
    public partial class Window1 : System.Windows.Window, IProgressContext
    {
        private WebReference1.DA _WebService = null;
        private DAWebServiceAWS.DA_AWS _WebServiceAWS = null;
        /// <summary>
        /// Shared singleton; the constructor replaces its app dictionaries and clears its flags, so
        /// state left from any earlier window instance is discarded.
        /// </summary>
        private AppClass appClass = null;
        /// <summary>
        /// Published as the window resource "512Apps" before the XAML loads, so the bound list sees
        /// items added to this collection later.
        /// </summary>
        private ObservableCollection<AppClass.STApps> dict = null;
        private System.Windows.Forms.Timer timer = null;
        private System.Windows.Forms.Timer timerAdBanner = null;
        private System.Windows.Forms.Timer fiveSecondTimer = null;
        private System.Windows.Forms.Timer threeSecondTimer = null;
        private System.Windows.Forms.Timer timerInternet = null;
        private PDF pdf = new PDF();
        private bool isDebug = false;
        /// <summary>
        /// Output flags written by InternetGetConnectedState; only the call's boolean result is
        /// read in this file.
        /// </summary>
        private ConnectionState connectionFlags = 0;

        private BackgroundWorker BworkerThreadDoIPDongle = null;
        private BackgroundWorker BworkerThreadDoIPVCI = null;

        /// <summary>
        /// Fixed list of five device identifiers; no code in this file reads it.
        /// </summary>
        private List<string> DoIPDeviceList = new List<string>() { "DAPN0166", "DAPN0175", "BRATAVIK00010", "DAPN0338", "DAPN0330" };
        public MemoryStream stream = null;
        private bool isFirstConnection = true;
        private string ApplicationSwName = string.Empty;

        private DAFLASH FirmwareInfo = null;
        private BackgroundWorker BworkerThread = null;
        private BackgroundWorker BworkerThread512 = null;
        private bool canceled = false;
        protected StreamReader Reader;
        private string FirmwareName = string.Empty;
        private BackgroundWorker BworkerThreadBanners = null;
        private BackgroundWorker BworkerThread512SessionData = null;
        public Dictionary<string, PAGCodes> pagCodes = new Dictionary<string, PAGCodes>();
        public PAGCodes selectedPAGCode = new PAGCodes();
        private Button btnSelectTrial = null;


        #region GENERAL TAB
        public Window1() : base()
        {
            // The same subkey is tried first under the native view and then under Wow6432Node,
            // because a 32-bit install writes its keys there.
            string RegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ValteLio Ltd\\DA App Hub\\Lang";
            string RegistryLocationWow64 = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\ValteLio Ltd\\DA App Hub\\Lang";
            string da_app_culture;
            string culture;

            try
            {
                // "cul" is read from the same Lang key as PDF() and the language preferences: the
                // 64-bit key first and the Wow6432Node key only when the value is missing. If a
                // key itself is absent, GetValue returns null, which counts as a missing value.
                da_app_culture = (Microsoft.Win32.Registry.GetValue(RegistryLocation, "cul", "not_found") ?? "not_found").ToString();
                if (da_app_culture == "not_found")
                {
                    da_app_culture = (Microsoft.Win32.Registry.GetValue(RegistryLocationWow64, "cul", "not_found") ?? "not_found").ToString();
                }
                // Neither key had a "cul" value, so the interface uses US English.
                if (da_app_culture == "not_found")
                {
                    da_app_culture = "en-US";
                }
            }
            catch(Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Window1() exception: " + ex.ToString());
                da_app_culture = "en-US";
                System.Diagnostics.Trace.WriteLine("Window1() can't get culture, default to " + da_app_culture );
            }


            // Forced to false here, so the message box below and the parent-culture branch further
            // down are skipped.
            isDebug = false;
            if (isDebug)
            {
                MessageBox.Show("isDebug:" + isDebug.ToString());
            }

            // cul and res_man are needed before AppHubVersionLatest, the process prompt,
            // SetLanguage and every GetString call below, so these two lines must stay first.
            cul = System.Globalization.CultureInfo.GetCultureInfo(da_app_culture);
            // Reads the embedded "SelteRio.Strings" resources; GetString with cul falls back to
            // the neutral resources when a culture has no translation for a key.
            res_man = new System.Resources.ResourceManager("SelteRio.Strings", System.Reflection.Assembly.GetExecutingAssembly());

            //Get the Latest version as soon as possible
            AppHubVersionLatest();

            // Check SDD is not open (it kills the dongle communication)
            Process[] SDDprocess = Process.GetProcessesByName("ProtocolAccessServer");
            Process[] VCIgmprocess = Process.GetProcessesByName("VCI Gateway Manager");
            // The prompt appears only when both processes are running; if just one of them is
            // running, startup continues without a prompt.
            if (SDDprocess.Length != 0 && VCIgmprocess.Length != 0)
            {
                MessageBoxResult res = System.Windows.MessageBox.Show(res_man.GetString("TXT_SDD_DETECTED", cul) + "\n" + res_man.GetString("TXT_CLOSE_SDD", cul), "App Hub", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.OK)
                {
                    // user has decided to execute the command to close all the running processes
                    try
                    {
                        // Only the first instance of each name is killed. Exceptions, such as a
                        // process that has already exited or access being denied, are ignored, and
                        // startup continues.
                        SDDprocess[0].Kill();
                        VCIgmprocess[0].Kill();
                    }
                    catch (System.Exception)
                    {
                       
                    }
                }
                else
                {
                    // Shutdown returns to its caller, so the rest of this constructor still runs
                    // after the user cancels.
                    System.Windows.Application.Current.Shutdown();
                }
            }
            appClass = AppClass.Instance;
            // Fresh, empty dictionaries; later code fills apps and the two 512 dictionaries.
            appClass.apps = new Dictionary<string, AppClass.App>();
            appClass.apps512 = new Dictionary<string, AppClass.App>();
            appClass.apps512Existing = new Dictionary<string, AppClass.App>();
            appClass.ftdiInstalled = false;
            appClass.isInActiveDevice = false;
            appClass.isDeviceUpdated = false;
            appClass.isDeviceUpdating = false;
            OneApplication();
            dict = new System.Collections.ObjectModel.ObservableCollection<AppClass.STApps>();
            // The resource must exist before InitializeComponent, because XAML StaticResource
            // lookups are resolved while the markup loads and a missing key would fail there.
            this.Resources["512Apps"] = dict;   //access this member in the xaml through StaticResource           

            //do not access web service if not online 
            InitializeComponent();
            // Runs after InitializeComponent because it writes to named controls that only exist
            // once the XAML has loaded.
            SetLanguage();

            culture = cul.Name.ToString();

            if (isDebug)
            {
                culture = cul.Parent.ToString();
            }
            // Only names longer than two characters are cut: "zh-CN" becomes "zh" and switches the
            // window font, while a bare "zh" has length 2 and keeps the default font.
            if (culture.Length > 2)
            {
                culture = culture.Substring(0, 2);
                if (culture == "zh")
                {
                    mainAppWindow.FontFamily = new FontFamily("Arial Unicode MS");
                }
            }

            // These controls start disabled, and nothing in this file enables them.
            ReflashBtn.IsEnabled = false;
            cbxApplications.IsEnabled = false;
            cbxVersion.IsEnabled = false;

            lblPartName.Content = res_man.GetString("TXT_PRODUCT_NAME", cul) + ":";
            lblPartNumber.Content = res_man.GetString("TXT_PART_NUMBER", cul) + ":";
            lblSerialNumber.Content = res_man.GetString("TXT_SERIAL_NUMBER", cul) + ":";
            lblFirmware.Content = res_man.GetString("TXT_SOFTWARE", cul) + ":";
            lblFirmwareVers.Content = res_man.GetString("TXT_SOFTWARE_VERSION", cul) + ":";


            appClass.isServerFirewallIssue = false;
            //Check Internet connection
            appClass.InternetStatus = AppClass.InternetConnectionState.INTERNET_CONNECTION_OFFLINE;
            // A single snapshot taken at startup; timerInternet, started below, ticks every second
            // after this.
            if (InternetGetConnectedState(ref connectionFlags, 0))
            {
                appClass.InternetStatus = AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE;
            }

            ShowInternetStatus();

            appClass.isValidationBuild = false;
            
            // A Windows Forms timer raises Tick through the thread's message loop, which the WPF
            // dispatcher pumps, so timer_tick runs on the UI thread every 500 ms.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += new EventHandler(this.timer_tick);
            timer.Tag = null;
            timer.Start();
            System.Diagnostics.Trace.WriteLine("timer start 1");

            timerInternet = new System.Windows.Forms.Timer();
            timerInternet.Interval = 1000;
            // Setting Enabled to true starts the timer, in the same way as the Start call used for
            // the first timer.
            timerInternet.Enabled = true;
            timerInternet.Tick += new EventHandler(this.timerInternet_tick);

            // set widows title
            this.Title = GetApplicationAss();
            //get domain name and host name
            appClass.domain = GetFQDN();
            appClass.hostname = GetHostName();

            
            // Placeholder text on the home tab, shown until other code replaces it.
            txtBlockHome.Text = "\n" + res_man.GetString("TXT_PLEASE_WAIT_CONNECTING", cul);

            // Runs are localized fragments of one paragraph; their spacing and newlines are part
            // of each string, so the Inlines order below decides how the sentence reads.
            Run run01 = new Run("\n  " + res_man.GetString("TXT_ALL_PRODUCTS", cul) + " ");
            Run run02 = new Run(res_man.GetString("TXT_WEBSITE", cul));
            Run run03 = new Run(res_man.GetString("TXT_BY_CALLING", cul) + " ");
            Run run04 = new Run(res_man.GetString("TXT_OFFICE", cul));
            Run run05 = new Run(res_man.GetString("TXT_FILLING_IN", cul) + "\n  ");
            Run run06 = new Run(res_man.GetString("TXT_SALES_ENQUIRY", cul));
            Run run07 = new Run("  "+res_man.GetString("TXT_OR_SEND_AN", cul));
            Run run08 = new Run(res_man.GetString("TXT_EMAIL", cul));
            Run run09 = new Run("\n\n  " + res_man.GetString("TXT_HEAD_OFFICE",cul) + ":\n  Example Tools Ltd\n  Sample House, \n  Sample Street, \n  Sampletown, \n  Sampleshire, \n  EX1 2AB\n  United Kingdom\n\n  " + res_man.GetString("TXT_TELEPHONE", cul) + " +44 (0)100 000 0000  Fax +44 (0)100 000 0001\n");
            Run run10 = new Run("\n  " + res_man.GetString("TXT_FURTHER_INFORMATION", cul));
            Run run11 = new Run(res_man.GetString("TXT_SITE", cul));
            
            Run run12 = new Run(res_man.GetString("TXT_DOWNLOADPAGE", cul) + ".");
            Run run13 = new Run(".\n\n  "+res_man.GetString("TXT_SW_DOWNLOAD_USERGUIDES",cul));

            Hyperlink downloadsLink = new Hyperlink(run12);
            downloadsLink.NavigateUri = new Uri("http://www.vendor.example/pages/downloads");
            downloadsLink.RequestNavigate += this.Hyperlink_RequestNavigate;

            // The e-mail link has no NavigateUri, so it relies on Click, not on RequestNavigate
            // like the other links.
            Hyperlink email = new Hyperlink(run08);            
            email.Click += this.HyperlinkEmail_Click;

            Hyperlink serviceToolsLink = new Hyperlink(run11);
            serviceToolsLink.NavigateUri = new Uri("http://www.vendor.example/collections/servicetools");
            serviceToolsLink.RequestNavigate += this.Hyperlink_RequestNavigate;

            Hyperlink websiteLink = new Hyperlink(run02);
            websiteLink.NavigateUri = new Uri("http://www.vendor.example");
            websiteLink.RequestNavigate += this.Hyperlink_RequestNavigate;

            Hyperlink officeLink = new Hyperlink(run04);
            officeLink.NavigateUri = new Uri("http://www.vendor.example/pages/contact-us");
            officeLink.RequestNavigate += this.Hyperlink_RequestNavigate;

            Hyperlink salesEnquiryLink = new Hyperlink(run06);
            salesEnquiryLink.NavigateUri = new Uri("http://www.vendor.example/pages/contact-us");
            salesEnquiryLink.RequestNavigate += this.Hyperlink_RequestNavigate;

            // Clearing first replaces any inlines the XAML gave tbPurchase, so the paragraph is
            // not added twice.
            tbPurchase.Inlines.Clear();
            // Reading order: intro, website link, "by calling", office link, form text, sales
            // link, "or send an", email link, office address block, further-information text,
            // service-tools link, the download sentence, then the downloads link.
            tbPurchase.Inlines.Add(run01);
            tbPurchase.Inlines.Add(websiteLink);
            tbPurchase.Inlines.Add(run03);
            tbPurchase.Inlines.Add(officeLink);
            tbPurchase.Inlines.Add(run05);
            tbPurchase.Inlines.Add(salesEnquiryLink);
            tbPurchase.Inlines.Add(run07);
            tbPurchase.Inlines.Add(email);
            tbPurchase.Inlines.Add(run09);
            tbPurchase.Inlines.Add(run10);
            tbPurchase.Inlines.Add(serviceToolsLink);
            tbPurchase.Inlines.Add(run13);
            tbPurchase.Inlines.Add(downloadsLink);
            
            // Empty string rather than null, so later comparisons with the current device can run
            // before any device has been seen.
            appClass.previousDevice = string.Empty;
        }

        /// <summary>
        /// Sets the captions of tabs, buttons and labels from res_man in cul. GetString returns
        /// null for a missing key, which clears that caption without throwing. Any exception ends
        /// the method at once, so the captions after the failing line keep their XAML values.
        /// </summary>
        private void SetLanguage()
        {
            try
            {
                //set labels and button text for selected language
                mainAppWindow.tabHome.Header = res_man.GetString("TXT_HOME", cul);
                mainAppWindow.tabDTC.Header = res_man.GetString("TXT_DTC_REPORT", cul);
                mainAppWindow.tabNewReleases.Header = res_man.GetString("TXT_NEW_RELEASES", cul);
                mainAppWindow.tabPurchase.Header = res_man.GetString("TXT_PURCHASE", cul);
                mainAppWindow.tabPreferences.Header = res_man.GetString("TXT_PREFERENCES", cul);
                mainAppWindow.tabTrialApplications.Header = res_man.GetString("TXT_TRIAL_APPLICATIONS", cul);
                mainAppWindow.tabUpdateApplications.Header = res_man.GetString("TXT_UPDATE_APPLICATIONS", cul);

                mainAppWindow.btnSubmitRegistration.Content = res_man.GetString("TXT_SUBMIT_REGISTRATION", cul);
                mainAppWindow.ReflashBtn.Content = res_man.GetString("TXT_UPDATE_DEVICE", cul);

                mainAppWindow.lblSoftware.Content = res_man.GetString("TXT_SOFTWARE", cul);
                mainAppWindow.lblSoftwareVersion.Content = res_man.GetString("TXT_SOFTWARE_VERSION", cul);

                mainAppWindow.lblAvailSoftware.Content = res_man.GetString("TXT_AVAILABLE_SW_APPLICATIONS", cul);
                mainAppWindow.lblLoadedSoftware.Content = res_man.GetString("TXT_INSTALLED_SW_APPLICATIONS", cul);
                mainAppWindow.lblDTCSlot1.Content = res_man.GetString("TXT_SAVED_DTC_1", cul);
                mainAppWindow.lblDTCSlot1Date.Content = res_man.GetString("TXT_DATE", cul);
                // Each DTC slot's second label is given the registration caption, and the first
                // label the date caption.
                mainAppWindow.lblDTCSlot1Time.Content = res_man.GetString("TXT_REGISTRATION", cul);

                mainAppWindow.lblDTCSlot2.Content = res_man.GetString("TXT_SAVED_DTC_2", cul);
                mainAppWindow.lblDTCSlot2Date.Content = res_man.GetString("TXT_DATE", cul);
                mainAppWindow.lblDTCSlot2Time.Content = res_man.GetString("TXT_REGISTRATION", cul);

                mainAppWindow.lblDTCSlot3.Content = res_man.GetString("TXT_SAVED_DTC_3", cul);
                mainAppWindow.lblDTCSlot3Date.Content = res_man.GetString("TXT_DATE", cul);
                mainAppWindow.lblDTCSlot3Time.Content = res_man.GetString("TXT_REGISTRATION", cul);

                mainAppWindow.lblDTCSlot4.Content = res_man.GetString("TXT_SAVED_DTC_4", cul);
                mainAppWindow.lblDTCSlot4Date.Content = res_man.GetString("TXT_DATE", cul);
                mainAppWindow.lblDTCSlot4Time.Content = res_man.GetString("TXT_REGISTRATION", cul);

                mainAppWindow.lblDTCSlot5.Content = res_man.GetString("TXT_SAVED_DTC_5", cul);
                mainAppWindow.lblDTCSlot5Date.Content = res_man.GetString("TXT_DATE", cul);
                mainAppWindow.lblDTCSlot5Time.Content = res_man.GetString("TXT_REGISTRATION", cul);

                mainAppWindow.btnDownloadDTCSlot1.Content = res_man.GetString("TXT_PRINT_SAVED_DTC_1", cul);
                mainAppWindow.btnEraseDTCSlot1.Content = res_man.GetString("TXT_ERASE_SAVED_DTC_1", cul);

                mainAppWindow.btnDownloadDTCSlot2.Content = res_man.GetString("TXT_PRINT_SAVED_DTC_2", cul);
                mainAppWindow.btnEraseDTCSlot2.Content = res_man.GetString("TXT_ERASE_SAVED_DTC_2", cul);

                mainAppWindow.btnDownloadDTCSlot3.Content = res_man.GetString("TXT_PRINT_SAVED_DTC_3", cul);
                mainAppWindow.btnEraseDTCSlot3.Content = res_man.GetString("TXT_ERASE_SAVED_DTC_3", cul);

                mainAppWindow.btnDownloadDTCSlot4.Content = res_man.GetString("TXT_PRINT_SAVED_DTC_4", cul);
                mainAppWindow.btnEraseDTCSlot4.Content = res_man.GetString("TXT_ERASE_SAVED_DTC_4", cul);

                mainAppWindow.btnDownloadDTCSlot5.Content = res_man.GetString("TXT_PRINT_SAVED_DTC_5", cul);
                mainAppWindow.btnEraseDTCSlot5.Content = res_man.GetString("TXT_ERASE_SAVED_DTC_5", cul);

                mainAppWindow.btnAdd.ToolTip = res_man.GetString("TXT_TOOLTIP_ADD", cul);
                mainAppWindow.btnAdvancedBasic.ToolTip = res_man.GetString("TXT_TOOLTIP_ADVANCED_BASIC", cul);
                mainAppWindow.btnResetSelection.ToolTip = res_man.GetString("TXT_TOOLTIP_RESET_SELECTION", cul);
                mainAppWindow.btnRemove.ToolTip = res_man.GetString("TXT_TOOLTIP_REMOVE", cul);
            }
            catch (Exception error)
            {
                return;
            }
        }

        /// <summary>
        /// Opens the shell's default mail handler for the sales address. A failure, such as no
        /// handler being registered, is caught and dropped, so the click simply does nothing.
        /// </summary>
        private void HyperlinkEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("mailto:sales@vendor.example");
            }
            catch (Exception error)
            {
                string errorstr = error.Message;
            }
        }

        /// <summary>
        /// Shared by every link that has a NavigateUri. It opens the address with the shell's
        /// default handler. Handled is set so the hyperlink does not try to navigate on its own.
        /// Process.Start is not wrapped in a try, so a launch failure propagates from the handler.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        #endregion GENERAL TAB

        #region EXPANDERS
        /// <summary>
        /// Creates the two home-tab expanders as fields, each with a bold header whose text opens
        /// the matching tab when clicked, and adds them to gridHome inside a 485×255 scroll viewer.
        /// Exceptions are caught, so a failure leaves the home grid without the panel.
        /// </summary>
        private void CreateHomeExpander()
        {
            try
            {
                //create new trial expanders
                expUpdates = new Expander();
                expTrialApps = new Expander();

                //create scroll viewer
                ScrollViewer svStack = new ScrollViewer();
                svStack.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;

                //create the stack panel
                StackPanel myStackPannel = new StackPanel();
                myStackPannel.CanVerticallyScroll = true;
                Grid.SetRow(myStackPannel, 0);
                Grid.SetColumn(myStackPannel, 1);

                //expander updates
                System.Windows.Controls.Primitives.BulletDecorator myBulletDecoratorHd = new System.Windows.Controls.Primitives.BulletDecorator();
                myBulletDecoratorHd.Background = Brushes.White;
                // Header width matches the scroll viewer width set below, so the white header
                // strip fills the row.
                myBulletDecoratorHd.Width = 485;
                TextBlock myBannersHdTextBlock = new TextBlock();
                myBannersHdTextBlock.Text = res_man.GetString("TXT_UPDATE_APPLICATIONS", cul);
                myBannersHdTextBlock.FontWeight = FontWeights.Bold;
                // Clicking the header text opens the tab of the same name.
                myBannersHdTextBlock.MouseLeftButtonUp += btnGoToUpdateApplications_OnClick;
                myBannersHdTextBlock.Margin = new Thickness(20, 0, 0, 0);
                myBulletDecoratorHd.Child = myBannersHdTextBlock;
                expUpdates.Header = myBulletDecoratorHd;
                // Hidden keeps the expander's layout space but does not draw it; nothing in this
                // file makes it visible.
                expUpdates.Visibility = System.Windows.Visibility.Hidden;

                //expander trial apps
                System.Windows.Controls.Primitives.BulletDecorator myBulletDecoratorHdTrial = new System.Windows.Controls.Primitives.BulletDecorator();
                myBulletDecoratorHdTrial.Background = Brushes.White;
                myBulletDecoratorHdTrial.Width = 485;
                TextBlock myBannersHdTextBlockTrial = new TextBlock();
                myBannersHdTextBlockTrial.Text = res_man.GetString("TXT_TRIAL_APPLICATIONS", cul);
                myBannersHdTextBlockTrial.FontWeight = FontWeights.Bold;
                myBannersHdTextBlockTrial.MouseLeftButtonUp += btnGoToTrialApplications_OnClick;
                myBannersHdTextBlockTrial.Margin = new Thickness(20, 0, 0, 0);
                myBulletDecoratorHdTrial.Child = myBannersHdTextBlockTrial;
                expTrialApps.Header = myBulletDecoratorHdTrial;
                expTrialApps.Visibility = System.Windows.Visibility.Hidden;

                if (!myStackPannel.Children.Contains(this.expUpdates))
                {
                    myStackPannel.Children.Add(this.expUpdates);
                }
                if (!myStackPannel.Children.Contains(this.expTrialApps))
                {
                    myStackPannel.Children.Add(this.expTrialApps);
                }

                svStack.Content = myStackPannel;
                svStack.Height = 255;
                svStack.Width = 485;

                gridHome.Children.Add(svStack);
            }
            catch (Exception myError)
            {
                string errorstr = myError.Message;
            }            
        }

        //create expander for trial apps
        private bool CreateTrialApplicationsTabExpander()
        {
            bool res = false;
            //populate expanders
            try
            {
                //create scroll viewer
                ScrollViewer svStack = new ScrollViewer();

                //create the stack panel
                StackPanel TrialStackPanel = new StackPanel();
                TrialStackPanel.CanVerticallyScroll = true;
                Grid.SetRow(TrialStackPanel, 0);
                Grid.SetColumn(TrialStackPanel, 1);

                // Empty labels serve only as vertical spacers between the buttons and the
                // expanders.
                Label gap = new Label();
                TrialStackPanel.Children.Add(gap);

                expTrialApplicationsTab = new Expander();

                // The "trial all" button and each per-app button share btnSelectTrial_Click, so
                // sender is how to tell which was pressed. The field is reassigned in the loop, so
                // afterwards it refers to the last per-app button, or to this one when no trials
                // were listed.
                btnSelectTrial = new Button();
                btnSelectTrial.Click += new RoutedEventHandler(btnSelectTrial_Click);
                btnSelectTrial.Content = res_man.GetString("TXT_TRIAL_ALL_APPS", cul);
                btnSelectTrial.HorizontalAlignment = HorizontalAlignment.Left;
                btnSelectTrial.ToolTip = res_man.GetString("TXT_SELECT_ALL_TRIAL_APPS", cul);
                TrialStackPanel.Children.Add(btnSelectTrial);

                gap = new Label();
                TrialStackPanel.Children.Add(gap);


                foreach (KeyValuePair<string, AppClass.App> it in appClass.apps)
                {
                    bool app_is_added = false;
                    // Linear scan by Name; every item must be an STApps, because any other type
                    // throws on the cast and makes the method return false.
                    for (int j = 0; j < lbxAssigned.Items.Count; j++)
                    {
                        AppClass.STApps id = (AppClass.STApps)lbxAssigned.Items[j];
                        if (id.Name == it.Value.Name)
                        {
                            app_is_added = true;
                        }
                    }
                    // is it a trial app?
                    if (it.Key.ToLower().Contains(res_man.GetString("TXT_TRIAL", cul).ToLower()) && (app_is_added == false))
                    {
                        res = true;
                        //List trial app
                        System.Windows.Controls.Primitives.BulletDecorator ExpTrialApps = new System.Windows.Controls.Primitives.BulletDecorator();
                        ExpTrialApps.Background = Brushes.White;
                        ExpTrialApps.Width = 630;

                        TextBlock ExpTextBlock = new TextBlock();
                        // Keeps the part of the name before "(" plus the trial word: for "Abc
                        // (Trial:3)" this is "Abc ". A name without that marker gives IndexOf -1,
                        // Substring throws, and the whole method returns false.
                        ExpTextBlock.Text = it.Value.Name.Substring(0, it.Value.Name.ToLower().IndexOf("(" + res_man.GetString("TXT_TRIAL", cul).ToLower()));
                        // Takes only the first version in the dictionary's enumeration order; an
                        // empty appver adds no version text.
                        foreach (KeyValuePair<string, AppClass.App.AppVers> version in it.Value.appver)
                        {
                            ExpTextBlock.Text += " V" + version.Value.VersionNumber;
                            break; //only add the first one
                        }
                        ExpTextBlock.FontWeight = FontWeights.Bold;
                        ExpTextBlock.Margin = new Thickness(20, 0, 0, 0);

                        TextBlock Right = new TextBlock();
                        Right.Text = it.Value.Description;
                        Right.FontWeight = FontWeights.Bold;
                        Right.Margin = new Thickness(20, 0, 0, 0);
                        Right.TextAlignment = System.Windows.TextAlignment.Right;
                        //default
                        Right.Text = it.Value.Description + "  ";
                        //end default
                        Grid myDockPanel = new Grid();
                        myDockPanel.Children.Add(ExpTextBlock);
                        myDockPanel.Children.Add(Right);

                        ExpTrialApps.Child = myDockPanel;

                        //header
                        
                        expTrialApplicationsTab.Header = ExpTrialApps;
                        // The expander stays hidden while its content is built and is made visible
                        // just before the next one is started.
                        expTrialApplicationsTab.Visibility = System.Windows.Visibility.Hidden;

                        string longDescription = it.Value.LongDescription;

                        // Content is an object, so += concatenates strings: the first addition to
                        // null content gives "\n", and the description text builds up as a single
                        // string.
                        expTrialApplicationsTab.Content += "\n";

                        // Wrapping: index counts up to 126, then the text is cut at the first
                        // space at or after position 126. For a 300-character text with spaces at
                        // 130 and 260, the lines are 130 characters, then 130 (the remainder
                        // starts with the kept space, and its next space is at 130), and the last
                        // 40 are written whole.
                        if (longDescription.Length > 125)
                        {
                            int index = 0;
                            while (longDescription.Length > 0)
                            {
                                if (index > 125)
                                {
                                    int loc = longDescription.IndexOf(" ", index); //locate next hard space               
                                    // With no space after position 126, the rest of the text is
                                    // written as one line, however long it is.
                                    if (loc < 0)
                                    {
                                        expTrialApplicationsTab.Content += longDescription;
                                        expTrialApplicationsTab.Content += "\n";
                                        break;
                                    }
                                    expTrialApplicationsTab.Content += longDescription.Substring(0, loc);
                                    expTrialApplicationsTab.Content += "\n";
                                    // Remove keeps the space found at loc, so each following line
                                    // starts with a space.
                                    longDescription = longDescription.Remove(0, loc);
                                    index = 0;
                                }
                                else
                                {
                                    // The loop ends once at most 125 characters remain, so a
                                    // remainder of exactly 125 is written whole.
                                    if (longDescription.Length <= 125)
                                    {
                                        expTrialApplicationsTab.Content += longDescription;
                                        expTrialApplicationsTab.Content += "\n";
                                        break;
                                    }
                                    index++;
                                }
                            }
                        }
                        else //if its short, dont split into chunks
                        {
                            // Short descriptions get no trailing newline, unlike the wrapped ones.
                            expTrialApplicationsTab.Content += longDescription;
                        }

                        TrialStackPanel.Children.Add(expTrialApplicationsTab);

                        btnSelectTrial = new Button();
                        btnSelectTrial.Click += new RoutedEventHandler(btnSelectTrial_Click);
                        btnSelectTrial.Content = res_man.GetString("TXT_TRIAL", cul) + " " + it.Value.Name.Substring(0, it.Value.Name.ToLower().IndexOf("(" + res_man.GetString("TXT_TRIAL", cul).ToLower()));
                        btnSelectTrial.HorizontalAlignment = HorizontalAlignment.Left;
                        btnSelectTrial.ToolTip = res_man.GetString("TXT_SELECT_THE_TRIAL_APP", cul);
                        // A name holding "(trial:" followed by 0, such as "Abc (Trial:0)",
                        // disables that app's button; the check is on the name, not on the key
                        // used to detect trials.
                        if (it.Value.Name.ToLower().Contains("(" + res_man.GetString("TXT_TRIAL", cul).ToLower() + ":0"))
                        {
                            btnSelectTrial.IsEnabled = false;
                        }
                        TrialStackPanel.Children.Add(btnSelectTrial);

                        gap = new Label();
                        TrialStackPanel.Children.Add(gap);


                        expTrialApplicationsTab.Visibility = System.Windows.Visibility.Visible;
                        expTrialApplicationsTab.IsExpanded = true;

                        // A new expander is needed for the next trial app, because the current one
                        // is now a child of the panel and a WPF element can have only one parent.
                        expTrialApplicationsTab = new Expander(); //done
                    }
                }
                svStack.Content = TrialStackPanel;
                
                svStack.Margin = new Thickness(15, 0, 0, 0);

                // Attached only after every entry is built, so an exception earlier leaves
                // gridTrialApplications unchanged.
                gridTrialApplications.Children.Add(svStack);
            }
            catch (Exception myError)
            {
                return false;
            }
            return res;
        }
        #endregion EXPANDERS
    }
}
