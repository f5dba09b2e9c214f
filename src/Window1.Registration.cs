/*
 * Builds and tears down a device registration form in the main window and fills the application
 * lists for the connected device. ClearRegistrationForm and RegisterDevice are mirror images: each
 * hides one set of controls and shows the other, with captions taken from res_man using the
 * culture cul. AddCountries and AddPAGCountries load the country drop-down from a web service.
 * SelectApplications and GetExistingApplications group web-service rows into the appClass
 * dictionaries apps512 and apps512Existing and turn them into STApps lists. SelectApplications
 * binds lbxAssigned, and AddAvailableApps later reads those items to set the isBRATAVIK and
 * isRTCSupported flags before it builds lbxAvailable from appClass.apps.
 */
using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Net.NetworkInformation;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Resources;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO.Ports;
using System.Windows.Controls.Primitives;
using System.Net.Cache;
using System.Collections.Generic;

using FTD2XX_NET;
using System.Xml.XPath;
using WinSCP;
using System.Data.SqlClient;
using SelteRio.WebReference1;
using System.Security.Cryptography;
using DAWebServiceAWS;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        /// <summary>
        /// Hides every registration control and shows the device-information and software-update
        /// controls again, undoing what RegisterDevice showed. It also hides the dealer and town
        /// drop-downs and lblPAGCode, which RegisterDevice never makes visible.
        /// </summary>
        private void ClearRegistrationForm()
        {
            lblEmailWarn1.Visibility = Visibility.Hidden;
            lblEmailWarn2.Visibility = Visibility.Hidden;
            lblEmailWarn3.Visibility = Visibility.Hidden;
            lblEmailWarn4.Visibility = Visibility.Hidden;
            btnSubmitRegistration.Visibility = Visibility.Hidden;
            lblRegistrationTitle.Visibility = Visibility.Hidden;

            lblName.Visibility = Visibility.Hidden;
            lblEmail.Visibility = Visibility.Hidden;
            lblCompanyName.Visibility = Visibility.Hidden;
            lblReEnterEmail.Visibility = Visibility.Hidden;
            lblTelephone.Visibility = Visibility.Hidden;
            txtNameText.Visibility = Visibility.Hidden;
            txtEmailText.Visibility = Visibility.Hidden;
            txtCompanyNameText.Visibility = Visibility.Hidden;
            txtReEnterEmailText.Visibility = Visibility.Hidden;
            txtTelephoneText.Visibility = Visibility.Hidden;
            txtLine1Text.Visibility = Visibility.Hidden;
            txtLine2Text.Visibility = Visibility.Hidden;
            txtTownText.Visibility = Visibility.Hidden;
            txtCountyText.Visibility = Visibility.Hidden;
            txtPostcodeText.Visibility = Visibility.Hidden;
            cbxCountryText.Visibility = Visibility.Hidden;

            lblLine1.Visibility = Visibility.Hidden;
            lblLine2.Visibility = Visibility.Hidden;
            lblTown.Visibility = Visibility.Hidden;
            lblCounty.Visibility = Visibility.Hidden;
            lblPostcode.Visibility = Visibility.Hidden;
            lblCountry.Visibility = Visibility.Hidden;
            lblRequiredFields.Visibility = Visibility.Hidden;
            lblRegisterText.Visibility = Visibility.Hidden;
            lblPAGCode.Visibility = Visibility.Hidden;

            rbFranchise.Visibility = Visibility.Hidden;
            rbIndependant.Visibility = Visibility.Hidden;

            cbxDealerText.Visibility = Visibility.Hidden;
            cbxTownText.Visibility = Visibility.Hidden;

            // Entered values are wiped so that the next RegisterDevice call starts with an empty
            // form. A SelectedIndex of -1 leaves the country drop-down with no selection.
            txtNameText.Text = string.Empty;
            txtEmailText.Text = string.Empty;
            txtCompanyNameText.Text = string.Empty;
            txtReEnterEmailText.Text = string.Empty;
            txtTelephoneText.Text = string.Empty;
            txtLine1Text.Text = string.Empty;
            txtLine2Text.Text = string.Empty;
            txtTownText.Text = string.Empty;
            txtCountyText.Text = string.Empty;
            txtPostcodeText.Text = string.Empty;
            cbxCountryText.SelectedIndex = -1;

            // RegisterDevice blanks these captions, so they are rebuilt here from resources. The
            // matching value labels such as lblPartNameText are not refilled here and stay empty
            // until other code sets them.
            lblPartName.Content = res_man.GetString("TXT_PRODUCT_NAME", cul) + ":";
            lblPartNumber.Content = res_man.GetString("TXT_PART_NUMBER", cul) + ":";
            lblSerialNumber.Content = res_man.GetString("TXT_SERIAL_NUMBER", cul) + ":";
            lblFirmware.Content = res_man.GetString("TXT_SOFTWARE", cul) + ":";
            lblFirmwareVers.Content = res_man.GetString("TXT_SOFTWARE_VERSION", cul) + ":";

            // lblPartName, lblPartNameText, lblPartNumber and lblPartNumberText are not hidden by
            // RegisterDevice, so setting them visible here only matters if other code hid them.
            lblPartName.Visibility = Visibility.Visible;
            lblPartNameText.Visibility = Visibility.Visible;
            lblPartNumberText.Visibility = Visibility.Visible;
            lblPartNumber.Visibility = Visibility.Visible;
            lblSerialNumber.Visibility = Visibility.Visible;
            lblSerialNumberText.Visibility = Visibility.Visible;
            lblSoftware.Visibility = Visibility.Visible;
            cbxApplications.Visibility = Visibility.Visible;
            lblSoftwareVersion.Visibility = Visibility.Visible;
            cbxVersion.Visibility = Visibility.Visible;
            lblFirmwareVersText.Visibility = Visibility.Visible;
            lblFirmwareVers.Visibility = Visibility.Visible;
            lblFirmwareText.Visibility = Visibility.Visible;
            lblFirmware.Visibility = Visibility.Visible;
            ReflashBtn.Visibility = Visibility.Visible;
            progressBar1.Visibility = Visibility.Visible;
            advertImage1.Visibility = Visibility.Visible;
            advertTitle1.Visibility = Visibility.Visible;
            advertText1.Visibility = Visibility.Visible;
            txtBlockHome.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Switches the window from the device-information view to the registration form for
        /// appClass.currentDevice. It also writes a localized welcome text to the info window and
        /// to lblRegisterText.
        /// </summary>
        private void RegisterDevice()
        {
            try
            {
                // The device-information captions and values are emptied rather than hidden for
                // the part name and part number, which stay visible but show nothing.
                lblPartName.Content = string.Empty;
                lblPartNameText.Content = string.Empty;
                lblPartNumber.Content = string.Empty;
                lblPartNumberText.Content = string.Empty;
                lblSerialNumber.Content = string.Empty;
                lblSerialNumberText.Content = string.Empty;
                lblFirmware.Content = string.Empty;
                lblFirmwareText.Content = string.Empty;
                lblFirmwareVers.Content = string.Empty;
                lblFirmwareVersText.Content = string.Empty;

                // These are the controls that ClearRegistrationForm makes visible again.
                lblSoftware.Visibility = Visibility.Hidden;
                cbxApplications.Visibility = Visibility.Hidden;
                lblSoftwareVersion.Visibility = Visibility.Hidden;
                cbxVersion.Visibility = Visibility.Hidden;
                lblSerialNumber.Visibility = Visibility.Hidden;
                lblSerialNumberText.Visibility = Visibility.Hidden;
                lblFirmwareVersText.Visibility = Visibility.Hidden;
                lblFirmwareVers.Visibility = Visibility.Hidden;
                lblFirmwareText.Visibility = Visibility.Hidden;
                lblFirmware.Visibility = Visibility.Hidden;
                ReflashBtn.Visibility = Visibility.Hidden;
                progressBar1.Visibility = Visibility.Hidden;
                advertImage1.Visibility = Visibility.Hidden;
                advertTitle1.Visibility = Visibility.Hidden;
                advertText1.Visibility = Visibility.Hidden;
                txtBlockHome.Visibility = Visibility.Hidden;

                btnSubmitRegistration.Visibility = Visibility.Visible;

                // Only devices whose name contains "512" or "bratavik sst" (case-insensitive) get
                // the franchise/independent choice and the moved title. All others default to
                // independent with the radio buttons left as they were.
                if (appClass.currentDevice.ToLower().Contains("512") || appClass.currentDevice.ToLower().Contains("bratavik sst"))
                {
                    // isBRATAVIK is set by AddAvailableApps when an assigned menu app is found, so
                    // its value here depends on that method having run for the current device.
                    if (appClass.isBRATAVIK)
                    {
                        // The handler is called directly with a null event argument, so the
                        // franchise path runs even though the radio button is only marked checked
                        // on the following lines.
                        rbFranchise_Checked(this, null);
                        rbFranchise.Visibility = Visibility.Visible;
                        rbFranchise.IsChecked = true;
                        rbIndependant.Visibility = Visibility.Visible;
                        appClass.isFranchised = true;
                    }
                    else
                    {
                        // For a device that is not BRATAVIK, both radio buttons are hidden and
                        // independent is preselected, so the user cannot change the choice.
                        rbFranchise.Visibility = Visibility.Hidden;
                        rbIndependant.IsChecked = true;                       
                        rbIndependant.Visibility = Visibility.Hidden;
                    }

                    // The title is given a different margin only on this branch, to make room for
                    // the radio buttons. Other devices keep the margin from the layout.
                    lblRegistrationTitle.Margin = new Thickness(20, 45, 0, 0);
                }
                else
                {
                    // For every other device, independent is selected but the radio buttons'
                    // visibility is not changed here.
                    rbIndependant.IsChecked = true;
                }

                lblRegistrationTitle.Content = res_man.GetString("TXT_REGISTER_YOUR_", cul) + appClass.currentDevice;
                lblName.Content = res_man.GetString("TXT_NAME", cul) + "*";
                lblEmail.Content = res_man.GetString("TXT_EMAIL", cul) + "*";
                lblReEnterEmail.Content = res_man.GetString("TXT_REENTER_EMAIL", cul) + "*";
                lblTelephone.Content = res_man.GetString("TXT_PHONEMOBILE", cul)+"*";
                lblCompanyName.Content = res_man.GetString("TXT_COMPANY_NAME", cul) + "*";
                lblPAGCode.Content = res_man.GetString("TXT_DEALER_NAME", cul) + "*";
                lblLine1.Content = res_man.GetString("TXT_LINE1", cul) + "*";
                lblLine2.Content = res_man.GetString("TXT_LINE2", cul);
                lblTown.Content = res_man.GetString("TXT_TOWN", cul) + "*";
                lblCounty.Content = res_man.GetString("TXT_COUNTY", cul);
                lblPostcode.Content = res_man.GetString("TXT_POSTCODE", cul) + "*";
                lblCountry.Content = res_man.GetString("TXT_COUNTRY", cul) + "*";
                lblRequiredFields.Content = "(*" + res_man.GetString("TXT_MANDATORY_FIELD", cul) + ")";

                lblRegistrationTitle.Visibility = Visibility.Visible;
                lblName.Visibility = Visibility.Visible;
                lblEmail.Visibility = Visibility.Visible;
                lblCompanyName.Visibility = Visibility.Visible;
                lblReEnterEmail.Visibility = Visibility.Visible;
                lblTelephone.Visibility = Visibility.Visible;
                txtNameText.Visibility = Visibility.Visible;
                txtEmailText.Visibility = Visibility.Visible;
                txtCompanyNameText.Visibility = Visibility.Visible;
                txtReEnterEmailText.Visibility = Visibility.Visible;
                txtTelephoneText.Visibility = Visibility.Visible;
                txtLine1Text.Visibility = Visibility.Visible;
                txtLine2Text.Visibility = Visibility.Visible;
                txtTownText.Visibility = Visibility.Visible;
                txtCountyText.Visibility = Visibility.Visible;
                txtPostcodeText.Visibility = Visibility.Visible;
                cbxCountryText.Visibility = Visibility.Visible;

                lblLine1.Visibility = Visibility.Visible;
                lblLine2.Visibility = Visibility.Visible;
                lblTown.Visibility = Visibility.Visible;
                lblCounty.Visibility = Visibility.Visible;
                lblPostcode.Visibility = Visibility.Visible;
                lblCountry.Visibility = Visibility.Visible;
                lblRequiredFields.Visibility = Visibility.Visible;

                // The inputs are enabled every time in case an earlier step disabled them, for
                // example after a submission.
                txtNameText.IsEnabled = true;
                txtEmailText.IsEnabled = true;
                txtCompanyNameText.IsEnabled = true;
                txtReEnterEmailText.IsEnabled = true;
                txtTelephoneText.IsEnabled = true;
                txtLine1Text.IsEnabled = true;
                txtLine2Text.IsEnabled = true;
                txtTownText.IsEnabled = true;
                txtCountyText.IsEnabled = true;
                txtPostcodeText.IsEnabled = true;
                cbxCountryText.IsEnabled = true;
                btnSubmitRegistration.IsEnabled = true;               

                // DoEvents lets the window process its queued work so the cleared info window is
                // drawn before the new text is added.
                ClearInfoWindowText();
                DoEvents();
                // Only an exact match on "DA-ST512" gets the activation wording. Other names that
                // merely contain "512" take the generic text below.
                if (appClass.currentDevice == "DA-ST512")
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_THANKS_CHOOSING", cul) + appClass.currentDevice + res_man.GetString("TXT_SPACE_DEVICE", cul)+"\n\n");
                    UpdateInfoWindowText(res_man.GetString("TXT_TO_ACTIVATE_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_FILL_IN_REG_FORM", cul));
                    lblRegisterText.Content = res_man.GetString("TXT_THANKS_CHOOSING", cul) + appClass.currentDevice + res_man.GetString("TXT_SPACE_DEVICE", cul) + res_man.GetString("TXT_TO_ACTIVATE_YOUR", cul) + "\n" +  appClass.currentDevice + res_man.GetString("TXT_FILL_IN_REG_FORM_ABOVE", cul);
                    lblRegisterText.Visibility = Visibility.Visible;
                }
                else
                {
                    // The generic text ends the device name with a period and asks the user to
                    // submit the form, with no activation step.
                    UpdateInfoWindowText(res_man.GetString("TXT_THANKS_CHOOSING", cul) + appClass.currentDevice + ".\n\n");
                    UpdateInfoWindowText(res_man.GetString("TXT_SUBMIT_REGISTRATION_FORM", cul));
                    lblRegisterText.Content = res_man.GetString("TXT_THANKS_CHOOSING", cul) + appClass.currentDevice + ".\n" + res_man.GetString("TXT_CHECK_UPDATES_FILL_REG", cul);
                    lblRegisterText.Visibility = Visibility.Visible;
                }
            }
            catch(Exception ex)
            {
                // Any exception ends the switch at whatever step it reached. Only the message is
                // read, so nothing is reported to the user.
                string t = ex.Message;
            }
        }

        /// <summary>
        /// Fills cbxCountryText from the "Country" column of the first table that the web service
        /// returns, picking the AWS service when appClass.isAWSDatabase is set.
        /// </summary>
        private void AddCountries()
        {
            DataView dV = null;
            DataTable dt = null;
            DataSet result;
            if (appClass.isAWSDatabase)
            {
                result = _WebServiceAWS.GetCountryList();                
            }
            else
            {
                result = _WebService.GetCountryList();
            }
            
            // Each null check guards the next step. If the call returns null, the combo box is not
            // cleared and keeps its earlier items.
            if (result != null)
            {
                dt = result.Tables[0];
            }

            if (dt != null)
            {
                dV = dt.DefaultView;
            }


            // Items are cleared only once data is in hand, then one string is added per row in the
            // view's order.
            if (dV != null)
            {
                cbxCountryText.Items.Clear();
                foreach (DataRowView drview in dV)
                {
                    cbxCountryText.Items.Add(drview["Country"].ToString());
                }
            }
        }

        /// <summary>
        /// Works the same way as AddCountries but always calls the PAG country list on _WebService,
        /// whatever the value of isAWSDatabase.
        /// </summary>
        private void AddPAGCountries()
        {
            DataView dV = null;
            DataTable dt = null;
            DataSet result = _WebService.GetPAGCountryList();

            if (result != null)
            {
                dt = result.Tables[0];
            }

            if (dt != null)
            {
                dV = dt.DefaultView;
            }


            if (dV != null)
            {
                cbxCountryText.Items.Clear();
                foreach (DataRowView drview in dV)
                {
                    cbxCountryText.Items.Add(drview["Country"].ToString());
                }
            }
        }

        /// <summary>
        /// Fetches the applications and versions assigned to the current device, groups the rows
        /// per application into appClass.apps512, and returns one STApps entry per application that
        /// carries its last version. The returned list is also bound to lbxAssigned.
        /// </summary>
        private List<AppClass.STApps> SelectApplications()
        {
            List<AppClass.STApps> assignedApps = new List<AppClass.STApps>();
            try
            {
                DataView dV = null;
                DataTable dt = null;
                DataSet result;
                // Only RNDIS devices with one of these two part numbers use the DoIP query, which
                // runs against the AWS or the older service.
                if(appClass.isRNDIS && (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0330"))
                {
                    // When there is no device ID, the part number and serial number are joined
                    // into a single key. For example, part "DAPN0330" and serial "123" give
                    // "DAPN0330-123", which is sent together with VersionString.
                    if (string.IsNullOrEmpty(appClass.DeviceID))
                    {
                        string SNPN = appClass.PartNumber + "-" + appClass.SerialNumber;
                        if (appClass.isAWSDatabase)
                        {
                            result = _WebServiceAWS.GetAppAndVersionByProductDoIP(SNPN, appClass.VersionString, appClass.Application);
                        }
                        else
                        {
                            result = _WebService.GetAppAndVersionByProductDoIP(SNPN, appClass.VersionString, appClass.Application);
                        }
                    }
                    else
                    {
                        // When a device ID exists, the serial number and device ID are sent as
                        // they are.
                        if (appClass.isAWSDatabase)
                        {
                            result = _WebServiceAWS.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                        }
                        else
                        {
                            result = _WebService.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                        }
                    }
                }
                else
                {
                    // Every other device uses the older product query on _WebService, even when
                    // isAWSDatabase is set.
                    result = _WebService.GetAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID);
                }

                // Only the first table of the result is read. A null result leaves dV null, so the
                // method returns an empty list.
                if (result != null)
                {
                    dt = result.Tables[0];
                }

                if (dt != null)
                {
                    dV = dt.DefaultView;
                    // Grouping below treats a change of id between consecutive rows as the start
                    // of a new application. Sorting by Name on AWS keeps the rows of one
                    // application next to each other.
                    if (appClass.isAWSDatabase)
                    {
                        dV.Sort = "Name";
                    }
                }


                // pname and pnum are assigned during the loop, but the list is built from the
                // dictionary afterwards.
                if (dV != null)
                {
                    string pname = string.Empty;
                    string pnum = string.Empty;
                    // availableApp holds the application whose rows are being read, and appVer
                    // holds the version from the current row.
                    AppClass.App availableApp = new AppClass.App();
                    AppClass.App.AppVers appVer = new AppClass.App.AppVers();

                    foreach (DataRowView drview in dV)
                    {
                        appVer = new AppClass.App.AppVers();
                        // A row with the same id as the previous one adds another version to the
                        // current application. A different id stores the finished application in
                        // apps512, unless its name is empty, and starts a new one.
                        if (availableApp.id == Convert.ToInt32(drview["id"]))
                        {
                            appVer = new AppClass.App.AppVers();
                        }
                        else
                        {
                            // Nothing in this method clears apps512, so applications from earlier
                            // calls stay in it and are listed again along with the new ones.
                            if (availableApp.Name != string.Empty)
                            {
                                // If the name is already present, availableApp is not stored
                                // again, but the next id still starts a fresh app.
                                if (!appClass.apps512.ContainsKey(availableApp.Name))
                                {
                                    appClass.apps512.Add(availableApp.Name, availableApp);
                                }
                                availableApp = new AppClass.App();
                                appVer = new AppClass.App.AppVers();
                            }
                        }
                        // Name and the other application fields are overwritten on every row of a
                        // group, so the last row of a group decides them.
                        availableApp.id = Convert.ToInt32(drview["id"]);
                        availableApp.Name = drview["Name"].ToString().Trim();
                        // A non-null Trial value is kept and added to the name. For example, trial
                        // 5 gives "Name (<trial text>:5 <uses text>)", and this decorated string
                        // becomes the dictionary key.
                        if (!DBNull.Value.Equals(drview["Trial"]))
                        {
                            availableApp.trial = Convert.ToInt32(drview["Trial"]);
                            availableApp.Name += " (" + res_man.GetString("TXT_TRIAL", cul) + ":" + availableApp.trial.ToString() + " " + res_man.GetString("TXT_USES", cul) + ")";
                        }
                            availableApp.Description = drview["Description"].ToString();
                        pname = availableApp.pName = drview["pName"].ToString();
                        pnum = availableApp.pNum = drview["pNum"].ToString();
                        if (!DBNull.Value.Equals(drview["AppNumber"]))
                        {
                            availableApp.appNumber = Convert.ToInt32(drview["AppNumber"]);
                        }
                        else if(drview["pNum"].ToString().ToUpper() == "DAPN0120")
                        {
                            // With no AppNumber, a pNum of DAPN0120 (any case) is marked with -1.
                            // Any other pNum keeps the App default.
                            availableApp.appNumber = -1;
                        }
                        // AppSwName is only set when the column has a value, and it is copied to
                        // the list only for DoIP VCI devices.
                        if (!DBNull.Value.Equals(drview["Application_SW_Name"]))
                        {
                            availableApp.AppSwName = drview["Application_SW_Name"].ToString();
                        }
                        // Each row supplies one version. A version number already present in this
                        // application is skipped, so the first row with that number wins.
                        appVer.avid = Convert.ToInt32(drview["avid"]);
                        appVer.VersionNumber = drview["VersionNumber"].ToString();
                        appVer.Comment = drview["Comment"].ToString();
                        appVer.ReleaseDate = drview["ReleaseDate"].ToString();
                        if (!availableApp.appver.ContainsKey(appVer.VersionNumber))
                        {
                            availableApp.appver.Add(appVer.VersionNumber, appVer);
                        }
                       
                    }

                    // The last row's version is normally added inside the loop already, so this
                    // check only guards against adding it twice.
                    if (!availableApp.appver.ContainsKey(appVer.VersionNumber))
                    {
                        availableApp.appver.Add(appVer.VersionNumber, appVer);
                    }
                    // Applications are stored only when the id changes, so the final group is
                    // stored here after the loop. An empty name is never stored.
                    if (!appClass.apps512.ContainsKey(availableApp.Name))
                    {
                        if (availableApp.Name != string.Empty)
                        {
                            appClass.apps512.Add(availableApp.Name, availableApp);
                        }
                    }

                    // appVer is reused below only as scratch storage for the last version and avid
                    // of each entry.
                    appVer = new AppClass.App.AppVers();

                    try
                    {
                        // Any application whose name contains "2534" is held back and appended
                        // after all the others, so it ends up last in the list. If several match,
                        // only the last one enumerated is kept.
                        AppClass.STApps app2534 = null;

                        // Each dictionary entry becomes one STApps. Its name is the dictionary
                        // key, which already includes any trial suffix.
                        foreach (KeyValuePair<string, AppClass.App> entry in appClass.apps512)
                        {
                            AppClass.STApps availApp = new AppClass.STApps();

                            availApp.Name = entry.Key;
                            availApp.trial = entry.Value.trial;

                            int count = 0;
                            foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                            {
                                 count++;
                            }

                            // The last entry that the version enumeration yields becomes the
                            // version shown. For example, versions "10" then "12" give Version512
                            // "V12" and avid of the "12" row.
                            string lastVersion = string.Empty;
                            int lastAvid = 0;
                            count = 0;
                            foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                            {
                                lastVersion = entry1.Key;
                                lastAvid = entry1.Value.avid;
                                count++;
                            }
                            // An application always has at least one version from the grouping
                            // above, but if the key is empty Version512 keeps its default.
                            if (lastVersion != string.Empty)
                            {
                                availApp.Version512 = "V" + lastVersion;
                            }
                            appVer.VersionNumber = lastVersion;
                            appVer.avid = lastAvid;
                            // Both arrays are sized to the number of versions, but only slot 0 is
                            // filled, with the last version. The remaining slots keep their
                            // defaults.
                            availApp.avid = new int[count];
                            availApp.avid[0] = lastAvid;

                            availApp.Version = new string[count];
                            availApp.Version[0] = lastVersion;

                            // The application number and software name are copied only for DoIP
                            // VCI devices. Other device types keep the STApps defaults.
                            if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                            {
                                availApp.appNumber = entry.Value.appNumber;
                                availApp.AppSwName = entry.Value.AppSwName;
                            }

                                // The match ignores case, so "J2534" and "j2534" both count.
                                if (availApp.Name.ToLower().Contains("2534"))
                            {
                                app2534 = availApp;
                            }
                            else
                            {
                                assignedApps.Add(availApp);
                            }

                        }

                        // app2534 stays null, and nothing is appended, when no "2534" app was
                        // found.
                        if(app2534 != null)
                        {
                            assignedApps.Add(app2534);
                        }

                        // lbxAssigned is bound here, and AddAvailableApps later reads
                        // lbxAssigned.Items to set its flags, so this method must run first.
                        lbxAssigned.ItemsSource = assignedApps;
                    }
                    catch (Exception ex)
                    {
                        // A failure while building the list leaves lbxAssigned unbound, and the
                        // partly filled list is still returned.
                        string tex = ex.Message;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                // A failure while fetching or grouping only writes the localized "failed" text to
                // the info window, and the method returns whatever was collected.
                string tex = ex.Message;
                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
            }

            return assignedApps;
        }

        /// <summary>
        /// Uses the same query choice and grouping as SelectApplications but stores the groups in
        /// appClass.apps512Existing. It does not sort the view, does not touch any list box, and
        /// returns one STApps per application with its last version.
        /// </summary>
        private List<AppClass.STApps> GetExistingApplications()
        {
            List<AppClass.STApps> existingApps = new List<AppClass.STApps>();
            try
            {
                DataView dV = null;
                DataTable dt = null;

                DataSet result;
                // The query selection matches SelectApplications: the DoIP query for these RNDIS
                // part numbers, and the product query on _WebService otherwise.
                if (appClass.isRNDIS && (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0330"))
                {
                    if (string.IsNullOrEmpty(appClass.DeviceID))
                    {
                        string SNPN = appClass.PartNumber + "-" + appClass.SerialNumber;
                        if (appClass.isAWSDatabase)
                        {
                            result = _WebServiceAWS.GetAppAndVersionByProductDoIP(SNPN, appClass.VersionString, appClass.Application);
                        }
                        else
                        {
                            result = _WebService.GetAppAndVersionByProductDoIP(SNPN, appClass.VersionString, appClass.Application);
                        }
                    }
                    else
                    {
                        if (appClass.isAWSDatabase)
                        {
                            result = _WebServiceAWS.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                        }
                        else
                        {
                            result = _WebService.GetAppAndVersionByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                        }
                    }
                }
                else
                {
                    result = _WebService.GetAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID);
                }

                if (result != null)
                {
                    dt = result.Tables[0];
                }

                if (dt != null)
                {
                    dV = dt.DefaultView;                   
                }


                if (dV != null)
                {
                    string pname = string.Empty;
                    string pnum = string.Empty;
                    AppClass.App availableApp = new AppClass.App();
                    AppClass.App.AppVers appVer = new AppClass.App.AppVers();

                    foreach (DataRowView drview in dV)
                    { 
                        // Unlike SelectApplications, appVer is not renewed for every row, only for
                        // a repeated id or a new group. The version number keys still keep
                        // separate entries.
                        if (availableApp.id == Convert.ToInt32(drview["id"]))
                        {
                            appVer = new AppClass.App.AppVers();
                        }
                        else
                        {
                            if (availableApp.Name != string.Empty)
                            {
                                // As in SelectApplications, the dictionary is never cleared here
                                // and a name that is already present is not replaced.
                                if (!appClass.apps512Existing.ContainsKey(availableApp.Name))
                                {
                                    appClass.apps512Existing.Add(availableApp.Name, availableApp);
                                }
                                availableApp = new AppClass.App();
                                appVer = new AppClass.App.AppVers();
                            }
                        }
                        // The group id and name come from each row, so the last row of a group
                        // sets the stored name, including any trial suffix.
                        availableApp.id = Convert.ToInt32(drview["id"]);
                        availableApp.Name = drview["Name"].ToString().Trim();
                        if (!DBNull.Value.Equals(drview["Trial"]))
                        {
                            availableApp.trial = Convert.ToInt32(drview["trial"]);
                            availableApp.Name += " (" + res_man.GetString("TXT_TRIAL", cul) + ":" + availableApp.trial.ToString() + " " + res_man.GetString("TXT_USES", cul) + ")";
                        }
                        availableApp.Description = drview["Description"].ToString();
                        pname = availableApp.pName = drview["pName"].ToString();
                        pnum = availableApp.pNum = drview["pNum"].ToString();

                        // Versions are keyed by VersionNumber, so a repeated number within one
                        // application keeps only its first row.
                        appVer.avid = Convert.ToInt32(drview["avid"]);
                        appVer.VersionNumber = drview["VersionNumber"].ToString();
                        appVer.Comment = drview["Comment"].ToString();
                        appVer.ReleaseDate = drview["ReleaseDate"].ToString();
                        if (!availableApp.appver.ContainsKey(appVer.VersionNumber))
                        {
                            availableApp.appver.Add(appVer.VersionNumber, appVer);
                        }
                        
                    }

                    // The final group never meets an id change, so it is stored after the loop
                    // unless its name is empty or already present.
                    if (!availableApp.appver.ContainsKey(appVer.VersionNumber))
                    {
                        availableApp.appver.Add(appVer.VersionNumber, appVer);
                    }
                    if (!appClass.apps512Existing.ContainsKey(availableApp.Name))
                    {
                        if (availableApp.Name != string.Empty)
                        {
                            appClass.apps512Existing.Add(availableApp.Name, availableApp);
                        }
                    }

                    try
                    {
                        // Each stored application becomes one STApps in dictionary order. Unlike
                        // SelectApplications, no "2534" application is moved to the end.
                        foreach (KeyValuePair<string, AppClass.App> entry in appClass.apps512Existing)
                        {
                            AppClass.STApps availApp = new AppClass.STApps();

                            availApp.Name = entry.Key;
                            availApp.trial = entry.Value.trial;

                            // The name from the dictionary key may already carry the trial suffix
                            // added during grouping; it is then not added a second time.
                            if (entry.Value.trial != -1 && !availApp.Name.Contains(" (" + res_man.GetString("TXT_TRIAL", cul) + ":"))
                            {
                                availApp.Name += " (" + res_man.GetString("TXT_TRIAL", cul) + ":" + availApp.trial.ToString() + " " + res_man.GetString("TXT_USES", cul) + ")";
                            }

                            int count = 0;
                            foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                            {
                                count++;
                            }

                            // The last enumerated version sets Version512, for example "V12" for a
                            // last key of "12".
                            string lastVersion = string.Empty;
                            int lastAvid = 0;
                            count = 0;
                            foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                            {
                                lastVersion = entry1.Key;
                                lastAvid = entry1.Value.avid;
                                count++;
                            }
                            if (lastVersion != string.Empty)
                            {
                                availApp.Version512 = "V" + lastVersion;
                            }
                            // The version keys are the plain numbers, for example "12", and are
                            // taken as they are.
                            appVer.VersionNumber = lastVersion;
                            appVer.avid = lastAvid;
                            // Only slot 0 of each array is filled. The other slots keep their
                            // default values.
                            availApp.avid = new int[count];
                            availApp.avid[0] = lastAvid;

                            availApp.Version = new string[count];
                            availApp.Version[0] = lastVersion;

                            // The method returns existingApps without binding them to any list
                            // box. A failure in either catch block returns the entries added so
                            // far.
                            existingApps.Add(availApp);
                        }

                    }
                    catch (Exception ex)
                    {
                        string tex = ex.Message;
                    }

                }
            }
            catch (Exception ex)
            {
                string tex = ex.Message;
            }

            return existingApps;
        }

        /// <summary>
        /// Scans the assigned list to set isBRATAVIK and isRTCSupported. It then lists the versions
        /// in appClass.apps for each app, binds lbxAvailable and returns that list.
        /// </summary>
        private List<AppClass.STApps> AddAvailableApps()
        {
            // The first loop sets the flags from lbxAssigned, which SelectApplications binds. The
            // second loop builds the available list from appClass.apps, and the trial filter uses
            // the isRTCSupported value left by the first loop.
            List<AppClass.STApps> availableApps = new List<AppClass.STApps>();
            try
            {
                // The scan stops at the first menu app other than "menu app da-id", or at the
                // first item with a null name. Items that match neither case are passed over.
                for (int i = 0; i < lbxAssigned.Items.Count; i++)
                {
                    AppClass.STApps s = (AppClass.STApps)lbxAssigned.Items[i];

                    if (s.Name != null)
                    {
                        // The exact name "menu app da-id" sets both flags but does not stop the
                        // scan, so a later menu app can still change isRTCSupported.
                        if (s.Name.ToLower() == "menu app da-id")
                        {
                            appClass.isBRATAVIK = true;
                            appClass.isRTCSupported = true;
                        }
                        else if (s.Name.ToLower().Contains("menu"))
                        {
                            // Any other name containing "menu" sets isBRATAVIK, unless it also
                            // contains "galbera". This app's version then decides RTC support and
                            // ends the scan.
                            if (!s.Name.ToLower().Contains("galbera"))
                            {
                                appClass.isBRATAVIK = true;
                            }
                            else
                            {
                                appClass.isBRATAVIK = false;
                            }

                            // Version512 has the form "V<n>". For example, "V8" gives 8, which is
                            // over 7 and enables RTC. A null or non-numeric value counts as not
                            // over 7.
                            int menuVersion;
                            if ((s.Version512 != null && Int32.TryParse(s.Version512.Remove(0, 1), out menuVersion) && menuVersion > 7) || appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                            {
                                appClass.isRTCSupported = true;
                                break;
                            }
                            else
                            {
                                appClass.isRTCSupported = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A null name clears RTC support and ends the scan at once, without
                        // changing isBRATAVIK.
                        appClass.isRTCSupported = false;
                        break;
                    }
                }

                // As in SelectApplications, a "2534" application is held back and appended last.
                AppClass.STApps app2534 = null;
                foreach (KeyValuePair<string, AppClass.App> entry in appClass.apps)
                {
                    AppClass.STApps availApp = new AppClass.STApps();

                    availApp.Name = entry.Key;
                    availApp.trial = entry.Value.trial;
                    // DoIP VCI apps whose appNumber is 0 list only their first version. All others
                    // list up to three.
                    int iTopNVersions;
                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI && entry.Value.appNumber == 0)
                    {
                        iTopNVersions = 1;
                    }
                    else
                    {
                        iTopNVersions = 3;
                    }

                    // This counts the versions to list, capped at iTopNVersions. For example, five
                    // versions with a cap of 3 give 3, two versions give 2, and with a cap of 1
                    // the loop breaks on its second pass, giving 1.
                    int count = 0;
                    foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                    {
                        if (count == iTopNVersions)
                        {
                            break;
                        }
                        count++;
                    }

                    // The arrays are sized to that count and filled in enumeration order, each
                    // version with a "V" prefix. The loop breaks after the slot at index
                    // iTopNVersions-1, so it never writes past the array.
                    string[] versions = new string[count];
                    int[] avids = new int[count];
                    count = 0;
                    foreach (KeyValuePair<string, AppClass.App.AppVers> entry1 in entry.Value.appver)
                    {
                        versions[count] = "V" + System.Convert.ToString(entry1.Key);
                        avids[count] = entry1.Value.avid;
                        if(count == iTopNVersions -1)
                        {
                            break;
                        }
                        count++;
                    }
                    availApp.Version = versions;
                    availApp.avid = avids;
                    // As in SelectApplications, the app number and software name are carried over
                    // only for DoIP VCI devices.
                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                    {
                        availApp.appNumber = entry.Value.appNumber;
                        availApp.AppSwName = entry.Value.AppSwName;
                    }

                    // The "2534" application skips the trial filter below, so it is listed even
                    // when it is a trial and RTC is not supported.
                    if (availApp.Name.ToLower().Contains("2534"))
                    {
                        app2534 = availApp;
                    }
                    else
                    {
                        // A name that contains the localized trial text followed by ":" (ignoring
                        // case) marks a trial app. Trial apps are listed only when isRTCSupported
                        // is true.
                        if (!availApp.Name.ToLower().Contains(res_man.GetString("TXT_TRIAL", cul).ToLower() + ":") || appClass.isRTCSupported)
                        {
                            availableApps.Add(availApp);
                        }
                    }
                }

                // app2534 stays null, and nothing is appended, when no "2534" app exists.
                if (app2534 != null)
                {
                    availableApps.Add(app2534);
                }

                // Binding replaces the list box's items source with the new list, which is also
                // returned to the caller.
                lbxAvailable.ItemsSource = availableApps;
            }
            catch (Exception ex)
            {
                // Any exception ends the work. lbxAvailable may then be left unbound, and the list
                // returned holds only what was added before the failure.
                string tex = ex.Message;
            }

            return availableApps;
        }
    }
}
