/*
 * Queries the device web service for the connected unit and turns its answer into window state.
 * The unit is first resolved to a table id, through the AWS or the other service. That id then
 * drives three lookups in order: device status, the active-device check and the application list.
 * The application list is grouped into appClass.apps and the application and version combo boxes.
 * The part number shown in lblPartNumberText then picks one of three set-ups: menu-app units
 * (ST512), DoIP VCI units, or everything else (DoIP dongle over RNDIS, or DAVINA). Each set-up
 * sets shared appClass flags, tabs and buttons, and marks applications to install or update. A
 * second, separately guarded block always runs afterwards unless an early return was taken. It
 * fills the firmware labels, may start an automatic update on the office domain, and shows the
 * USB-disconnect prompt.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;
using System.Timers;
using System.Threading;
using System.IO.Ports;
using Microsoft.Win32;
using FTD2XX_NET;
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

using WinSCP;


using System.Net.NetworkInformation;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using System.ComponentModel.Design;

#endregion

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        #region GetApplications
        /// <summary>
        /// Touches WPF controls directly, so it must run on the window's dispatcher thread. The
        /// work is split into two try blocks so that a failed server query still lets the label and
        /// auto-update block run. The only exceptions are the early returns for an update in
        /// progress and for a feedback upload; these skip both blocks.
        /// </summary>
        protected void GetApplications()
        {
            // Holds the part number of the first device-status row only. Later rows never
            // overwrite it. The dongle branch uses it for the host name instead of the label text.
            string pnNum = string.Empty;
            // Display name of the current application code. It is used to preselect the matching
            // entry in cbxApplications.
            string sName = string.Empty;
            // Becomes true only in the DoIP dongle branch. When true, the final block shows the
            // disconnect prompt and resets the connection flags.
            bool unitIPFound = false;

            try
            {
                // The automatic update in the second block sets isDeviceUpdating before it calls
                // the update handler. Any call that arrives while that update runs leaves here
                // without touching the server or the form.
                if (appClass.isDeviceUpdating)
                {
                    return;
                }

                // if we have a valid internet connection then query the server                
                if (appClass.InternetStatus == AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE && !appClass.isSendingFeedback)
                {
                    // might have already been populated with language list
                    cbxApplications.Items.Clear();
                    // Both combo boxes are re-enabled before the lookups. A failure further down
                    // leaves them enabled, but with whatever items they had by then.
                    cbxApplications.IsEnabled = true;
                    cbxVersion.IsEnabled = true;

                    // Zero or a negative value means the server did not recognise the unit. Only a
                    // positive id lets the status and application lookups run.
                    int ptb_table_id = 0;

                    // DoIP units reached over RNDIS are looked up by a composite key of part
                    // number, a dash and serial number, together with the version string and
                    // application code. For example, part "P1" with serial "123" gives the key
                    // "P1-123".
                    if (appClass.isRNDIS && DoIPDeviceList.Contains(appClass.PartNumber))
                    {
                        string dev_serial_no = appClass.PartNumber + "-" + appClass.SerialNumber;

                        // isAWSDatabase chooses between the two service proxies. Both expose the
                        // same calls, so every lookup below repeats this choice.
                        if (appClass.isAWSDatabase)
                        {
                            ptb_table_id = _WebServiceAWS.GetValidDeviceDoIP(dev_serial_no, appClass.VersionString, appClass.Application);
                        }
                        else
                        {
                            ptb_table_id = _WebService.GetValidDeviceDoIP(dev_serial_no, appClass.VersionString, appClass.Application);
                        }

                        // Retries the lookup with the FTDI identity when the composite key failed
                        // or returned one fixed id that is treated as a miss. The retry only
                        // happens on the office domain, or when the current version is between 1
                        // and 4 inclusive.
                        if ((ptb_table_id <= 0 || ptb_table_id == 45614) && (appClass.domain.ToLower().Contains("vendor-office.example") || (appClass.Version >= 1 && appClass.Version <= 4)))
                        {
                            // The second lookup runs only when GetFTDI reports true. It then uses
                            // appClass.SerialNumber and appClass.DeviceID instead of the composite
                            // key.
                            bool isFTDIFound = GetFTDI();

                            if (isFTDIFound)
                            {
                                if (appClass.isAWSDatabase)
                                {
                                    ptb_table_id = _WebServiceAWS.GetValidDeviceDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                                }
                                else
                                {
                                    ptb_table_id = _WebService.GetValidDeviceDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Units that are not DoIP always go through _WebService by serial number
                        // and device id, whatever isAWSDatabase says.
                        ptb_table_id = _WebService.GetValidDevice(appClass.SerialNumber, appClass.DeviceID);
                    }

                    // Reaching this point means the server answered. A firewall warning left by an
                    // earlier failed call, which the outer catch sets, is cleared along with the
                    // info window text.
                    if (appClass.isServerFirewallIssue)
                    {
                        appClass.isServerFirewallIssue = false;

                        ClearInfoWindowText();
                    }

                    // These three flags can only be raised by the status rows, never lowered. One
                    // matching row is enough to set each for the rest of the call.
                    bool DTCProgramPart = false;
                    bool MenuAppPart = false;
                    bool isRegistrationDate = false;

                    if (ptb_table_id > 0)
                    {
                        int isDeviceActive = 0;
                        // The id is kept in appClass.ptbid so that other parts of the window can
                        // reuse it without a new lookup.
                        appClass.ptbid = ptb_table_id;

                        DataView dView = null;
                        DataTable dTable = null;
                        DataSet dSet = null;

                        if (appClass.isAWSDatabase)
                        {
                            dSet = _WebServiceAWS.GetActiveDeviceStatus(ptb_table_id);
                        }
                        else
                        {
                            dSet = _WebService.GetActiveDeviceStatus(ptb_table_id);
                        }

                        // Check for dataset being returned - it can be null
                        if (dSet != null)
                        {
                            // Only the first table of the returned set is read. A null set leaves
                            // dTable null, and the row loop is then skipped.
                            dTable = dSet.Tables[0];
                        } // end if (dSet != null)

                        // Populdate DataView from DataTable only when operation is successful and database returns items
                        if (dTable != null)
                        {
                            dView = dTable.DefaultView;
                        } // end if (dTable != null)

                        if (dView != null)
                        {
                            // The country list is filled before the rows are read, because the
                            // registration prefill below matches the stored country against these
                            // items.
                            AddCountries();

                            // Each status row overwrites isDeviceActive, currentDevice and
                            // Language, so the last row decides them. The active check after the
                            // loop therefore reflects the last row only.
                            foreach (System.Data.DataRowView drv in dView)
                            {
                                // Part numbers are compared in lower case for the menu-app group
                                // and in upper case for the DTC group. This makes both checks
                                // ignore the casing the database returns.
                                if (String.IsNullOrEmpty(pnNum))
                                {
                                    pnNum = drv["PartNumber"].ToString();
                                }

                                if (drv["PartNumber"].ToString().ToLower() == "dapn0035" || drv["PartNumber"].ToString().ToLower() == "dapn0139" || drv["PartNumber"].ToString().ToLower() == "bratavik00004")
                                {
                                    MenuAppPart = true;
                                }

                                if (drv["PartNumber"].ToString().ToUpper() == "DAPN0120" || drv["PartNumber"].ToString().ToUpper() == "BRATAVIK00010" || drv["PartNumber"].ToString().ToUpper() == "DAPN0330")
                                {
                                    DTCProgramPart = true;
                                }

                                isDeviceActive = Convert.ToInt32(drv["Active"]);
                                appClass.currentDevice = drv["Name"].ToString();

                                // A null Language falls back to "ENGLISH" for two of the DTC part
                                // numbers and to an empty string for every other part.
                                if (!DBNull.Value.Equals(drv["Language"]))
                                {
                                    appClass.Language = drv["Language"].ToString().ToUpper();
                                }
                                else
                                {
                                    if (drv["PartNumber"].ToString().ToUpper() == "BRATAVIK00010" || drv["PartNumber"].ToString().ToUpper() == "DAPN0330")
                                    {
                                        appClass.Language = "ENGLISH";
                                    }
                                    else
                                    {
                                        appClass.Language = string.Empty;
                                    }
                                }

                                // check if the field exists and has a valid date
                                if (dTable.Columns.Contains("RegistrationDate") && !DBNull.Value.Equals(drv["RegistrationDate"]))
                                {
                                    isRegistrationDate = true;
                                }

                                // Only rows whose distributor matches one fixed name, compared in
                                // lower case, prefill the registration form. Both e-mail boxes
                                // receive the same address, so a confirmation check on the form
                                // passes untouched.
                                if (drv["Distributor"].ToString().ToLower() == "valtelio ltd")
                                {
                                    txtNameText.Text = drv["CustomerName"].ToString();
                                    txtCompanyNameText.Text = drv["CompanyName"].ToString();
                                    txtEmailText.Text = drv["Email"].ToString();
                                    txtReEnterEmailText.Text = drv["Email"].ToString();

                                    // The landline is preferred. The mobile number is used only
                                    // when the landline is empty and the mobile is not.
                                    if (drv["Telephone"].ToString() == string.Empty && drv["TelephoneMobile"].ToString() != string.Empty)
                                    {
                                        txtTelephoneText.Text = drv["TelephoneMobile"].ToString();
                                    }
                                    else
                                    {
                                        txtTelephoneText.Text = drv["Telephone"].ToString();
                                    }

                                    txtLine1Text.Text = drv["Line1"].ToString();
                                    txtLine2Text.Text = drv["Line2"].ToString();
                                    txtTownText.Text = drv["Town"].ToString();
                                    txtCountyText.Text = drv["County"].ToString();

                                    // The stored country must equal an item's text exactly. With
                                    // no match the previous selection in cbxCountryText stays as
                                    // it was.
                                    for (int i = 0; i < cbxCountryText.Items.Count; i++)
                                    {
                                        if (cbxCountryText.Items[i].ToString() == drv["Country"].ToString())
                                        {
                                            cbxCountryText.SelectedIndex = i;
                                            break;
                                        }
                                    }

                                    txtPostcodeText.Text = drv["Postcode"].ToString();
                                }
                            }
                        }

                        // An active status of 1 leads to the application list. Any other value is
                        // handled as an unregistered or inactive unit in the else branch.
                        if (isDeviceActive == 1)
                        {                        
                            int isValidDevice = 0;

                            if (appClass.isAWSDatabase)
                            {
                                isValidDevice = _WebServiceAWS.GetActiveDevice(ptb_table_id);
                            }
                            else
                            {
                                isValidDevice = _WebService.GetActiveDevice(ptb_table_id);
                            }

                            // GetActiveDevice returns a table id. The application list is fetched
                            // only when that id equals the one found earlier, confirming the same
                            // device is active.
                            if (ptb_table_id == isValidDevice)
                            {
                                string cfgName = string.Empty;
                                string cfgNum = string.Empty;

                                // The status objects are cleared so that the same variables can
                                // carry the application-list result. A null set from the second
                                // query then cannot leave the old status view in place.
                                dView = null;
                                dTable = null;
                                dSet = null;

                                if (appClass.isRNDIS && DoIPDeviceList.Contains(appClass.PartNumber))
                                {
                                    // Without a DeviceID, the composite part-serial key and
                                    // version string are sent, as in the first lookup. Otherwise
                                    // the serial number and DeviceID pair is used.
                                    if (string.IsNullOrEmpty(appClass.DeviceID))
                                    {
                                        string dev_serial_no = appClass.PartNumber + "-" + appClass.SerialNumber;

                                        if (appClass.isAWSDatabase)
                                        {
                                            dSet = _WebServiceAWS.GetAppByProductDoIP(dev_serial_no, appClass.VersionString, appClass.Application);
                                        }
                                        else
                                        {
                                            dSet = _WebService.GetAppByProductDoIP(dev_serial_no, appClass.VersionString, appClass.Application);
                                        }
                                    }
                                    else
                                    {
                                        if (appClass.isAWSDatabase)
                                        {
                                            dSet = _WebServiceAWS.GetAppByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                                        }
                                        else
                                        {
                                            dSet = _WebService.GetAppByProductDoIP(appClass.SerialNumber, appClass.DeviceID, appClass.Application);
                                        }
                                    }
                                }
                                else
                                {
                                    dSet = _WebService.GetAppByProduct(appClass.SerialNumber, appClass.DeviceID);
                                }
                                
                                // Check for dataset being returned - it can be null
                                if (dSet != null)
                                {
                                    dTable = dSet.Tables[0];
                                } // end if (dSet != null)

                                // Populdate DataView from DataTable only when operation is successful and database returns items
                                if (dTable != null)
                                {
                                    dView = dTable.DefaultView;
                                    // Only the AWS results are sorted by Name. The grouping by id
                                    // below relies on equal ids staying next to each other.
                                    if (appClass.isAWSDatabase) { dView.Sort = "Name";  }
                                } // end if (dTable != null)

                                if (dView != null)
                                {                                
                                    // app collects consecutive rows that share an id, and appVer
                                    // holds the version row currently being read. Both are
                                    // replaced whenever a new id starts.
                                    AppClass.App app = new AppClass.App();
                                    AppClass.App.AppVers appVer = new AppClass.App.AppVers();

                                    // The dictionary is rebuilt on every call, so applications
                                    // from a previously connected unit do not remain in
                                    // appClass.apps.
                                    if (appClass.apps == null)
                                    {
                                        appClass.apps = new Dictionary<string, AppClass.App>();
                                    }
                                    else
                                    {
                                        appClass.apps = new Dictionary<string, AppClass.App>();
                                    }

                                    // Rows are grouped by id and rely on equal ids arriving next
                                    // to each other. For example, rows (5,"1"), (5,"2"), (7,"1")
                                    // store app 5 with versions "1" and "2" when id 7 arrives. App
                                    // 7 with version "1" is stored after the loop.
                                    foreach (System.Data.DataRowView drv in dView)
                                    {
                                        // isFeedback is set again for every row, so the last row
                                        // decides it. DTC program parts never ask for feedback,
                                        // whatever the Feedback column holds.
                                        if (DTCProgramPart)
                                        {
                                            appClass.isFeedback = false;
                                        }
                                        else
                                        {
                                            if (Convert.ToInt32(drv["Feedback"]) > 0)
                                            {
                                                appClass.isFeedback = true;
                                            }
                                            else
                                            {
                                                appClass.isFeedback = false;
                                            }
                                        }

                                        // Another row of the same application only needs a fresh
                                        // version object. The app object keeps collecting.
                                        if (app.id == Convert.ToInt32(drv["id"]))
                                        {
                                            appVer = new AppClass.App.AppVers();
                                        }
                                        else
                                        {
                                            // The first row meets an app with no name, so nothing
                                            // is stored yet. If the name is already in the
                                            // dictionary, the finished app is not stored again, but
                                            // the next application still starts afresh.
                                            if (app.Name != string.Empty)
                                            {
                                                if (!appClass.apps.ContainsKey(app.Name))
                                                {
                                                    appClass.apps.Add(app.Name, app);
                                                }
                                                app = new AppClass.App();
                                                appVer = new AppClass.App.AppVers();
                                            }
                                        }

                                        // Name, description and part fields are overwritten by
                                        // every row of the group, so the stored app carries the
                                        // values of its last row.
                                        app.id = Convert.ToInt32(drv["id"]);
                                        app.Name = drv["Name"].ToString().Trim();

                                        // The manufacturer is shared across all applications and
                                        // is replaced only by a non-empty value. The last
                                        // non-empty row wins, and later menu checks test it for a
                                        // fixed word.
                                        if (!DBNull.Value.Equals(drv["Manufacturer"]))
                                        {
                                            if (!String.IsNullOrEmpty(drv["Manufacturer"].ToString()))
                                            {
                                                appClass.manufacturer = drv["Manufacturer"].ToString();
                                            }
                                        }

                                        // A Trial of -1 means the application is not a trial. Any
                                        // other value becomes part of the name, for example "Tool
                                        // (<trial text>:3 <uses text>)". The dictionary key
                                        // therefore differs from the raw name that goes into
                                        // cbxApplications.
                                        if (!DBNull.Value.Equals(drv["Trial"]))
                                        {
                                            app.trial = Convert.ToInt32(drv["Trial"]);

                                            if (app.trial != -1)
                                            {
                                                app.Name = app.Name + " (" + res_man.GetString("TXT_TRIAL", cul) + ":" + app.trial.ToString() + " " + res_man.GetString("TXT_USES", cul) + ")";
                                            }                                        
                                        }

                                        if (!DBNull.Value.Equals(drv["IsTurkish"]))
                                        {
                                            appClass.isTurkish = (bool)drv["IsTurkish"];
                                        }

                                        // Once any row requires a subscription, the flag stays
                                        // true for the rest of the loop. Later rows with false
                                        // cannot clear it.
                                        if (!DBNull.Value.Equals(drv["SubscriptionReq"]))
                                        {
                                            if (!appClass.isSubscriptionReq)
                                            {
                                                appClass.isSubscriptionReq = (bool)drv["SubscriptionReq"];
                                            }
                                        }

                                        if (!DBNull.Value.Equals(drv["SubscriptionExpiryDate"]))
                                        {
                                            appClass.SubscriptionExpiryDate = drv["SubscriptionExpiryDate"].ToString();
                                        }

                                        if (!DBNull.Value.Equals(drv["DATime"].ToString()))                                          
                                        {
                                            appClass.DATime = drv["DATime"].ToString();
                                        }

                                        // When AppNumber is null, one DTC part number gets -1.
                                        // Every other part keeps whatever appNumber the app
                                        // already had from an earlier row or from its constructor.
                                        if (!DBNull.Value.Equals(drv["AppNumber"]))
                                        {
                                            app.appNumber = Convert.ToInt32(drv["AppNumber"]);
                                        }
                                        else
                                        {
                                            if ((drv["pNum"].ToString().ToUpper() == "DAPN0120"))
                                            {
                                                app.appNumber = -1;
                                            }
                                        }

                                        if (!DBNull.Value.Equals(drv["Application_SW_Name"]))
                                        {
                                            app.AppSwName = drv["Application_SW_Name"].ToString();
                                        }

                                        app.Description = drv["Description"].ToString();

                                        // The server's long description is replaced by a
                                        // translation whenever GetLongDescriptionTranslation
                                        // returns a non-empty text for the app id.
                                        if (!DBNull.Value.Equals(drv["LongDescription"]))
                                        {
                                            app.LongDescription = drv["LongDescription"].ToString();

                                            string longDesc = GetLongDescriptionTranslation(app.id);

                                            if (longDesc != string.Empty)
                                            {
                                                app.LongDescription = longDesc;
                                            }
                                        }

                                        // cfgName and cfgNum keep the part name and number of the
                                        // last row read. They later fill the part labels that
                                        // choose the set-up branch.
                                        app.pName = cfgName = drv["pName"].ToString();
                                        app.pNum = cfgNum = drv["pNum"].ToString();
                                        appVer.avid = Convert.ToInt32(drv["avid"]);
                                        appVer.VersionNumber = drv["VersionNumber"].ToString();
                                        appVer.Comment = drv["Comment"].ToString();
                                        appVer.ReleaseDate = drv["ReleaseDate"].ToString();

                                        // The first row for a version number is kept. A repeated
                                        // version for the same application is ignored rather than
                                        // overwriting it.
                                        if (!app.appver.ContainsKey(appVer.VersionNumber))
                                        {
                                            app.appver.Add(appVer.VersionNumber, appVer);
                                        }
                                    }

                                    // The last version read was normally added inside the loop
                                    // already. The key check keeps this final add from throwing on
                                    // a duplicate.
                                    if (!app.appver.ContainsKey(appVer.VersionNumber))
                                    {
                                        app.appver.Add(appVer.VersionNumber, appVer);
                                    }

                                    // The last group never meets a following id inside the loop,
                                    // so it is stored here. An application whose name is already
                                    // present is skipped.
                                    if (!appClass.apps.ContainsKey(app.Name))
                                    {
                                        appClass.apps.Add(app.Name, app);
                                    }

                                    // The combo box receives each raw Name once, in view order.
                                    // For AWS results that order is alphabetical because of the
                                    // sort set above.
                                    foreach (System.Data.DataRowView drv in dView)
                                    {
                                        if (!cbxApplications.Items.Contains(drv["Name"].ToString()))
                                        {
                                            cbxApplications.Items.Add(drv["Name"].ToString());
                                        }
                                    }

                                    // allow all versions to be shown in cbxAppversion 
                                    if ((cfgNum.ToString() != "DAPN0035") && (cfgNum.ToString() != "DAPN0139") && (cfgNum.ToString() != "DAPN0120") && (cfgNum.ToString().ToLower() != "bratavik00004") && (cfgNum.ToString().ToLower() != "bratavik00010") && (cfgNum.ToString().ToLower() != "dapn0330"))
                                    {
                                        // The menu-app and DTC part numbers are excluded from
                                        // preselection. For other parts, the entry whose text
                                        // matches the decoded name of the current application is
                                        // selected, ignoring case.
                                        sName = DecodeApp(appClass.Application);

                                        // The counter lives outside the loop so that, after it, a
                                        // value equal to the item count means no entry matched.
                                        // The first entry is then selected instead.
                                        int i = 0;

                                        for (; i < cbxApplications.Items.Count; i++)
                                        {
                                            if (cbxApplications.Items[i].ToString().ToLower() == sName.ToLower())
                                            {
                                                cbxApplications.SelectedIndex = i;
                                                break;
                                            }
                                        }

                                        if (cbxApplications.Items.Count > 0 && i == cbxApplications.Items.Count)
                                        {
                                            cbxApplications.SelectedIndex = 0;
                                        }

                                        // The version list is rebuilt only from rows of the
                                        // selected application. Each version number appears once,
                                        // in view order.
                                        cbxVersion.Items.Clear();

                                        // Items were added directly with no SelectedValuePath, so
                                        // SelectedValue is the selected string itself. It is null
                                        // when nothing could be selected.
                                        if (cbxApplications.SelectedValue != null)
                                        {
                                            foreach (System.Data.DataRowView drv in dView)
                                            {
                                                if (drv["Name"].ToString() == cbxApplications.SelectedValue.ToString())
                                                {
                                                    if (!cbxVersion.Items.Contains(drv["VersionNumber"]))
                                                    {
                                                        cbxVersion.Items.Add(drv["VersionNumber"]);
                                                    }
                                                }
                                            }

                                            // When the current firmware version is among the
                                            // listed versions, the entry whose text equals it is
                                            // selected. Otherwise the version list is left without
                                            // a selection.
                                            if (cbxVersion.Items.Contains(appClass.Version))
                                            {
                                                for (int j = 0; j < cbxVersion.Items.Count; j++)
                                                {
                                                    if (cbxVersion.Items[j].ToString().ToUpper() == appClass.Version.ToString())
                                                    {
                                                        cbxVersion.SelectedIndex = j;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                
                                    // The part labels are written only after a successful
                                    // application list. Without one they keep their earlier
                                    // content, and the branch choice below reads that content.
                                    lblPartNameText.Content = cfgName;
                                    lblPartNumberText.Content = cfgNum;
                                }
                            }
                        }
                        else
                        {
                            // Only for an inactive menu-app or DTC unit, the customer type is
                            // fetched and compared, ignoring case, with one fixed value. The
                            // result sets isBRATAVIK before registration starts.
                            if (MenuAppPart || DTCProgramPart)
                            {
                                string customerType; 

                                if (appClass.isAWSDatabase)
                                {
                                    customerType = _WebServiceAWS.GetCustomerFromMenuApp(ptb_table_id);
                                }
                                else
                                {
                                    customerType = _WebService.GetCustomerFromMenuApp(ptb_table_id);
                                }

                                if (customerType.ToLower() == "bratavik")
                                {
                                    appClass.isBRATAVIK = true;
                                }
                                else
                                {
                                    appClass.isBRATAVIK = false;                                    
                                }
                            }

                            // The inactive flag is raised before RegisterDevice, so the
                            // registration step can see that the unit still has to be activated.
                            appClass.isInActiveDevice = true;

                            RegisterDevice();
                        }
                    }

                    // The expanders are built once and reused on later calls. The up-to-date
                    // message further down writes into expUpdates and needs it to exist.
                    if (expNewReleases == null) { CreateNewReleasesExpander(); }
                    if (expUpdates == null) { CreateHomeExpander(); }

                    // The language label is cleared here and then filled again only by the
                    // branches that call DisplayLanguageFromReg or DisplayLanguageFromAWS.
                    lblLanguageFromReg.Content = string.Empty;

                    // Menu-app units: the three menu part numbers make the unit an ST512 device
                    // with application lists, trial counters and an optional clock set.
                    if (lblPartNumberText.Content.ToString() == "DAPN0035" || lblPartNumberText.Content.ToString() == "DAPN0139" || lblPartNumberText.Content.ToString().ToLower() == "bratavik00004")
                    {
                        // Two of the three menu part numbers get the DTC tab and the purchase tab.
                        // The third gets language preferences only, and its purchase tab is
                        // removed.
                        if (lblPartNumberText.Content.ToString().ToLower() != "bratavik00004")
                        {
                            tabDTC.Visibility = System.Windows.Visibility.Visible;
                            CreateDTCTab();

                            // A manufacturer text containing a fixed word removes the preferences
                            // tab entirely and sets isChinese instead of loading the language
                            // list.
                            if (!appClass.manufacturer.ToLower().Contains("chinese"))
                            {
                                tabPreferences.Visibility = System.Windows.Visibility.Visible;
                                PopulateLanguages();
                                DisplayLanguageFromReg();
                            }
                            else
                            {
                                tabCtrl.Items.Remove(tabPreferences);
                                appClass.isChinese = true;
                            }

                            // The tab is added only when missing, so repeated calls do not stack
                            // duplicate purchase tabs.
                            if (!tabCtrl.Items.Contains(tabPurchase))
                            {
                                tabCtrl.Items.Add(tabPurchase);
                            }
                        }
                        else
                        {                            
                            if (!appClass.manufacturer.ToLower().Contains("chinese"))
                            {
                                tabPreferences.Visibility = System.Windows.Visibility.Visible;
                                PopulateLanguages();
                                DisplayLanguageFromReg();
                            }

                            if (tabCtrl.Items.Contains(tabPurchase))
                            {
                                tabCtrl.Items.Remove(tabPurchase);
                            }
                        }

                        // Allow Enable/Disable when connected to the office domain
                        if (appClass.domain.ToLower().Contains("vendor-office.example"))
                        {
                            btnEna.IsEnabled = true;
                            btnEna.Visibility = Visibility.Visible;

                            // Shows EEPROM button;
                            btnEEPROM.IsEnabled = true;
                            btnEEPROM.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            btnEna.IsEnabled = false;
                            btnEna.Visibility = Visibility.Hidden;

                            btnEEPROM.IsEnabled = false;
                            btnEEPROM.Visibility = Visibility.Hidden;
                        }

                        // ST512 units have no Wi-Fi settings, so every Wi-Fi control on the
                        // preferences tab is hidden. This also undoes any state left by an earlier
                        // DoIP unit.
                        lblWifiSettings.Visibility = Visibility.Hidden;
                        lblWifiName.Visibility = Visibility.Hidden;
                        txtWifiName.Visibility = Visibility.Hidden;
                        lblWifiSecurity.Visibility = Visibility.Hidden;
                        cbxWifiSecurity.Visibility = Visibility.Hidden;
                        lblWifiPassword.Visibility = Visibility.Hidden;
                        txtWifiPassword.Visibility = Visibility.Hidden;
                        btnConfigureWifi.Visibility = Visibility.Hidden;

                            // The three lists are created only when missing, so their contents
                            // carry over from an earlier call instead of being reset.
                            if (appClass.apps512 == null) { appClass.apps512 = new Dictionary<string, AppClass.App>(); }
                            if (appClass.apps512Existing == null) { appClass.apps512Existing = new Dictionary<string, AppClass.App>(); }
                            if (appClass.apps512ForDeletion == null) { appClass.apps512ForDeletion = new Dictionary<string, AppClass.App>(); }

                            // DADevice is read again in the final block. There it chooses the
                            // firmware label text and which update handler the automatic update
                            // calls.
                            appClass.DADevice = AppClass.DADeviceType.ST512;

                            lblSerialNumberText.Content = appClass.SerialNumber;

                            // The basic form layout is applied unless the advanced form is active,
                            // and it is applied before the application lists are compared.
                            if (!appClass.isAdvanced512Form)
                            {
                                UpdateFormFor512Basic();
                            }

                            // A pending feedback upload takes priority over everything below. The
                            // worker starts, the form is disabled and the method returns, skipping
                            // the application comparison and the final block.
                            if (appClass.isFeedback && !appClass.isFeedbackSent)
                            {
                                if (GetSessionSize() > 0)
                                {
                                    tabHome.IsSelected = true;
                                    // isSendingFeedback makes the top-level check skip the server
                                    // query on calls made during the upload. isFeedbackSent stops
                                    // the upload from starting twice.
                                    appClass.isSendingFeedback = true;
                                    DisableForm(false);
                                    progressBarHome.Visibility = Visibility.Visible;
                                    appClass.isFeedbackSent = true;
                                    txtBlockHome.Visibility = Visibility.Visible;

                                    BworkerThread512SessionData = new BackgroundWorker();
                                    BworkerThread512SessionData.WorkerSupportsCancellation = true;
                                    BworkerThread512SessionData.DoWork += new DoWorkEventHandler(BworkerThread512SessionData_DoWork);
                                    BworkerThread512SessionData.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BworkerThread512SessionData_RunWorkerCompleted);
                                    BworkerThread512SessionData.RunWorkerAsync();

                                    return;
                                }
                            }

                            // The button text follows the current enable state reported by
                            // DeviceStatus.
                            btnEna.Content = DeviceStatus() ? "Disable" : "Enable";
                            // Both flags are cleared first and then raised only by the assigned
                            // applications found in the loop below.
                            appClass.isRTCSupported = false;
                            appClass.isAirCompRep = false;
                            List<AppClass.STApps> assignedApps = SelectApplications();
                            List<AppClass.STApps> availableApps = AddAvailableApps();

                            // double check the assigned apps are less than the available
                            for (int i = 0; i < lbxAvailable.Items.Count; i++)
                            {
                                // Every available application is compared with every assigned one.
                                // The feature flags are recomputed on each inner pass, so in
                                // effect the last menu entry in lbxAssigned decides them.
                                AppClass.STApps availableApp = (AppClass.STApps)lbxAvailable.Items[i];
                                bool hasFound = false;

                                for (int j = 0; j < lbxAssigned.Items.Count; j++)
                                {
                                    AppClass.STApps assignedApp = (AppClass.STApps)lbxAssigned.Items[j];

                                    // One exact menu name turns on the clock, DTC printout,
                                    // multi-language and customer flags without any version test.
                                    if ((assignedApp.Name != null) && (assignedApp.Name.ToLower() == "menu app da-id"))
                                    {
                                        appClass.isRTCSupported = true;
                                        appClass.isDTCPrintout = true;
                                        appClass.isMultiLanguage = true;
                                        appClass.isBRATAVIK = true;
                                    }
                                    else if ((assignedApp.Name != null) && assignedApp.Name.ToLower().Contains("menu"))
                                    {
                                        // Version512 looks like "V12": removing the first
                                        // character and converting gives 12. The clock is
                                        // supported above version 7, or when the name contains a
                                        // fixed word.
                                        if (Convert.ToInt32(assignedApp.Version512.Remove(0, 1)) > 7 || assignedApp.Name.ToLower().Contains("galbera"))
                                        {
                                            appClass.isRTCSupported = true;
                                        }

                                        // DTC printout needs a version above 14 and multi-language
                                        // a version above 16. For example, "V15" gives printout on
                                        // and multi-language off.
                                        if (Convert.ToInt32(assignedApp.Version512.Remove(0, 1)) > 14)
                                        {                                            
                                            appClass.isDTCPrintout = true;
                                        }
                                        else
                                        {
                                            appClass.isDTCPrintout = false;
                                        }

                                        if (Convert.ToInt32(assignedApp.Version512.Remove(0, 1)) > 16)
                                        {
                                            appClass.isMultiLanguage = true;
                                        }
                                        else
                                        {
                                            appClass.isMultiLanguage = false;
                                        }

                                        // Names tagged "[eng]" use a lower DTC printout threshold
                                        // of 12, overriding the result above. For example, "V13"
                                        // fails the general test (13 is not above 14) but turns
                                        // printout on here.
                                        if (assignedApp.Name.ToLower().Contains("[eng]"))
                                        {
                                            if (Convert.ToInt32(assignedApp.Version512.Remove(0, 1)) > 12)
                                            {
                                                appClass.isDTCPrintout = true;
                                            }
                                            else
                                            {
                                                appClass.isDTCPrintout = false;
                                            }
                                        }

                                        // A name without a fixed word sets the customer flag. A
                                        // name with it clears both the customer flag and DTC
                                        // printout.
                                        if (!assignedApp.Name.ToLower().Contains("galbera"))
                                        {
                                            appClass.isBRATAVIK = true;
                                        }
                                        else
                                        {
                                            appClass.isBRATAVIK = false;
                                            appClass.isDTCPrintout = false;
                                        }

                                        // This check comes last so it wins over the flags set
                                        // above. An "bratavik sst" menu always has RTC and
                                        // multi-language on, and DTC printout off.
                                        if (assignedApp.Name.ToLower().Contains("bratavik sst"))
                                        {
                                            appClass.isJLRSST = true;
                                            appClass.isRTCSupported = true;
                                            appClass.isMultiLanguage = true;
                                            appClass.isDTCPrintout = false;
                                            appClass.isBRATAVIK = true;
                                        }
                                        else
                                        {
                                            appClass.isJLRSST = false;
                                        }
                                    }

                                    // The same application by name is compared numerically, so
                                    // "V10" beats "V9". When the installed number is lower, the
                                    // newest available version is preselected for update. For
                                    // example, assigned "V7" and available "V9" preselect "V9".
                                    if ((availableApp.Name == assignedApp.Name) && (availableApp.Name != null && assignedApp.Name != null))
                                    {
                                        hasFound = true;
                                        int av = Convert.ToInt32(availableApp.Version[0].Remove(0, 1));
                                        int ass = Convert.ToInt32(assignedApp.Version512.Remove(0, 1));

                                        if (ass < av)
                                        {
                                            availableApp.SelectedVersion = "V" + av.ToString();
                                            lbxAvailable.SelectedItems.Add(availableApp);
                                        }
                                    }
                                }

                                // An available application that is not assigned at all is
                                // preselected with its first listed version, so a new install is
                                // offered.
                                if (!hasFound && availableApp.Name != null)
                                {
                                    availableApp.SelectedVersion = availableApp.Version[0].ToString();
                                    lbxAvailable.SelectedItems.Add(availableApp);
                                }
                            }

                            // Clock-capable units get their clock set once, guarded by isRTCSet.
                            // The unit is then reset with 200 ms pauses, and the host
                            // configuration and device list are marked as no longer valid.
                            if (appClass.isRTCSupported)
                            {
                                if (!appClass.isRTCSet)
                                {
                                    Set_RTC();

                                    appClass.isRTCSet = true;

                                    try
                                    {
                                        Thread.Sleep(200);
                                        DACommsWrapper._ResetDevice();
                                        appClass.isDAVINAHostConfigureOK = false;
                                        appClass.isListDevicesOK = false;
                                        Thread.Sleep(200);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Reset failures are swallowed so the trial and list steps
                                        // can still run.
                                        string m = ex.Message;
                                    }
                                }

                                try
                                {
                                    // Each trial application's used count is read from the unit
                                    // through Set512Status. Results of -1 and 255 are not
                                    // reported; any other count is sent to _WebService by serial
                                    // number, device id and application number.
                                    foreach (KeyValuePair<string, AppClass.App> keyValue in appClass.apps)
                                    {
                                        if (keyValue.Value.trial != -1)
                                        {
                                            int trialUsed = -1;

                                            trialUsed = Set512Status(keyValue.Value.appNumber, true, 1, true);

                                            if (trialUsed != -1 && trialUsed != 255)
                                            {
                                                _WebService.SetAppStatusByProduct(appClass.SerialNumber, appClass.DeviceID, keyValue.Value.appNumber.ToString(), trialUsed);
                                            }
                                        }
                                    }

                                    // A second reset follows the trial queries, and the connection
                                    // flags are marked invalid again.
                                    Thread.Sleep(200);
                                    DACommsWrapper._ResetDevice();
                                    appClass.isDAVINAHostConfigureOK = false;
                                    appClass.isListDevicesOK = false;
                                }
                                catch (Exception ex)
                                {
                                    string m = ex.Message;
                                }
                            }
                            else
                            {
                                // For units without a clock the clock step is marked done, so
                                // isRTCSet is already true when a later call checks it.
                                appClass.isRTCSet = true;
                            }

                            // Any preselected available item means an install or update is on
                            // offer. Otherwise the unit is reported as up to date, in the info
                            // window and the updates expander, and reflashing is disabled.
                            if (lbxAvailable.SelectedItems.Count > 0)
                            {
                                ApplicationInfo();
                                ReflashBtn.Focus();
                            }
                            else
                            {
                                ClearInfoWindowText();
                                DoEvents();
                                // The message is the "your" text, the device name and the
                                // up-to-date text run together. DoEvents first lets the cleared
                                // window repaint.
                                UpdateInfoWindowText(res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n");

                                expUpdates.Visibility = System.Windows.Visibility.Visible;
                                expUpdates.Content = "\n" + res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice +  res_man.GetString("TXT_APPS_UP_TO_DATE", cul);
                                expUpdates.IsExpanded = true;

                                ReflashBtn.IsEnabled = false;
                            }
                    }
                    else if (lblPartNumberText.Content.ToString().ToUpper() == "DAPN0120" || lblPartNumberText.Content.ToString().ToUpper() == "BRATAVIK00010" || lblPartNumberText.Content.ToString().ToUpper() == "DAPN0330")
                    {
                        // DoIP VCI units: the three DTC program part numbers always get the DTC
                        // tab, and their application data moves over a WinSCP session.
                        tabDTC.Visibility = System.Windows.Visibility.Visible;
                        CreateDTCTab();

                        if (!appClass.manufacturer.ToLower().Contains("chinese"))
                        {
                            // Two of these part numbers use the preferences tab for Wi-Fi. Their
                            // language comes from AWS, and the language list and firmware version
                            // labels are hidden. The third part shows the language list and hides
                            // the Wi-Fi controls.
                            if (lblPartNumberText.Content.ToString().ToUpper() == "BRATAVIK00010" || lblPartNumberText.Content.ToString().ToUpper() == "DAPN0330")
                            {
                                tabPreferences.Header = res_man.GetString("TXT_PREFERENCES", cul) + "/WiFi";

                                tabPreferences.Visibility = System.Windows.Visibility.Visible;
                                DisplayLanguageFromAWS();

                                lblLanguages.Visibility = Visibility.Hidden;
                                cbxLanguages.Visibility = Visibility.Hidden;
                                btnLanguages.Visibility = Visibility.Hidden;
                                lblLanguageFromReg.Visibility = Visibility.Hidden;

                                lblFirmwareVersText.Visibility = Visibility.Hidden;
                                lblFirmwareVers.Visibility = Visibility.Hidden;

                                lblWifiSettings.Visibility = Visibility.Visible;
                                lblWifiName.Visibility = Visibility.Visible;
                                txtWifiName.Visibility = Visibility.Visible;
                                lblWifiSecurity.Visibility = Visibility.Visible;
                                cbxWifiSecurity.Visibility = Visibility.Visible;
                                lblWifiPassword.Visibility = Visibility.Visible;
                                txtWifiPassword.Visibility = Visibility.Visible;
                                btnConfigureWifi.Visibility = Visibility.Visible;
                            }
                            else
                        {
                                tabPreferences.Visibility = System.Windows.Visibility.Visible;
                                PopulateLanguages();
                                DisplayLanguageFromReg();

                                lblWifiSettings.Visibility = Visibility.Hidden;
                                lblWifiName.Visibility = Visibility.Hidden;
                                txtWifiName.Visibility = Visibility.Hidden;
                                lblWifiSecurity.Visibility = Visibility.Hidden;
                                cbxWifiSecurity.Visibility = Visibility.Hidden;
                                lblWifiPassword.Visibility = Visibility.Hidden;
                                txtWifiPassword.Visibility = Visibility.Hidden;
                                btnConfigureWifi.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            // The same manufacturer word check as for menu units removes the
                            // preferences tab and marks isChinese.
                            tabCtrl.Items.Remove(tabPreferences);
                            appClass.isChinese = true;
                        }

                        // Allow Enable/Disable when connected to the office domain
                        if (appClass.domain.ToLower().Contains("vendor-office.example"))
                        {
                            btnEna.IsEnabled = true;
                            btnEna.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            btnEna.IsEnabled = false;
                            btnEna.Visibility = Visibility.Hidden;
                        }

                        // As for menu units, the three lists are created only when missing and
                        // keep earlier contents otherwise.
                        if (appClass.apps512 == null) { appClass.apps512 = new Dictionary<string, AppClass.App>(); }
                        if (appClass.apps512Existing == null) { appClass.apps512Existing = new Dictionary<string, AppClass.App>(); }
                        if (appClass.apps512ForDeletion == null) { appClass.apps512ForDeletion = new Dictionary<string, AppClass.App>(); }

                        // The VCI device type makes the final block skip the "Software" firmware
                        // label and select the non-ST512 update handler.
                        appClass.DADevice = AppClass.DADeviceType.DOIP_VCI;

                        lblSerialNumberText.Content = appClass.SerialNumber;

                        if (!appClass.isAdvanced512Form)
                        {
                            UpdateFormFor512Basic();
                        }

                        // The same feedback handoff as for menu units: a pending upload starts the
                        // worker and returns before the WinSCP session is opened.
                        if (appClass.isFeedback && !appClass.isFeedbackSent)
                        {
                            if (GetSessionSize() > 0)
                            {
                                tabHome.IsSelected = true;
                                appClass.isSendingFeedback = true;
                                DisableForm(false);
                                progressBarHome.Visibility = Visibility.Visible;
                                appClass.isFeedbackSent = true;
                                txtBlockHome.Visibility = Visibility.Visible;

                                BworkerThread512SessionData = new BackgroundWorker();
                                BworkerThread512SessionData.WorkerSupportsCancellation = true;
                                BworkerThread512SessionData.DoWork += new DoWorkEventHandler(BworkerThread512SessionData_DoWork);
                                BworkerThread512SessionData.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BworkerThread512SessionData_RunWorkerCompleted);
                                BworkerThread512SessionData.RunWorkerAsync();

                                return;
                            }
                        }

                        // The WinSCP session stays open through the file-system, Wi-Fi, enable,
                        // log and clock steps, and is closed after them. An exception in between
                        // closes it in the outer catch.
                        appClass.winSCP.Connect();

                        // Only the two Wi-Fi part numbers check the file system, read the Wi-Fi
                        // settings, check the DoIP enable state and refresh the subscription over
                        // the open session.
                        if (lblPartNumberText.Content.ToString().ToUpper() == "BRATAVIK00010" || lblPartNumberText.Content.ToString().ToUpper() == "DAPN0330")
                        {
                            CheckDoIPFileSystemReadOnly();
                            PopulateDoIPWifiSettings();

                            bool DoIPEnabled = false;

                            // The enable state is acted on only when CheckEnabledDoIP could read
                            // it. A registered unit found disabled is enabled once, and the button
                            // text then follows the resulting state.
                            if (CheckEnabledDoIP(out DoIPEnabled))
                            {
                                if (isRegistrationDate && !DoIPEnabled)
                                {
                                    if (!DoIPEnabled)
                                    {
                                        EnableDisableDoIP(true);
                                        DoIPEnabled = true;
                                    }
                                }

                                btnEna.Content = DoIPEnabled ? "Disable" : "Enable";
                            }

                            // The subscription data is refreshed with the table id found at the
                            // start of the call.
                            RefreshDeviceSubscription(ptb_table_id);
                        }

                        // The host name info is keyed on the upper-case part number shown in the
                        // label.
                        SetDoIPHostNameInfo(lblPartNumberText.Content.ToString().ToUpper());

                        // Logs are collected from both DoIP parts of the unit while the WinSCP
                        // session is still open.
                        DownloadLogs_DoIPVCI();
                        DownloadLogs_DoIPSecDiag();

                        // Both flags are cleared before the comparison loop; only an assigned menu
                        // application raises the clock flag again.
                        appClass.isRTCSupported = false;
                        appClass.isAirCompRep = false;

                        List<AppClass.STApps> assignedApps = SelectApplications();
                        // Available applications come from the DoIP VCI list here. Matching below
                        // is done on AppSwName rather than the display name.
                        List<AppClass.STApps> availableApps = AddAvailableDoIPVCIApps();

                        // double check the assigned apps are less than the available
                        for (int i = 0; i < lbxAvailable.Items.Count; i++)
                        {
                            AppClass.STApps availableApp = (AppClass.STApps)lbxAvailable.Items[i];
                            bool hasFound = false;

                            for (int j = 0; j < lbxAssigned.Items.Count; j++)
                            {
                                AppClass.STApps assignedApp = (AppClass.STApps)lbxAssigned.Items[j];

                                // Any assigned software name containing "-menu-" turns on the
                                // clock, DTC printout, multi-language and customer flags. There
                                // are no version thresholds as there are for menu units.
                                if ((assignedApp.AppSwName != null) && assignedApp.AppSwName.Contains("-menu-"))
                                    {
                                        appClass.isRTCSupported = true;
                                        appClass.isDTCPrintout = true;
                                        appClass.isMultiLanguage = true;
                                        appClass.isBRATAVIK = true;
                                    }

                                // The same numeric comparison as for menu units: the first
                                // character is dropped, and a lower installed number preselects
                                // the newest available version.
                                if ((availableApp.AppSwName == assignedApp.AppSwName) && (availableApp.AppSwName != null && assignedApp.AppSwName != null))
                                {
                                    hasFound = true;
                                    int av = Convert.ToInt32(availableApp.Version[0].Remove(0, 1));
                                    int ass = Convert.ToInt32(assignedApp.Version512.Remove(0, 1));

                                    if (ass < av)
                                    {
                                        availableApp.SelectedVersion = "V" + av.ToString();
                                        lbxAvailable.SelectedItems.Add(availableApp);
                                    }
                                }
                            }

                            // Software that is not assigned at all is offered with its first
                            // listed version.
                            if (!hasFound && availableApp.AppSwName != null)
                            {
                                availableApp.SelectedVersion = availableApp.Version[0].ToString();
                                lbxAvailable.SelectedItems.Add(availableApp);
                            }
                        }

                        // The clock is set once per isRTCSet. The RNDIS reset path also resets the
                        // DoIP slave, and any failure is swallowed so the session can still be
                        // closed below.
                        if (appClass.isRTCSupported)
                        {
                            if (!appClass.isRTCSet)
                            {
                                Set_RTC();

                                appClass.isRTCSet = true;

                                try
                                {
                                    Thread.Sleep(200);
                                    DACommsRNDISWrapper._ResetDevice();
                                    appClass.isDAVINAHostConfigureOK = false;
                                    appClass.isListDevicesOK = false;
                                    Thread.Sleep(200);
                                    ResetDoIPSlave();
                                }
                                catch (Exception ex)
                                {
                                    string m = ex.Message;
                                }
                            }
                        }
                        else
                        {
                            appClass.isRTCSet = true;
                        }

                        // The session is closed before any message is shown. A failure before this
                        // point reaches the outer catch, which disconnects instead.
                        appClass.winSCP.Disconnect();

                        // The same outcome as for menu units: either show the offered updates or
                        // report the unit as up to date and disable reflashing.
                        if (lbxAvailable.SelectedItems.Count > 0)
                        {
                            ApplicationInfo();
                            ReflashBtn.Focus();
                        }
                        else
                        {
                            ClearInfoWindowText();
                            DoEvents();
                            UpdateInfoWindowText(res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n");

                            expUpdates.Visibility = System.Windows.Visibility.Visible;
                            expUpdates.Content = "\n" + res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul);
                            expUpdates.IsExpanded = true;

                            ReflashBtn.IsEnabled = false;
                        }
                    }
                    else
                    {
                        // Units outside both part-number groups: dict is cleared, and the unit is
                        // handled as a DoIP dongle when RNDIS is in use, otherwise as DAVINA.
                        dict = null;

                        if (appClass.isRNDIS)
                        {
                            // A dongle runs a single application, so the current application is
                            // taken directly from the one reported by the unit.
                            appClass.DADevice = AppClass.DADeviceType.DOIP_DONGLE;
                            appClass.currentApplication = appClass.Application;
                            // The dongle shows only Wi-Fi settings on the preferences tab; all
                            // language controls are hidden.
                            tabPreferences.Header = res_man.GetString("TXT_PREFERENCES", cul) + "/WiFi";

                            tabPreferences.Visibility = System.Windows.Visibility.Visible;

                            lblLanguages.Visibility = Visibility.Hidden;
                            cbxLanguages.Visibility = Visibility.Hidden;
                            btnLanguages.Visibility = Visibility.Hidden;
                            lblLanguageFromReg.Visibility = Visibility.Hidden;

                            lblWifiSettings.Visibility = Visibility.Visible;
                            lblWifiName.Visibility = Visibility.Visible;
                            txtWifiName.Visibility = Visibility.Visible;
                            lblWifiSecurity.Visibility = Visibility.Visible;
                            cbxWifiSecurity.Visibility = Visibility.Visible;
                            lblWifiPassword.Visibility = Visibility.Visible;
                            txtWifiPassword.Visibility = Visibility.Visible;
                            btnConfigureWifi.Visibility = Visibility.Visible;

                            // Allow Enable/Disable when connected to the office domain
                            if (appClass.domain.ToLower().Contains("vendor-office.example"))
                            {
                                btnEna.IsEnabled = true;
                                btnEna.Visibility = Visibility.Visible;

                                // Shows EEPROM button;
                                btnEEPROM.IsEnabled = true;
                                btnEEPROM.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                btnEna.IsEnabled = false;
                                btnEna.Visibility = Visibility.Hidden;

                                btnEEPROM.IsEnabled = false;
                                btnEEPROM.Visibility = Visibility.Hidden;
                            }

                            // The session opened here is closed after the IP address step. A
                            // failure in between is closed by the outer catch.
                            appClass.winSCP.Connect();

                            CheckDoIPFileSystemReadOnly();
                            PopulateDoIPWifiSettings();

                            // Only one dongle part number reads the DoIP enable state, and then
                            // only to set the button text.
                            if (lblPartNumberText.Content.ToString().ToUpper() == "DAPN0338")
                                {
                                    bool DoIPEnabled = false;

                                    if (CheckEnabledDoIP(out DoIPEnabled))
                                    {
                                        btnEna.Content = DoIPEnabled ? "Disable" : "Enable";
                                    }
                                }

                            // The host name uses the first status row's part number, not the
                            // label. The label may still hold an earlier unit's part when no
                            // application list was loaded.
                            SetDoIPHostNameInfo(pnNum.ToUpper());

                            DownloadLogs_DoIPVCI();

                            // always enabled for DoIP Dongle
                            appClass.isRTCSupported = true;

                            if (appClass.isRTCSupported)
                            {
                                if (!appClass.isRTCSet)
                                {
                                    Set_RTC();

                                    appClass.isRTCSet = true;

                                    try
                                    {
                                        // The reset goes through the wrapper that matches the
                                        // connection type, with 200 ms pauses around it. The
                                        // connection flags are then marked invalid.
                                        Thread.Sleep(200);

                                        if (appClass.isRNDIS)
                                        {
                                            DACommsRNDISWrapper._ResetDevice();
                                        }
                                        else
                                        {
                                            DACommsWrapper._ResetDevice();
                                        }

                                        appClass.isDAVINAHostConfigureOK = false;
                                        appClass.isListDevicesOK = false;

                                        Thread.Sleep(200);
                                    }
                                    catch (Exception ex)
                                    {
                                        string m = ex.Message;
                                    }
                                }
                            }
                            else
                            {
                                appClass.isRTCSet = true;
                            }

                            // A found unit IP address later makes the final block ask for the USB
                            // cable to be removed.
                            unitIPFound = SetDoIPUnitIPAddress();
                            appClass.winSCP.Disconnect();
                        }
                        else
                        {
                            // DAVINA units have no preferences to show, so the tab is hidden, and
                            // the final block labels the firmware as software.
                            appClass.DADevice = AppClass.DADeviceType.DAVINA;

                            tabPreferences.Visibility = System.Windows.Visibility.Hidden;
                        }
                    }
                }
                else
                {
                    // While offline or while feedback is being sent, no server query is made and
                    // reflashing stays disabled.
                    ReflashBtn.IsEnabled = false;
                }
            }
            catch (Exception exception)
            {
                // Any failure above ends here. The WinSCP session is disconnected in case a DoIP
                // branch had opened it.
                System.Diagnostics.Trace.WriteLine("GetApplications ex1 = " + exception.ToString());
                appClass.winSCP.Disconnect();

                // An exact "Unable to connect to the remote server" message while the internet
                // check says online is treated as a firewall block. The flag is cleared by the
                // next call that reaches the server.
                if (exception.Message == "Unable to connect to the remote server" && appClass.InternetStatus == AppClass.InternetConnectionState.INTERNET_CONNECTION_ONLINE)
                {
                    appClass.isServerFirewallIssue = true;

                    UpdateInfoWindowText(res_man.GetString("TXT_FIREWALL", cul) + "\n\n");
                }

                ReflashBtn.IsEnabled = false;
            }

            try
            {
                // This block runs after the first one, even when it threw, so the serial number
                // and firmware labels are always refreshed. Its own failures are only traced.
                lblSerialNumberText.Content = appClass.SerialNumber;

                // An empty decoded name leaves the firmware labels untouched. DAVINA and dongle
                // units show it under a "Software" caption.
                string appdispName = DecodeApp(appClass.Application);

                if (appdispName != string.Empty)
                {
                    if (appClass.DADevice == AppClass.DADeviceType.DAVINA || appClass.DADevice == AppClass.DADeviceType.DOIP_DONGLE)
                    {
                        lblFirmware.Content = res_man.GetString("TXT_SOFTWARE", cul) + ":";
                        lblFirmwareText.Content = appdispName;
                    }

                    lblFirmwareVersText.Content = appClass.Version.ToString();
                }

                if (cbxVersion.Items.Count > 0)
                {
                    // The first version item is taken as the newest. It is selected when it is
                    // higher than the installed version, so an update is offered by default.
                    if (Convert.ToInt32(cbxVersion.Items[0]) > appClass.Version)
                    {
                        // select latest version if there's more
                        cbxVersion.SelectedIndex = 0;
                        ReflashBtn.Focus();
                    }
                }

                if (lblFirmwareText.Content != null)
                {
                    // On the office domain, a machine whose host name contains "update" starts an
                    // update automatically for each newly connected unit.
                    if (appClass.hostname.ToLower().Contains("update") && appClass.domain.ToLower().Contains("vendor-office.example"))
                    {
                        if (appClass.DADevice == AppClass.DADeviceType.ST512)
                        {
                            // A different DeviceID from the last auto-updated unit clears
                            // isDeviceUpdated, so each new unit is updated once.
                            if (appClass.previousDevice != appClass.DeviceID)
                            {
                                appClass.isDeviceUpdated = false;
                            }

                            if (!appClass.isDeviceUpdated && !appClass.isDeviceUpdating)
                            {
                                appClass.previousDevice = appClass.DeviceID;
                                tabUpdateApplications.IsSelected = true;
                                // The calling thread is paused for 20 000 ms before the update
                                // starts. isDeviceUpdating is set before the handler runs, so a
                                // nested call returns at the first guard.
                                Thread.Sleep(20000);
                                appClass.isDeviceUpdating = true;
                                ReflashBtn_Click(this, null);
                            }
                        }
                        else
                        {
                            if (appClass.previousDevice != appClass.DeviceID)
                            {
                                appClass.isDeviceUpdated = false;
                            }

                            if (!appClass.isDeviceUpdated && !appClass.isDeviceUpdating)
                            {
                                // Non-ST512 units update the first application in the list through
                                // the device update handler. ST512 units use the reflash handler
                                // instead.
                                cbxApplications.SelectedIndex = 0;
                                appClass.previousDevice = appClass.DeviceID;
                                tabUpdateApplications.IsSelected = true;
                                Thread.Sleep(20000);
                                appClass.isDeviceUpdating = true;
                                UpdateDeviceBtn_Click(this, null);
                            }
                        } 
                    }
                }

                if (unitIPFound)
                {
                    // Shown only when the dongle's unit IP was found. isInActiveDevice and
                    // isFirstConnection are reset so the next connection starts fresh.
                    System.Windows.MessageBox.Show(res_man.GetString("TXT_DISCO_USB", cul), res_man.GetString("TXT_DISCO", cul), MessageBoxButton.OK, MessageBoxImage.Information);
                    appClass.isInActiveDevice = false;
                    isFirstConnection = true;
                }
            }
            catch (Exception exeption)
            {
                // Failures in the label and auto-update block are written to the trace output
                // only. Nothing on the form changes.
                System.Diagnostics.Trace.WriteLine("GetApplications ex2 = " + exeption.ToString());
            }
        }
        #endregion
    }
}
