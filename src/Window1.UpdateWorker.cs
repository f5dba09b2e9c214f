/*
 * Updates a handset from a background worker. It removes deselected apps, installs the selected
 * ones, flashes shared data and the text tables fetched from the web service, then resets and
 * reconnects the device. Almost all state lives on appClass. Before each Flash call, a step sets
 * appClass.S19File to the S19 text and appClass.currentApplication to the name, and flags set in
 * the install loop decide which later data and text steps run. Most web service or parsing
 * failures inside a step are caught locally, so the steps after it still run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using Microsoft.Win32;

using SelteRio;
using SelteRio.WebReference1;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : System.Windows.Window, IProgressContext
    {
        /// <summary>
        /// Runs on a BackgroundWorker thread, so every UI change goes through the dispatcher or the
        /// helper methods. Order: remove deselected apps, flash the selected ones (menu app first),
        /// flash the data tables and texts, reset the handset, then reconnect over FTDI. Any
        /// exception escaping the steps below ends in the outer catch, which reports the failure
        /// and resets a configured handset but skips the reconnect.
        /// </summary>
        private void BworkerThread512_DoWork(object sender, DoWorkEventArgs e)
        {

                    // Everything below runs inside this try. A failure that no inner try catches
                    // ends the run: a non-numeric version key, or removal-loop S19 text too short
                    // for the address parse.
                    try
                    {
                        #region 512 processing

                        // Disables the form for the whole run. BworkerThread512_RunWorkerCompleted
                        // enables it again.
                        Bworker512DisableForm(false);

                        // The text-update flags start false on every run. The install loop sets
                        // only those its apps need, and the text step at the end reads them.
                        appClass.text.isMenuTextUpdateReq = false;
                        appClass.text.isDTCTextUpdateReq = false;
                        appClass.text.isAppTextUpdateReq = false;
                        appClass.text.isLiveDataTextUpdateReq = false;

                        // The menu version and the language, PDI+ and air-compressor flags also
                        // start cleared. The install loop only ever raises them, and the steps
                        // after the loop act on them.
                        appClass.MenuAppVersion = 0;
                        appClass.isServiceMenuApp = false;
                        appClass.isChinese = false;
                        appClass.isPDIPlus = false;
                        appClass.isAirCompRep = false;

                        // The log starts empty for this run, before the do-not-disconnect warning
                        // is written.
                        ClearInfoWindowText();
                        DoEvents();

                        UpdateInfoWindowText(res_man.GetString("TXT_PLEASE_ENSURE_NOT_DISCO", cul) + "\n");

                        // Stays true only if every removal download and delete succeeds and the
                        // device stays connected. It gates the removal-only success message near
                        // the end.
                        bool isRemovalOk = true;
                        if (appClass.apps512ForDeletion != null)
                        {
                            // The connection is checked before each app marked for deletion. One
                            // disconnection stops all further removals.
                            foreach (KeyValuePair<string, AppClass.App> app512forDeletion in appClass.apps512ForDeletion)
                            {
                                if (appClass.isConnected == true)
                                {
                                    // currentApplication carries the app name into the removing
                                    // and failed messages below.
                                    appClass.currentApplication = app512forDeletion.Key.ToString();
                                    // Menu apps are never removed here. Only keys without "menu
                                    // app" (in any case) go on to deletion.
                                    if (!app512forDeletion.Key.ToString().ToLower().Contains("menu app"))
                                    {
                                        // Every version listed for the app is deleted in turn,
                                        // each at the target address read from its own S19 data.
                                        foreach (KeyValuePair<string, AppClass.App.AppVers> avApp in app512forDeletion.Value.appver)
                                        {
                                            appClass.S19File = string.Empty;
                                            try
                                            {
                                                // A failed download leaves S19File empty, and that
                                                // version is then skipped after a failure message.
                                                appClass.S19File = _WebService.GetAppS19Data(avApp.Value.avid);
                                            }
                                            catch (Exception)
                                            {
                                                // A failed download is reported here. The empty
                                                // S19File then skips the delete for this version.
                                                UpdateInfoWindowText(res_man.GetString("TXT_REMOVING", cul) + appClass.currentApplication + res_man.GetString("TXT_REMOVING_PLEASE_WAIT", cul) + "  " + res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                                isRemovalOk = false;
                                            }

                                            if (appClass.S19File != string.Empty)
                                            {
                                                // The target address is the 4 hex characters that
                                                // start 30 characters after the first "S" found from
                                                // index 1 on. For example, if that "S" is at index
                                                // 20, characters 50 to 53 are read, and "8000" would
                                                // parse to 32768. Text that is too short or not hex
                                                // throws, and that throw ends the run in the outer
                                                // catch.
                                                int targetAddress = Int32.Parse(appClass.S19File.Substring(appClass.S19File.IndexOf("S", 1) + 30, 4), NumberStyles.HexNumber);

                                                UpdateInfoWindowText(res_man.GetString("TXT_REMOVING", cul) + appClass.currentApplication + res_man.GetString("TXT_REMOVING_PLEASE_WAIT", cul));

                                                // Delete512App reports success with 0. Any other
                                                // value counts as a failed removal.
                                                int deleteRes = Delete512App(targetAddress);

                                                if (deleteRes == 0)
                                                {
                                                    // A successful delete waits 2.5 s before the next
                                                    // version, and a failed one waits 0.5 s.
                                                    System.Threading.Thread.Sleep(2500); //let's relax for a second
                                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                                }
                                                else
                                                {
                                                    System.Threading.Thread.Sleep(500);
                                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                                    // One failed version is enough to suppress the
                                                    // removal-only success message, even if later
                                                    // versions are removed.
                                                    isRemovalOk = false;
                                                }
                                            }


                                        }
                                    }

                                }
                                else
                                {
                                    // A disconnection marks removal as failed and leaves the loop,
                                    // so the removal-only success message is not shown.
                                    UpdateInfoWindowText("\n" + "\n" + res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                                    isRemovalOk = false;
                                    break;
                                }
                            }
                        }

                        //starting the 512 update process
                        //512 applications

                        //menu app needs to be separate here which is why we do some mad sorting

                        Dictionary<string, AppClass.App> sorted512Apps = new Dictionary<string, AppClass.App>();

                        // Entries whose key contains "menu" (in any case) are copied into the new
                        // dictionary first, so the install loop meets them before the other apps.
                        foreach (KeyValuePair<string, AppClass.App> app512 in appClass.apps512)
                        {
                            if (app512.Key.ToLower().Contains("menu"))
                            {
                                sorted512Apps.Add(app512.Key, app512.Value);
                            }
                        }

                        // The rest are appended and apps512 is replaced only when at least one
                        // menu entry exists; otherwise the original order is kept. The test here
                        // is "menu", while the install loop's menu-app test is "menu app".
                        if (sorted512Apps.Count > 0)
                        {
                            foreach (KeyValuePair<string, AppClass.App> app512 in appClass.apps512)
                            {
                                if (!app512.Key.ToLower().Contains("menu"))
                                {
                                    sorted512Apps.Add(app512.Key, app512.Value);
                                }
                            }

                            // The replacement is stored on appClass, so the new order stays for
                            // whatever reads apps512 later.
                            appClass.apps512 = sorted512Apps;
                        }

                        // Starting value of the menu-install flag. The menu-app branches in the
                        // install loop can overwrite it, and a trial app is flashed only when it
                        // is true at that point.
                        bool installJLRMenu = false;

                        // The server's menu version for this serial number and device ID decides
                        // the first value of the flag. For example, 8 qualifies and 7 does not,
                        // and a device named "da-id" qualifies whatever the version. Either way,
                        // the appClass product flag tested with it must also be true.
                        int MenuVersion = _WebService.GetMenuVersionByProduct(appClass.SerialNumber, appClass.DeviceID);

                        if ((MenuVersion > 7 || appClass.currentDevice.ToLower() == "da-id") && appClass.isBRATAVIK)
                        {
                            installJLRMenu = true;
                        }

                        // Counts the selected apps handled while connected. It picks the first app
                        // for a full erase, and if it is still 0 after the loop it marks the run
                        // as removal only.
                        int count = 0;

                        if (appClass.apps512 != null)
                        {
                            foreach (KeyValuePair<string, AppClass.App> app in appClass.apps512)
                            {
                                // Set from Flash for each app. It only decides whether the app's
                                // status and its server record are written.
                                bool result = false;
                                // Checked before each app. A disconnection prints a message and
                                // leaves the loop, but the data steps after the loop still run,
                                // and the text step is skipped by its own connection check.
                                if (appClass.isConnected)
                                {
                                    #region 512 apps

                                    // Unselected apps are passed over without touching count or
                                    // any flag.
                                    if (app.Value.isSelectedForUpdate)
                                    {
                                        // Only the first selected app gets the full SPI erase.
                                        // Every later app flashes with isEraseSPI false.
                                        if (count == 0)
                                        {
                                            //bug fix where the erase flash is not doing it all in one go. 
                                            //could be a transition thing - just force a full flash erase on the first thing we install
                                            appClass.isEraseSPI = true;
                                        }
                                        else
                                        {
                                            appClass.isEraseSPI = false;
                                        }

                                        #region texts

                                        // currentApplication holds the app name that later steps
                                        // read. It is trimmed of any trial suffix before the
                                        // server record is set.
                                        appClass.currentApplication = app.Key.ToString();

                                        // A menu app needs only the menu text. Any other app needs
                                        // both the application text and the menu text.
                                        if (app.Key.ToString().ToLower().Contains("menu app"))
                                        {
                                            appClass.isMenuApplication = true;
                                            appClass.text.isMenuTextUpdateReq = true;

                                            // Unless the advanced form is in use, installing a
                                            // menu app first asks the server to clear this
                                            // product's app and version records. The per-app
                                            // records are then set again below.
                                            if (appClass.isAdvanced512Form == false)
                                                _WebService.ClearAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID);
                                        }
                                        else
                                        {
                                            appClass.isMenuApplication = false;
                                            appClass.text.isAppTextUpdateReq = true;
                                            appClass.text.isMenuTextUpdateReq = true;
                                        }
                                        
                                        // Substrings in the key choose extra tables: "dtc" adds
                                        // DTC and live-data text, "eobd" adds DTC text, and "live"
                                        // adds live-data text. One key can match several of them.
                                        if (app.Key.ToString().ToLower().Contains("dtc"))
                                        {
                                            appClass.text.isDTCTextUpdateReq = true;
                                            appClass.text.isLiveDataTextUpdateReq = true;
                                        }

                                        if (app.Key.ToString().ToLower().Contains("eobd"))
                                            appClass.text.isDTCTextUpdateReq = true;

                                        if (app.Key.ToString().ToLower().Contains("live"))
                                            appClass.text.isLiveDataTextUpdateReq = true;

                                        #endregion

                                        // Each version of the app is downloaded and flashed in
                                        // turn. The flags set for one version stay set for the
                                        // versions and apps after it.
                                        foreach (KeyValuePair<string, AppClass.App.AppVers> avApp in app.Value.appver)
                                        {
                                            appClass.S19File = string.Empty;
                                            try
                                            {
                                                // A download failure is swallowed here with no
                                                // message, unlike in the removal loop. The empty
                                                // S19File then skips this version.
                                                appClass.S19File = _WebService.GetAppS19Data(avApp.Value.avid); //Get S19 from ID
                                            }
                                            catch (Exception)
                                            {
                                            }

                                            if (appClass.S19File != string.Empty)
                                            {
                                                // The version key must parse as an integer.
                                                // Otherwise a FormatException reaches the outer
                                                // catch and ends the run.
                                                appClass.Version = Convert.ToInt32(avApp.Key);

                                                if (appClass.S19File != string.Empty)
                                                {
                                                    // On a device with RTC support, the first non-menu
                                                    // app calls set_apps_inactive once, before its
                                                    // flash, and isInactive stops the call repeating.
                                                    // Menu apps make the same call after a successful
                                                    // flash instead.
                                                    if (!appClass.isInactive &&
                                                        !appClass.currentApplication.ToLower().Contains("menu") &&
                                                        appClass.isRTCSupported) 
                                                    {
                                                        set_apps_inactive();
                                                        appClass.isInactive = true;
                                                    }

                                                    // These flags trigger the PDI+, air compressor and
                                                    // Chinese-text steps after the loop. The first two
                                                    // need an exact lower-case key match, and the
                                                    // Chinese flag needs the substring "zn]".
                                                    if (app.Key.ToString().ToLower() == "pdi+")
                                                        appClass.isPDIPlus = true;

                                                    if (app.Key.ToString().ToLower() == "air compressor replacement")
                                                        appClass.isAirCompRep = true;

                                                    if (app.Key.ToString().ToLower().Contains("zn]"))
                                                        appClass.isChinese = true;

                                                    // Three groups of menu keys set the service-menu
                                                    // flag and take MenuAppVersion from the version's
                                                    // VersionNumber. Each group sets the menu-install
                                                    // flag and multi-language in its own way.
                                                    if (app.Key.ToString().ToLower() == "menu app da-id")
                                                    {
                                                        appClass.isServiceMenuApp = true;
                                                        appClass.MenuAppVersion =
                                                            Convert.ToInt32(avApp.Value.VersionNumber);

                                                        installJLRMenu = true; // needed for running from VSM
                                                        appClass.isMultiLanguage = true;
                                                    }
                                                    else if (app.Key.ToString().ToLower() == "menu application [bratavik sst]")
                                                    {
                                                        appClass.isServiceMenuApp = true;
                                                        appClass.MenuAppVersion =
                                                            Convert.ToInt32(avApp.Value.VersionNumber);

                                                        installJLRMenu = false; // needed for running from VSM
                                                        appClass.isMultiLanguage = true;
                                                    }
                                                    else if (app.Key.ToString().ToLower() == "menu application" ||
                                                             app.Key.ToString().ToLower() == "menu application [dev]" ||
                                                             app.Key.ToString().ToLower() == "menu application [turkish]")
                                                    {
                                                        appClass.isServiceMenuApp = true;
                                                        appClass.MenuAppVersion =
                                                            Convert.ToInt32(avApp.Value.VersionNumber);

                                                        // Plain menu applications derive the flag from their
                                                        // own version. It is true only above 7 and with the
                                                        // product flag set, so version 8 qualifies and
                                                        // version 7 does not.
                                                        if (appClass.MenuAppVersion > 7 && appClass.isBRATAVIK)
                                                            installJLRMenu = true; // needed for running from VSM
                                                        else
                                                            installJLRMenu = false; // needed for running from VSM

                                                        // Multi-language text starts above version 16:
                                                        // version 17 gets it and 16 does not. With it set,
                                                        // the text step takes its language from the
                                                        // registry.
                                                        if (appClass.MenuAppVersion > 16)
                                                            appClass.isMultiLanguage = true;
                                                        else
                                                            appClass.isMultiLanguage = false;
                                                    }

                                                    //trial apps
                                                    if (appClass.currentApplication.ToLower().Contains(res_man.GetString("TXT_TRIAL", cul).ToLower()) && installJLRMenu==false)
                                                    {
                                                        
                                                        //let's skip the detect and replace for 512 apps.  think this overwrites.
                                                        
                                                    }
                                                    else
                                                    {
                                                        // Reached for non-trial apps, and for trial apps
                                                        // only when the menu-install flag is true. A trial
                                                        // app otherwise is neither flashed nor given a
                                                        // status or server record.
                                                        result = Flash(s19Type.s19);
                                                        
                                                        if (result)
                                                        {

                                                            // For menu apps the inactive call comes after a
                                                            // successful flash, and still happens at most once
                                                            // per run.
                                                            if (!appClass.isInactive && appClass.currentApplication.ToLower().Contains("menu") && appClass.isRTCSupported)
                                                            {
                                                                set_apps_inactive();
                                                                appClass.isInactive = true;
                                                            }

                                                            // Parsed the same way as in the removal loop, from
                                                            // the S19 text just flashed. Here a parse failure
                                                            // also ends the run in the outer catch.
                                                            int targetAddress = Int32.Parse(appClass.S19File.Substring(appClass.S19File.IndexOf("S", 1) + 30, 4), NumberStyles.HexNumber);

                                                            // By default the app is not a trial and uses trial
                                                            // number 1. A trial value other than -1 marks it as
                                                            // a trial and becomes its number.
                                                            int trialNum = 1;
                                                            bool isTrial = false;

                                                            if (!DBNull.Value.Equals(app.Value.trial))
                                                            {
                                                                if (app.Value.trial != -1)
                                                                {
                                                                    isTrial = true;
                                                                    trialNum = app.Value.trial;
                                                                }
                                                            }


                                                            // Writes the app's status at its target address with
                                                            // the trial settings. The last argument is always
                                                            // false here.
                                                            Set512Status(targetAddress, isTrial, trialNum, false);

                                                            DataView dv = null;
                                                            DataTable dt = null;

                                                            //remove (trial)
                                                            if (appClass.currentApplication.ToLower().Contains(" (" + res_man.GetString("TXT_TRIAL", cul).ToLower()))
                                                            {
                                                                // The name is cut before the first " (" followed by
                                                                // the localized trial word, so "X (<trial word>...)"
                                                                // is recorded as "X". The search ignores case, but
                                                                // the kept part keeps its original case.
                                                                appClass.currentApplication = appClass.currentApplication.Substring(0, appClass.currentApplication.ToLower().IndexOf(" (" + res_man.GetString("TXT_TRIAL", cul).ToLower()));
                                                            }


                                                            // Records the installed app and version against this
                                                            // product on the server. The version comes from
                                                            // VersionNumber, not from the dictionary key.
                                                            DataSet ds = _WebService.SetAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID, appClass.currentApplication, Convert.ToInt32(avApp.Value.VersionNumber));

                                                            // The DataSet, its first table and its view are each
                                                            // checked for null before rows are read. The same
                                                            // chain guards every download in this file.
                                                            if (ds != null)
                                                                dt = ds.Tables[0];

                                                            if (dt != null)
                                                                dv = dt.DefaultView;

                                                            if (dv != null)
                                                            {
                                                                foreach (DataRowView dr in dv)
                                                                {
                                                                    string strData = dr[0].ToString();
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A failed flash prints the disconnected message
                                                            // only when the connection is gone. Other failures
                                                            // add nothing here.
                                                            if (appClass.isConnected == false)
                                                                UpdateInfoWindowText(res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                                                            else
                                                            {

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {

                                            }

                                        }

                                        // After any menu app, the host-configure flag is cleared.
                                        // As a result, neither the reset after processing nor the
                                        // reset in the outer catch happens in this run.
                                        if (app.Key.ToString().ToLower().Contains("menu app"))
                                        {
                                            appClass.isDAVINAHostConfigureOK = false;
                                        }

                                        // count goes up once per selected app, whether or not its
                                        // flashes succeeded.
                                        count += 1;

                                    }
                                    #endregion
                                }
                                else
                                {
                                    UpdateInfoWindowText("\n\n" + res_man.GetString("TXT_DEVICE_DISCONNECTED", cul) + "\n");
                                    break;
                                }
                            }


                            // The session erase and platform XML run only when menu text is needed
                            // and a service menu app was flashed. Even then, they need a menu
                            // version above 7 or one of the two device names tested.
                            if (appClass.text.isMenuTextUpdateReq && appClass.isServiceMenuApp)
                            {
                                //need to pull from cloud and display in the firmware update.
                                if (appClass.MenuAppVersion > 7 || appClass.currentDevice.ToLower() == "da-id" || appClass.currentDevice.ToLower().Contains("bratavik sst"))
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_ERASING_SESSION_DATA", cul));
                                    bool eraseSessionOk = false;
                                    int x = 0;


                                    try
                                    {
                                        // At most three erase attempts are made. "Failed" is
                                        // printed when all three fail.
                                        while (!eraseSessionOk)
                                        {
                                            if (x > 2)
                                                break;
                                            // EraseSession is passed this window and null. An
                                            // exception from it leaves the loop through the empty
                                            // catch below, and then the OK or failed text is not
                                            // written.
                                            eraseSessionOk = EraseSession(this, null);
                                            x++;
                                        }

                                        UpdateInfoWindowText("  " + res_man.GetString(eraseSessionOk ? "TXT_OK" : "TXT_FAILED", cul) + "\r\n");

                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // currentApplication reads "XML text data" by the time
                                    // FlashPlatformXML runs.
                                    appClass.currentApplication = "XML text";
                                    appClass.S19File = string.Empty;

                                    try
                                    {
                                        s19Type s = s19Type.Lookup;
                                        String StrS19 = String.Empty;

                                        DataView dv = null;
                                        DataTable dt = null;
                                        // When the view has several rows, only the last row's Data
                                        // is kept. With no rows, StrS19 stays empty and is still
                                        // passed on.
                                        DataSet ds = _WebService.GetPlatformXMLData();

                                        if (ds != null)
                                            dt = ds.Tables[0];

                                        if (dt != null)
                                            dv = dt.DefaultView;

                                        if (dv != null)
                                        {
                                            foreach (DataRowView dr in dv)
                                            {
                                                StrS19 = dr["Data"].ToString();
                                                // The first 200 characters go through HexToString
                                                // and the rest is kept as it is, so a 1000-character
                                                // value becomes the converted prefix plus the
                                                // remaining 800. A value shorter than 200 characters
                                                // makes Substring throw, and the catch skips the
                                                // whole step.
                                                string s19FirstTwoHundred = StrS19.Substring(0, 200);
                                                string s19Remainder = StrS19.Substring(200, StrS19.Length - 200);
                                                s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                                                StrS19 = s19FirstTwoHundred + s19Remainder;
                                            }
                                        }

                                        s = s19Type.Lookup;
                                        appClass.currentApplication = appClass.currentApplication + " data";
                                        appClass.S19File = StrS19;
                                        // The second argument is false in each of the three data
                                        // flashes after the install loop.
                                        FlashPlatformXML(s, false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }

                            // Runs when any flashed key was exactly "pdi+". It uses the same
                            // download, last-row and 200-character conversion as the platform XML
                            // step.
                            if (appClass.isPDIPlus)
                            {
                                appClass.currentApplication = "PDI+";
                                appClass.S19File = string.Empty;

                                try
                                {
                                    s19Type s = s19Type.Lookup;
                                    String StrS19 = String.Empty;

                                    DataView dv = null;
                                    DataTable dt = null;
                                    // Unlike the per-app downloads, this call takes no serial
                                    // number or device ID.
                                    DataSet ds = _WebService.GetPDIPlusData();

                                    if (ds != null)
                                        dt = ds.Tables[0];

                                    if (dt != null)
                                        dv = dt.DefaultView;

                                    if (dv != null)
                                    {
                                        foreach (DataRowView dr in dv)
                                        {
                                            StrS19 = dr["Data"].ToString();
                                            string s19FirstTwoHundred = StrS19.Substring(0, 200);
                                            string s19Remainder = StrS19.Substring(200, StrS19.Length - 200);
                                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                                            StrS19 = s19FirstTwoHundred + s19Remainder;
                                        }
                                    }

                                    s = s19Type.Lookup;
                                    appClass.currentApplication = appClass.currentApplication + " data";
                                    appClass.S19File = StrS19;
                                    // If the download or the conversion throws, the catch skips
                                    // FlashPDIPlus, and the air compressor and text steps still
                                    // run.
                                    FlashPDIPlus(s, false);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // Same pattern for the air compressor replacement data, which is
                            // flagged by its exact key.
                            if (appClass.isAirCompRep)
                            {
                                appClass.currentApplication = "Air Compressor Replacement";
                                appClass.S19File = string.Empty;

                                try
                                {
                                    s19Type s = s19Type.Lookup;
                                    String StrS19 = String.Empty;

                                    DataView dv = null;
                                    DataTable dt = null;
                                    // Any exception from this download or its conversion is
                                    // caught, so the text step still follows.
                                    DataSet ds = _WebService.GetACRDataData();

                                    if (ds != null)
                                        dt = ds.Tables[0];

                                    if (dt != null)
                                        dv = dt.DefaultView;

                                    if (dv != null)
                                    {
                                        foreach (DataRowView dr in dv)
                                        {
                                            StrS19 = dr["Data"].ToString();
                                            string s19FirstTwoHundred = StrS19.Substring(0, 200);
                                            string s19Remainder = StrS19.Substring(200, StrS19.Length - 200);
                                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                                            StrS19 = s19FirstTwoHundred + s19Remainder;
                                        }
                                    }

                                    s = s19Type.Lookup;
                                    appClass.currentApplication = appClass.currentApplication + " data";
                                    appClass.S19File = StrS19;
                                    FlashAirCompressorReplacement(s, false);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            
                            // Text language: the Chinese flag wins, then appClass.isTurkish, then
                            // multi-language, which reads the language from the registry.
                            // Otherwise English is used.
                            if (appClass.isConnected)
                            {
                                if (appClass.isChinese == false)
                                {
                                    if (appClass.isTurkish == false)
                                    {
                                        if (appClass.isMultiLanguage)
                                            Update512Text(Get512LanguageFromReg());
                                        else
                                            Update512Text("english");
                                    }
                                    else
                                        Update512Text("turkish");
                                }
                                else
                                    Update512TextChinese();
                            }

                            // This pause belongs to the install block, so it is skipped together
                            // with that block when apps512 is null.
                            System.Threading.Thread.Sleep(2500); //let's relax for a second

                        }

                        // If nothing was installed but deletions were requested, the run was a
                        // removal only, and it reports that when every removal succeeded.
                        if (count == 0 && appClass.apps512ForDeletion != null && isRemovalOk)
                        {
                            // This block needs count 0, a non-null deletion list and no failed
                            // removal. A run with selected apps never shows it.
                            System.Threading.Thread.Sleep(2500); //let's relax for a second 
                            UpdateInfoWindowText(res_man.GetString("TXT_APP_REMOVAL_SUCCESS", cul) + "\n" + res_man.GetString("TXT_PLEASE_WAIT_DOTDOTDOT", cul) + "\r\n" + "\n");
                            System.Threading.Thread.Sleep(2500); //let's relax for a second
                        }


                        #endregion 512 processing end

                        System.Threading.Thread.Sleep(2500); //let's relax for a second

                        // The reset happens only while the host-configure flag is still set. For
                        // example, it is false after a menu app was processed.
                        if (appClass.isDAVINAHostConfigureOK)
                        {
                            DACommsWrapper._ResetDevice();
                        }

                        System.Threading.Thread.Sleep(2500); //let's relax for a second

                        //now try to set the -01

                        progressBar1.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                        {
                            progressBar1.IsIndeterminate = true;
                        }), null);

                        // SetFTDI(0) is called up to 51 times. The counter is checked after each
                        // call, so calls happen at counts 0 through 50, with 250 ms between them,
                        // about 12.5 s in all. A negative result retries; 0 or any positive value
                        // ends the loop.
                        int counted_loop = 0;
                        appClass.Application = "DAVINA2";
                        // Starts negative so the loop makes at least one call.
                        int ftdiResult = -1;

                        while (ftdiResult < 0)
                        {
                            ftdiResult = SetFTDI(0);

                            if (counted_loop >= 50) //try 50 times lol
                                break;

                            System.Threading.Thread.Sleep(250);
                            counted_loop++;
                        }

                        // Only 0 counts as success. A positive result ends the retries but is
                        // reported with its code as a failure, like a final negative one.
                        if (ftdiResult == 0)
                        {
                            // After a successful reconnect, the run waits 4 s, marks the next
                            // connection as the first one and clears the log before switching to
                            // the Home tab.
                            System.Threading.Thread.Sleep(4000);

                            isFirstConnection = true;
                            ClearInfoWindowText();
                            DoEvents();

                            #region 512 info

                            tabHome.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                            {
                                tabHome.IsSelected = true;
                            }), null);

                            #endregion 512 info end

                            // The progress bar leaves indeterminate mode only on success. After a
                            // failed reconnect it stays indeterminate.
                            progressBar1.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object state)
                            {
                                progressBar1.IsIndeterminate = false;
                            }), null);

                        }
                        else
                        {
                            // The message carries the last SetFTDI result, for example -1 after 51
                            // negative attempts.
                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + " (error code " + ftdiResult.ToString() + ")\r\n");
                        }

                        // The disconnected flag is cleared whether or not the reconnect worked.
                        if (appClass.is512Disconnected)
                        {
                            appClass.is512Disconnected = false;
                        }

                        // Only a host and domain that contain the tested substrings mark the
                        // device as updated instead of updating.
                        if (appClass.hostname.ToLower().Contains("update") && appClass.domain.ToLower().Contains("vendor-office.example"))
                        {
                            appClass.isDeviceUpdating = false;
                            appClass.isDeviceUpdated = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception that escapes prints a bare failure line. The reset and
                        // flag clearing below happen only while the host-configure flag is set.
                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                        if (appClass.isDAVINAHostConfigureOK)
                        {
                            DACommsWrapper._ResetDevice();
                            appClass.isDAVINAHostConfigureOK = false;
                            appClass.isListDevicesOK = false;
                        }
                    }
        }
        /// <summary>
        /// Flashes the Chinese text tables. Each section downloads one table, keeps the last
        /// returned row, converts its first 200 characters with HexToString, and flashes it as a
        /// lookup. A failure in one section is swallowed, and the next section still runs. Each
        /// section clears StrLookup first, so an empty result does not reflash the previous table.
        /// </summary>
        private void Update512TextChinese()
        {
            // Str holds text S19 data only in the first section. StrLookup is reused by every
            // section for its converted lookup data.
            string Str = string.Empty;
            string StrLookup = string.Empty;
            string mfg = string.Empty;

            if (appClass.manufacturer != "JLR")
                mfg = appClass.manufacturer;

            #region text
            // The first section uses the English application tables. It takes both the text S19
            // and its lookup from the same rows, and only the lookup is converted.
            appClass.currentApplication = "application text";
            appClass.S19File = string.Empty;

            try
            {
                DataView dv = null;
                DataTable dt = null;
                // If this download returns no rows, Str and StrLookup stay empty and both flashes
                // below still run with empty S19File.
                DataSet ds = _WebService.GetTextS19Data("app", "english");

                if (ds != null)
                    dt = ds.Tables[0];

                if (dt != null)
                    dv = dt.DefaultView;

                if (dv != null)
                {
                    foreach (DataRowView dr in dv)
                    {
                        Str = dr["S19Text"].ToString();
                        StrLookup = dr["S19Lookup"].ToString();
                        string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                        string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                        s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                        StrLookup = s19FirstTwoHundred + s19Remainder;
                    }
                }

                // The text is flashed before its lookup, and both use the last row's values.
                appClass.S19File = Str;
                s19Type s = s19Type.Text;
                Flash(s);

                s = s19Type.Lookup;
                // The lookup flash runs as "application text data". Every later section appends "
                // data" to its name the same way.
                appClass.currentApplication = appClass.currentApplication + " data";
                appClass.S19File = StrLookup;
                Flash(s);

            }
            catch (Exception)
            {
            }

            #endregion text

            #region text index
            // The index and character tables always run. The DTC, menu, application and live-data
            // tables depend on the flags set in the install loop.
            appClass.currentApplication = "text index";
            appClass.S19File = string.Empty;
            StrLookup = string.Empty;

            try
            {
                DataView dv = null;
                DataTable dt = null;
                // Every remaining section asks for the Chinese table of its kind and flashes only
                // the converted lookup.
                DataSet ds = _WebService.GetTextS19Data("index", "chinese");

                if (ds != null)
                    dt = ds.Tables[0];

                if (dt != null)
                    dv = dt.DefaultView;

                if (dv != null)
                {
                    foreach (DataRowView dr in dv)
                    {
                        StrLookup = dr["S19Lookup"].ToString();
                        string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                        string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                        s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                        StrLookup = s19FirstTwoHundred + s19Remainder;
                    }
                }

                s19Type s = s19Type.Lookup;
                appClass.currentApplication = appClass.currentApplication + " data";
                appClass.S19File = StrLookup;
                Flash(s);
            }
            catch (Exception)
            {
            }
            #endregion text index

            #region text character
            // A throw in the index section is caught above, so this section still runs.
            appClass.currentApplication = "text character";
            appClass.S19File = string.Empty;
            StrLookup = string.Empty;

            try
            {
                DataView dv = null;
                DataTable dt = null;
                DataSet ds = _WebService.GetTextS19Data("character", "chinese");

                if (ds != null)
                    dt = ds.Tables[0];

                if (dt != null)
                    dv = dt.DefaultView;

                if (dv != null)
                {
                    foreach (DataRowView dr in dv)
                    {
                        StrLookup = dr["S19Lookup"].ToString();
                        string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                        string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                        s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                        StrLookup = s19FirstTwoHundred + s19Remainder;
                    }
                }

                s19Type s = s19Type.Lookup;
                appClass.currentApplication = appClass.currentApplication + " data";
                appClass.S19File = StrLookup;
                Flash(s);
            }
            catch (Exception)
            {
            }
            #endregion text character

            // The DTC flag gates six tables in this order: DTC, DTC index, DTC type, DTC type
            // index, ECU and ECU index. Each table has its own try, so one failed download does
            // not stop the others.
            if (appClass.text.isDTCTextUpdateReq)
            {
                #region text DTC
                appClass.currentApplication = "text DTC";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("dtc", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text DTC

                #region text DTC index
                // An empty or failed DTC download does not block this one, because StrLookup was
                // cleared again just above.
                appClass.currentApplication = "text DTC index";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("dtcindex", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text DTC index


                #region text DTC type
                appClass.currentApplication = "text DTC type";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("dtctype", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text DTC type

                #region text DTC type index
                appClass.currentApplication = "text DTC type index";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("dtctypeindex", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text DTC type index


                #region text ECU
                // ECU tables are also gated by the DTC flag, so an "eobd" or "dtc" key brings them
                // in too.
                appClass.currentApplication = "text ECU";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("ecu", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text ECU

                #region text ECU index
                appClass.currentApplication = "text ECU index";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("ecuindex", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion text ECU index
            }

            // The menu text runs when any app, menu or not, set the flag in the install loop.
            if (appClass.text.isMenuTextUpdateReq)
            {

                // Cleared before the menu-text flash, because a menu app flashed earlier leaves it
                // true.
                appClass.isMenuApplication = false;
                #region menu text
                appClass.currentApplication = "menu text";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("menu", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion menu text
            }

            // This Chinese application table follows the English one from the first section. It
            // runs only when a non-menu app was installed.
            if (appClass.text.isAppTextUpdateReq)
            {
                #region application text
                appClass.currentApplication = "application text";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = _WebService.GetTextS19Data("app", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);
                }
                catch (Exception)
                {
                }
                #endregion application text
            }

            // Live-data text runs for keys with "dtc" or "live", since both set this flag.
            if (appClass.text.isLiveDataTextUpdateReq)
            {
                #region live data text
                appClass.currentApplication = "live data text";
                appClass.S19File = string.Empty;
                StrLookup = string.Empty;

                try
                {
                    DataView dv = null;
                    DataTable dt = null;
                    DataSet ds = null;

                    dv = null;
                    dt = null;
                    ds = _WebService.GetTextS19Data("livedata", "chinese");

                    if (ds != null)
                        dt = ds.Tables[0];

                    if (dt != null)
                        dv = dt.DefaultView;

                    if (dv != null)
                    {
                        foreach (DataRowView dr in dv)
                        {
                            StrLookup = dr["S19Lookup"].ToString();
                            string s19FirstTwoHundred = StrLookup.Substring(0, 200);
                            string s19Remainder = StrLookup.Substring(200, StrLookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);

                            StrLookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }

                    s19Type s = s19Type.Lookup;
                    appClass.currentApplication = appClass.currentApplication + " data";
                    appClass.S19File = StrLookup;
                    Flash(s);

                    // The live-data flag is cleared only when this section finishes without an
                    // exception. After a failure it stays true.
                    appClass.text.isLiveDataTextUpdateReq = false;
                }
                catch (Exception)
                {
                }
                #endregion live data text
            }
        }
    }
}
