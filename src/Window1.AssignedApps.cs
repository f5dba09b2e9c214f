/*
 * Keeps the device's assigned-application selection in step with the UI and the device. Each add
 * or remove rebuilds the shared appClass.apps512 dictionary from the list boxes, using
 * apps512Added and apps512Deleted as scratch copies, and apps512ForDeletion records removals of
 * apps that apps512Existing says are already on the device. CheckApplicationsAreSelected runs
 * after each add or remove and sets ReflashBtn from those dictionaries. Other methods map an app
 * code to a display name through a web service, read an app software number from a firmware hex
 * file, delete an app on the device through DACommsWrapper and then the server, offer a newer App
 * Hub download, and lay out the franchise form.
 */
using ZENBERA.Utility;
using DAWebServiceAWS;
using FTD2XX_NET;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Security.Principal;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        #region private methods

        /// <summary>
        /// Asks the web service for the app's display name and keeps the Name of the last row
        /// returned. If the lookup gives nothing or throws, it falls back to built-in mappings, and
        /// other codes get underscores turned into spaces. Example: "JLR_EPBR" with no service
        /// result gives "JLR EPBR", or "JLR EPBR [VALIDATION]" in a validation build.
        /// </summary>
        private string DecodeApp(string app)
        {
            string appName = string.Empty;
            string appLookup = app;
            // DAVINA2 is looked up under the J2534 code at the service, but on the fallback path
            // it becomes "J2534 DA-VINA 2534".
            if (app.ToUpper() == "DAVINA2")
            {
                appLookup = "J2534";
            }
            try
            {
                // Either client being non-null is enough to enter, but appClass.isAWSDatabase
                // picks which one is called. A null chosen client throws into the catch, which
                // leaves appName empty and so leads to the fallback.
                if (this._WebService != null || this._WebServiceAWS != null)
                {
                    DataView dataView = null;
                    DataTable dtApps = null;
                    DataSet apps;

                    if (appClass.isAWSDatabase)
                    {
                        apps = this._WebServiceAWS.GetAppName(appLookup);
                    }
                    else
                    {
                        apps = this._WebService.GetAppName(appLookup);
                    }

                    if (apps != null)
                    {
                        dtApps = apps.Tables[0];
                    }

                    if (dtApps != null)
                    {
                        dataView = dtApps.DefaultView;
                    }

                    if (dataView != null)
                    {
                        // Each row overwrites appName, so the last row wins, and an empty table
                        // leaves the name empty.
                        foreach (DataRowView theView in dataView)
                        {
                            appName = theView["Name"].ToString().Trim();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
            // The fallback switch tests the original argument, not appLookup.
            if (appName == string.Empty)
            {
                switch (app.ToUpper())
                {
                    case "DA DONGLE":
                    case "DA_DONGLE":
                        app = "J2534";
                        break;
                    case "JLR_EPBR":
                        app = "JLR EPBR";
                        break;
                    case "DAVINA2":
                        app = "J2534 DA-VINA 2534";
                        break;
                    default:
                        app = app.Replace("_", " ");
                        break;
                }
                // The validation suffix is added only on the fallback path. Names that come from
                // the service are returned unchanged.
                if (appClass.isValidationBuild)
                {
                    app += " [VALIDATION]";
                }
            }
            else
            {
                app = appName;
            }
            return app;
        }

        /// <summary>
        /// Sends the items selected in the available list to AddAssignedApps, then re-evaluates the
        /// reflash button.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            IList selectedItems = null;

            selectedItems = this.lbxAvailable.SelectedItems;
            this.AddAssignedApps(selectedItems);

            // This runs after AddAssignedApps, so its count comparison replaces the ReflashBtn
            // state that AddAssignedApps set from its own list size.
            this.CheckApplicationsAreSelected();
        }

        /// <summary>
        /// Compares counts only. It enables ReflashBtn when apps512 holds more entries than
        /// apps512Existing, or when any deletion is pending. Example: 4 assigned against 3 existing
        /// gives enabled, while 3 against 3 with no deletions gives disabled. If any of the three
        /// dictionaries is null, the button keeps its current state.
        /// </summary>
        private void CheckApplicationsAreSelected()
        {
            try
            {
                if (appClass.apps512 != null && appClass.apps512Existing != null && appClass.apps512ForDeletion != null)
                {
                    if ((appClass.apps512.Count() > appClass.apps512Existing.Count()) || (appClass.apps512ForDeletion.Count() > 0))
                    {
                        this.ReflashBtn.IsEnabled = true;
                    }
                    else
                    {
                        this.ReflashBtn.IsEnabled = false;
                    }
                }
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
        }

        /// <summary>
        /// Throws away every pending change and reloads the lists through GetApplications. All
        /// editing controls stay disabled while the selection dictionaries are rebuilt, so no click
        /// can act on a half-cleared state.
        /// </summary>
        private void btnResetSelection_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.lbxAssigned.IsEnabled = false;
                this.lbxAvailable.IsEnabled = false;
                this.btnAdd.IsEnabled = false;
                this.btnRemove.IsEnabled = false;
                this.btnResetSelection.IsEnabled = false;
                this.btnAdvancedBasic.IsEnabled = false;
                this.ReflashBtn.IsEnabled = false;
                // The trial tab is rebuilt only when a trial had been selected, and the flag is
                // cleared first so the rebuild starts from the unselected state.
                if (appClass.isTrialSelected)
                {
                    appClass.isTrialSelected = false;
                    this.gridTrialApplications.Children.Clear();
                    this.CreateTrialApplicationsTabExpander();
                }

                // The bindings are dropped before the dictionaries are replaced, so neither list
                // box shows entries from the old selection.
                this.lbxAssigned.ItemsSource = null;
                this.lbxAvailable.ItemsSource = null;
                appClass.apps = new Dictionary<string, AppClass.App>();
                appClass.apps512 = new Dictionary<string, AppClass.App>();
                appClass.apps512Added = new Dictionary<string, AppClass.App>(); // clear the Added array so that no one assumes they are selected. Any we need to use use the apps512 array.
                appClass.apps512Deleted = new Dictionary<string, AppClass.App>(); //clear the deleted array in case they are wrong. any we need we use apps512
                appClass.apps512Selected = new Dictionary<string, AppClass.App>();
                appClass.apps512ForDeletion = new Dictionary<string, AppClass.App>();
                this.ClearInfoWindowText();
                // Lets the UI paint the cleared, disabled state before the reload, which may take
                // a while.
                this.DoEvents();
                this.GetApplications();
                this.lbxAssigned.IsEnabled = true;
                this.lbxAvailable.IsEnabled = true;
                this.btnAdd.IsEnabled = true;
                this.btnRemove.IsEnabled = true;
                this.btnResetSelection.IsEnabled = true;
                this.btnAdvancedBasic.IsEnabled = true;
                // After a reset nothing is pending, so the reflash button stays off while the
                // other controls come back on.
                this.ReflashBtn.IsEnabled = false;
                this.lbxAvailable.Focus();
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
        }

        /// <summary>
        /// Reads only the first data record of FirmwareName. If that record starts with "DA_APP_SW"
        /// and a NUL, byte 11 is returned as the app software number and the trimmed text after the
        /// marker becomes ApplicationSwName. Otherwise it returns 0. An empty FirmwareName leaves
        /// ApplicationSwName untouched.
        /// </summary>
        private int GetApplicationSwNumFromS19()
        {
            int appSwNum = 0;
            HexFile hexFile = null;
            try
            {
                if (!String.IsNullOrEmpty(FirmwareName))
                {
                    // Set before opening, so a file that fails to open or has no records leaves
                    // "N/A" and not a name from an earlier file.
                    ApplicationSwName = "N/A";
                    hexFile = HexFile.Create(FirmwareName);
                    if (hexFile != null)
                    {
                        if (hexFile.OpenHexFile(FirmwareName))
                        {
                            UInt32 addr;
                            // GetHexData hands back its own buffer through the out parameter, so
                            // this array is only the initial value.
                            byte[] buffer = new byte[500];
                            byte length;
                            String strApp = "N/A";
                            Int32 lineNo = 0;
                            while (hexFile.GetHexData(out addr, out buffer, out length))
                            {
                                lineNo++;
                                if (lineNo == 1)
                                {
                                    strApp = System.Text.Encoding.ASCII.GetString(buffer);

                                    // The marker is nine characters plus a NUL, so the name text
                                    // starts at index 10, and the number is read from index 11.
                                    String strd = "DA_APP_SW" + '\x00';
                                    if (strApp.StartsWith(strd))
                                    {
                                        appSwNum = buffer[11];
                                        string strAppName = string.Empty;
                                        strAppName = strApp.Substring(strd.Length);

                                        // NULs are stripped first, then the first two characters
                                        // and the last one are cut off. Fewer than two remaining
                                        // characters makes Remove throw. The catch then returns
                                        // the number already read, while ApplicationSwName stays
                                        // "N/A".
                                        strAppName = strAppName.Replace("\0", "");
                                        strAppName = strAppName.Remove(0, 2); // remove " {"
                                        strAppName = strAppName.Remove(strAppName.Length - 1, 1); // remove trailing }
                                        strApp = strAppName;
                                    }
                                    // Whatever the first record holds, reading ends here.
                                    break; // read only the first record
                                }
                            }
                            hexFile.CloseHexFile();
                            hexFile = null;
                            // Without the marker, this is the whole first record decoded as ASCII.
                            ApplicationSwName = strApp; // always return the app name
                        }
                    }
                }
            }
            catch
            {
                // The hex file is closed on a read error as well.
                if (hexFile != null)
                {
                    hexFile.CloseHexFile();
                }
            }
            return appSwNum;
        }

        /// <summary>
        /// Runs three device steps, each retried. _ListDevices must return 1: one try, then up to
        /// 100 more 250 ms apart, about 25 s. _HostConfigure(0) must return 0, up to 5 tries.
        /// _FlashDeleteApp must return 0, up to 50 tries. The first two successes are cached in
        /// appClass flags, so later calls skip those steps. It returns the last delete result, or
        /// -1 if the delete was never reached.
        /// </summary>
        private int Delete512App(int app_No)
        {
            int res = -1;
            try
            {
                // Only the first byte is set before the buffer is passed to the delete call with a
                // length argument of 5.
                byte[] buf = new byte[300];
                if (!appClass.isListDevicesOK)
                {
                    if (DACommsWrapper._ListDevices() == 1)
                    {
                        appClass.isListDevicesOK = true;
                    }
                    else
                    {
                        for (int i = 0; i < 100; i++)
                        {
                            if (DACommsWrapper._ListDevices() == 1)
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
                        int count = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (count < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0) == 0)
                                {
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                count++;
                                System.Threading.Thread.Sleep(250);
                            }
                        }
                    }

                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        this.GetApplicationSwFromS19();
                        unsafe
                        {
                            buf[0] = 0x01;
                            // Pins buf so the pointer handed to the native call stays valid across
                            // every retry; this block needs unsafe compilation.
                            fixed (byte* p = buf)
                            {
                                // At most 50 attempts 250 ms apart, so about 12.5 s before giving
                                // up with the last non-zero result.
                                for (int i = 0; i < 50; i++)
                                {
                                    res = DACommsWrapper._FlashDeleteApp(p, 5, app_No);
                                    if (res == 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(250);
                                    }
                                }

                                if (res != 0)
                                {
                                }
                                else
                                {
                                    DataView dataView = null;
                                    DataTable dtApps = null;
                                    String appNameRemove = appClass.currentApplication;
                                    // The server stores names without the localized trial tag, so
                                    // it is cut off. The match ignores case on both sides.
                                    // Example: with TXT_TRIAL as "Trial", "Foo App (Trial)"
                                    // becomes "Foo App".
                                    if (appNameRemove.ToLower().Contains(" (" + res_man.GetString("TXT_TRIAL", cul).ToLower()))
                                    {
                                        appNameRemove = appNameRemove.Substring(0, (appNameRemove.ToLower().IndexOf(" (" + res_man.GetString("TXT_TRIAL", cul).ToLower())));
                                    }

                                    // The server record is touched only after the device reports
                                    // the delete succeeded. It is keyed by the serial number,
                                    // device ID and version held in appClass.
                                    DataSet apps = this._WebService.RemoveAppAndVersionByProduct(appClass.SerialNumber, appClass.DeviceID, appNameRemove, appClass.Version);
                                    if (apps != null)
                                    {
                                        dtApps = apps.Tables[0];
                                    }

                                    if (dtApps != null)
                                    {
                                        dataView = dtApps.DefaultView;
                                    }

                                    if (dataView != null)
                                    {
                                        foreach (DataRowView theView in dataView)
                                        {
                                            String app = theView[0].ToString();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
            return res;
        }

        /// <summary>
        /// Sends the items selected in the assigned list to RemoveAssignedApps, then re-evaluates
        /// the reflash button.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            IList selectedItems = null;
            selectedItems = this.lbxAssigned.SelectedItems;
            this.RemoveAssignedApps(selectedItems);

            this.CheckApplicationsAreSelected();
        }

        /// <summary>
        /// Rebuilds apps512 in three passes. First, every assigned app is copied with just its last
        /// stored version. Second, assigned apps also picked in the available list with a
        /// SelectedVersion are replaced by an entry holding that version and flagged for update.
        /// Third, picked apps not yet assigned are added and taken out of pending deletion. Then
        /// apps512 is swapped for the result and the assigned list is rebound.
        /// </summary>
        private void AddAssignedApps(IList ilAvailable)
        {
            List<AppClass.STApps> sti = new List<AppClass.STApps>();
            IList itemList = null;
            itemList = this.lbxAssigned.Items;
            try
            {
                appClass.apps512Added = new Dictionary<string, AppClass.App>();
                // apps512Added is started fresh on every call. When an app has several versions,
                // only the last one in enumeration order survives the copy.
                foreach (var theView in appClass.apps512)
                {
                    AppClass.App app = new AppClass.App();
                    app.Name = theView.Key;
                    app.id = theView.Value.id;
                    app.Name = theView.Value.Name;
                    app.trial = theView.Value.trial;
                    app.Description = theView.Value.Description;
                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                    {
                        app.appNumber = theView.Value.appNumber;
                        app.AppSwName = theView.Value.AppSwName;
                    }

                    int avidx = 0;
                    string appVer = String.Empty;
                    foreach (var version in theView.Value.appver)
                    {
                        appVer = version.Key;
                        avidx = version.Value.avid;
                    }
                    AppClass.App.AppVers av = new AppClass.App.AppVers();
                    av.VersionNumber = appVer;
                    av.avid = avidx;

                    app.appver.Add(av.VersionNumber, av);

                    appClass.apps512Added.Add(theView.Key, app);
                }


                // appIndex pairs the nth apps512 entry with the nth item of lbxAssigned, so the
                // two must be in the same order.
                int appIndex = 0;
                #region we have to reinsert any assigned versions from the lbxAssigned
                foreach (var theView in appClass.apps512)
                {
                    AppClass.STApps stapps = new AppClass.STApps();
                    stapps.Name = theView.Key;
                    stapps.trial = theView.Value.trial;
                    String appver = String.Empty;
                    foreach (var version in theView.Value.appver)
                    {
                        appver = version.Key;

                    }

                    stapps.Version512 = "V" + appver;
                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                    {
                        stapps.appNumber = theView.Value.appNumber;
                        stapps.AppSwName = theView.Value.AppSwName;
                    }
                    AppClass.STApps stavail = new AppClass.STApps();

                    for (int i = 0; i < ilAvailable.Count; i++)
                    {
                        stavail = (AppClass.STApps)ilAvailable[i];
                        if (stavail.Name == stapps.Name)
                        {
                            if (appClass.apps512.ContainsKey(stapps.Name))
                            {
                                // The "V" prefix is stripped before parsing, so "V12" gives 12. A
                                // non-numeric version throws, and the outer catch abandons the
                                // whole add before apps512 is replaced.
                                int ver512 = Convert.ToInt32(((AppClass.STApps)lbxAssigned.Items[appIndex]).Version512.ToString().Remove(0, 1)); // original on appver
                                if (!String.IsNullOrEmpty(stavail.SelectedVersion))
                                {
                                    // SelectedVersion uses the same "V" prefix, so "V14" gives 14.
                                    int selectedVer = Convert.ToInt32(stavail.SelectedVersion.Remove(0, 1));
                                    int avid = stavail.avid[0];

                                    AppClass.App app = new AppClass.App();
                                    app.Name = theView.Key;
                                    app.id = theView.Value.id;
                                    app.trial = theView.Value.trial;
                                    app.Name = theView.Value.Name;
                                    app.Description = theView.Value.Description;
                                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                                    {
                                        app.appNumber = theView.Value.appNumber;
                                        app.AppSwName = theView.Value.AppSwName;
                                    }
                                    int avidx = 0;
                                    appver = String.Empty;

                                    // Finds the index whose version number equals the selected
                                    // one, and takes the avid at the same index. Example: Version
                                    // {"V12","V14"}, avid {301,305}, selection "V14" gives avidx
                                    // 305 and appver "V14".
                                    for (int ver = 0; ver <= stavail.avid.Length; ver++)
                                    {
                                        if (Convert.ToInt32(stavail.Version[ver].Remove(0, 1)) == selectedVer)
                                        {
                                            avidx = stavail.avid[ver];
                                            appver = stavail.Version[ver];
                                            break;
                                        }
                                    }

                                    app.isSelectedForUpdate = true;
                                    app.selectedVersionNumber = appver;

                                    AppClass.App.AppVers av = new AppClass.App.AppVers();
                                    // The dictionary key is stored without the prefix ("14"),
                                    // matching the keys copied in the first pass.
                                    av.VersionNumber = appver.Remove(0, 1);
                                    av.avid = avidx;

                                    app.appver.Add(av.VersionNumber, av);

                                    // Removing before adding replaces the plain copy from the
                                    // first pass; calling Add alone would throw on the duplicate
                                    // key.
                                    appClass.apps512Added.Remove(stavail.Name);
                                    appClass.apps512Added.Add(stavail.Name, app);
                                }

                            }
                        }
                    }
                    appIndex++;
                }
                #endregion

                #region add any selected versions that are not in the apps512 array
                // Third pass: an available item is inserted only if no apps512 key has its name,
                // because matching names were handled above.
                AppClass.STApps availableApp = new AppClass.STApps();

                for (int i = 0; i < ilAvailable.Count; i++)
                {
                    bool bInsert = true;
                    availableApp = (AppClass.STApps)ilAvailable[i];
                    foreach (var theView in appClass.apps512)
                    {
                        AppClass.STApps stapps = new AppClass.STApps();
                        stapps.Name = theView.Key;
                        stapps.trial = theView.Value.trial;
                        String appver = String.Empty;
                        foreach (var version in theView.Value.appver)
                        {
                            appver = version.Key;

                        }

                        if (availableApp.Name == stapps.Name)
                        {
                            bInsert = false;
                        }
                    }
                    if (bInsert)
                    {
                        // A picked app with no SelectedVersion is skipped, so choosing it alone
                        // adds nothing.
                        if (!String.IsNullOrEmpty(availableApp.SelectedVersion))
                        {
                            int selectedVer = Convert.ToInt32(availableApp.SelectedVersion.Remove(0, 1));

                            AppClass.App app = new AppClass.App();
                            app.Name = availableApp.Name;
                            app.trial = availableApp.trial;
                            app.Description = availableApp.Description;
                            int avidx = 0;
                            String appver = String.Empty;

                            for (int ver = 0; ver <= availableApp.avid.Length; ver++)
                            {
                                if (Convert.ToInt32(availableApp.Version[ver].Remove(0, 1)) == selectedVer)
                                {
                                    avidx = availableApp.avid[ver];
                                    appver = availableApp.Version[ver];
                                    break;
                                }
                            }

                            app.isSelectedForUpdate = true;
                            app.selectedVersionNumber = appver;
                            if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                            {
                                app.appNumber = availableApp.appNumber;
                                app.AppSwName = availableApp.AppSwName;
                            }

                            AppClass.App.AppVers av = new AppClass.App.AppVers();
                            av.VersionNumber = appver.Remove(0, 1);
                            av.avid = avidx;

                            app.appver.Add(av.VersionNumber, av);

                            // The key check stops a duplicate Add from throwing. Re-adding an app
                            // that was queued for deletion cancels the deletion.
                            if (!appClass.apps512Added.ContainsKey(app.Name))
                            {
                                appClass.apps512Added.Add(app.Name, app);
                                if (appClass.apps512ForDeletion.ContainsKey(app.Name))
                                {
                                    appClass.apps512ForDeletion.Remove(app.Name);
                                }
                            }

                        }
                    }
                }
                #endregion

                // From here apps512 and apps512Added refer to the same dictionary object.
                appClass.apps512 = appClass.apps512Added;

                try
                {
                    // Sort order: 1 is kept for the menu app, and 2 upward goes to ordinary apps
                    // in enumeration order.
                    int apx = 2;
                    foreach (var theView in appClass.apps512)
                    {
                        AppClass.STApps stapps = new AppClass.STApps();
                        stapps.Name = theView.Key;
                        stapps.trial = theView.Value.trial;
                        int avid2 = 0;
                        string[] appver2 = null;
                        // Versions are counted first so that the arrays can be sized exactly.
                        foreach (var version in theView.Value.appver)
                        {
                            avid2++;
                        }

                        appver2 = new string[avid2];
                        int[] avid1 = new int[avid2];
                        avid2 = 0;

                        foreach (var version in theView.Value.appver)
                        {
                            avid1[avid2] = version.Value.avid;
                            appver2[avid2] = "V" + version.Key;

                            // Version512 ends up as the last version in enumeration order.
                            stapps.Version512 = appver2[avid2];
                        }
                        stapps.Version = appver2;
                        stapps.avid = avid1;
                        if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                        {
                            stapps.appNumber = theView.Value.appNumber;
                            stapps.AppSwName = theView.Value.AppSwName;
                        }
                        // Example: entries "Menu App", "A", "J2534 X", "B" get 1, 2, 4, 3, because
                        // a J2534 entry takes the total count and lands after the ordinary apps.
                        if (stapps.Name.ToLower().Contains("menu app"))
                        {
                            stapps.sortOrder = 1;
                        }
                        else if (stapps.Name.ToLower().Contains("j2534"))
                        {
                            stapps.sortOrder = appClass.apps512.Count();

                        }
                        else
                        {
                            stapps.sortOrder = apx;
                            apx++;
                        }
                        sti.Add(stapps);

                    }

                    lbxAssigned.ItemsSource = sti;
                }
                catch (Exception exc)
                {
                    String sExc = exc.Message;
                }

                foreach (var theView in appClass.apps512)
                {
                    if (theView.Value.isSelectedForUpdate)
                    {
                        for (int index = 0; index < lbxAssigned.Items.Count; index++)
                        {
                            AppClass.STApps list = (AppClass.STApps)lbxAssigned.Items[index];
                            if (theView.Key == list.Name)
                            {
                            }
                        }
                    }
                }

                // ReflashBtn is set from the list size here, but btnAdd_Click then overrides it
                // with CheckApplicationsAreSelected.
                if (sti.Count > 0)
                {
                    this.ReflashBtn.IsEnabled = true;
                }
                else
                {
                    this.ReflashBtn.IsEnabled = false;
                }

                // Sorts with the STApps comparison after the first binding, then binds the same
                // list again.
                sti.Sort();
                this.lbxAssigned.ItemsSource = sti;
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
        }

        /// <summary>
        /// Downloads the listing page and finds zip names of the form "daapphub_vX.Y.Z.zip", with
        /// "_" and the two-letter language code before ".zip" for non-English cultures. It compares
        /// the last match with the running assembly version, and if the match is newer and the user
        /// agrees, it opens the zip address. It returns that full address when opened, otherwise
        /// the listing address.
        /// </summary>
        private String AppHubVersionLatest()
        {
            String downloadZip = "https://downloads.example/";
            String directory = downloadZip;
            try
            {
                HttpWebRequest webclient = (HttpWebRequest)WebRequest.Create(directory);
                using (HttpWebResponse response = (HttpWebResponse)webclient.GetResponse())
                using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                {
                    String htm = stream.ReadToEnd();
                    String aPath = "daapphub_v";
                    // Each version part matches a single digit only, so a name like "1.10.0" is
                    // not found.
                    string aPattern = aPath + @"[0-9]\.[0-9]\.[0-9]";
                    if (cul.TwoLetterISOLanguageName != "en")
                    {
                        aPattern += @"_" + cul.TwoLetterISOLanguageName;
                    }
                    aPattern += @"\.zip";
                    MatchCollection matches = Regex.Matches(htm, aPattern, RegexOptions.IgnoreCase);
                    // The last match in page order is treated as the latest; matches are not
                    // compared with each other.
                    if (matches.Count > 0 && matches[matches.Count - 1].Success)
                    {
                        String dataZip = matches[matches.Count - 1].ToString();
                        // Five characters after the prefix give "X.Y.Z", and dropping the dots
                        // gives e.g. "1.2.3" → 123.
                        String latestVersion = dataZip.Substring(aPath.Length, 5);

                        int latestVer = Convert.ToInt32(latestVersion.Replace(".", String.Empty));
                        String currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        currentVersion = currentVersion.Substring(0, currentVersion.Length - 2);
                        int currentVer = Convert.ToInt32(currentVersion.Replace(".", String.Empty));
                        if (latestVer > currentVer)
                        {
                            MessageBoxResult mbr = MessageBox.Show(res_man.GetString("TXT_NEW_VERSION_AVAIL", cul) + latestVersion + res_man.GetString("TXT_FOR_DOWNLOAD", cul) + "\n\n" + res_man.GetString("TXT_DOWNLOAD_IT", cul), "DA App Hub", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
                            if (mbr == MessageBoxResult.Yes)
                            {
                                directory = downloadZip + dataZip;
                                // Process.Start hands the address to the shell, which opens it in
                                // the default handler.
                                Process.Start(directory);
                            }
                        }
                    }
                }
            }
            catch (WebException exc)
            {
                // Network errors and any other failure are caught and leave directory as the
                // listing address.
                String excs = exc.Message;
            }
            catch (Exception exc)
            {
                String excs = exc.Message;
            }
            return directory;
        }

        /// <summary>
        /// Copies apps512 into apps512Deleted with one version per app, then drops each selected
        /// assigned item other than the menu app. A dropped app that is already on the device (in
        /// apps512Existing) is queued in apps512ForDeletion. One only just added is simply dropped.
        /// The result replaces apps512 and the assigned list is rebound.
        /// </summary>
        private void RemoveAssignedApps(IList ilAssigned)
        {
            List<AppClass.STApps> st = new List<AppClass.STApps>();
            // Refreshes the existing apps first, so the check against apps512Existing below sees
            // the device's current contents.
            this.GetExistingApplications();
            try
            {
                appClass.apps512Deleted = new Dictionary<string, AppClass.App>();
                foreach (var theView in appClass.apps512)
                {
                    AppClass.App app = new AppClass.App();
                    app.Name = theView.Key;
                    app.id = theView.Value.id;
                    app.Name = theView.Value.Name;
                    app.trial = theView.Value.trial;
                    app.Description = theView.Value.Description;
                    // Unlike the add path, this copies the app number and software name whatever
                    // the device type, along with both selection flags.
                    app.appNumber = theView.Value.appNumber;
                    app.AppSwName = theView.Value.AppSwName;
                    app.isSelectedForUpdate = theView.Value.isSelectedForUpdate;
                    app.isSelectedForDelete = theView.Value.isSelectedForDelete;

                    String appVer = String.Empty;
                    int avidx = 0;
                    foreach (var version in theView.Value.appver)
                    {
                        appVer = version.Key;
                        avidx = version.Value.avid;
                    }
                    AppClass.App.AppVers av = new AppClass.App.AppVers();
                    av.VersionNumber = appVer;
                    av.avid = avidx;

                    app.appver.Add(av.VersionNumber, av);

                    appClass.apps512Deleted.Add(theView.Key, app);

                }

                foreach (var theView in appClass.apps512)
                {
                    AppClass.STApps stapps = new AppClass.STApps();
                    stapps.Name = theView.Key;
                    stapps.trial = theView.Value.trial;
                    int avid1 = 0;
                    String[] appver1 = null;
                    foreach (var version in theView.Value.appver)
                    {
                        avid1++;
                    }

                    appver1 = new String[avid1];
                    int[] avid2 = new int[avid1];
                    avid1 = 0;
                    foreach (var version in theView.Value.appver)
                    {
                        avid2[avid1] = version.Value.avid;
                        appver1[avid1] = "V" + version.Key;

                        stapps.Version512 = appver1[avid1];
                    }
                    stapps.Version = appver1;

                    AppClass.STApps stunavail = new AppClass.STApps();
                    for (int i = 0; i < ilAssigned.Count; i++)
                    {
                        stunavail = (AppClass.STApps)ilAssigned[i];
                        // Names containing "menu app" are never removed.
                        if (stunavail.Name == stapps.Name && !stunavail.Name.ToLower().Contains("menu app"))
                        {
                            if (appClass.apps512Deleted.ContainsKey(stapps.Name))
                            {
                                foreach (var theAppView in appClass.apps512)
                                {
                                    if (theAppView.Key == stunavail.Name)
                                    {
                                        // An app is queued at most once, and only if it is on the
                                        // device. Without the ContainsKey check a second removal
                                        // would make Add throw.
                                        if (!appClass.apps512ForDeletion.ContainsKey(theAppView.Key) && appClass.apps512Existing.ContainsKey(theAppView.Key))
                                        {
                                            appClass.apps512ForDeletion.Add(theAppView.Key, theAppView.Value);
                                        }
                                    }
                                }
                                appClass.apps512Deleted.Remove(stapps.Name);
                            }
                        }
                    }
                }

                // From here apps512 and apps512Deleted refer to the same dictionary object.
                appClass.apps512 = appClass.apps512Deleted;

                try
                {
                    // Same sort-order scheme as in AddAssignedApps: menu app 1, J2534 the total
                    // count, others 2 upward.
                    int apx = 2;
                    foreach (var theView in appClass.apps512)
                    {
                        AppClass.STApps stapps = new AppClass.STApps();
                        stapps.Name = theView.Key;
                        stapps.trial = theView.Value.trial;
                        int avid3 = 0;
                        String[] appver3 = null;
                        foreach (var version in theView.Value.appver)
                        {
                            avid3++;
                        }

                        appver3 = new String[avid3];
                        int[] avid1 = new int[avid3];
                        avid3 = 0;

                        foreach (var version in theView.Value.appver)
                        {
                            avid1[avid3] = version.Value.avid;
                            appver3[avid3] = "V" + version.Key;
                            stapps.Version512 = appver3[avid3];
                        }
                        stapps.Version = appver3;
                        stapps.avid = avid1;
                        if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                        {
                            stapps.appNumber = theView.Value.appNumber;
                            stapps.AppSwName = theView.Value.AppSwName;
                        }
                        if (stapps.Name.ToLower().Contains("menu app"))
                        {
                            stapps.sortOrder = 1;
                        }
                        else if (stapps.Name.ToLower().Contains("j2534"))
                        {
                            stapps.sortOrder = appClass.apps512.Count();
                        }
                        else
                        {
                            stapps.sortOrder = apx;
                            apx++;
                        }
                        st.Add(stapps);
                    }
                    // No sort here, and ReflashBtn is left to the CheckApplicationsAreSelected
                    // call in btnRemove_Click.
                    lbxAssigned.ItemsSource = st;
                }
                catch (Exception exc)
                {
                    String sExc = exc.Message;
                }
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
        }

        /// <summary>
        /// Mirrors the assigned list's selection into the isSelectedForUpdate flags. Only the first
        /// added or removed item of each event is examined, and additions take precedence over
        /// removals in the same event.
        /// </summary>
        private void lbxAssigned_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (e.AddedItems.Count > 0)
                {
                    AppClass.STApps list = (AppClass.STApps)e.AddedItems[0];
                    // Picking the menu app flags every app for update and selects every row.
                    if (list.Name.ToLower().Contains("menu app"))
                    {
                        foreach (var theView in appClass.apps512)
                        {
                            theView.Value.isSelectedForUpdate = true;
                        }

                        for (int index = 0; index < lbxAssigned.Items.Count; index++)
                        {
                            if (!lbxAssigned.SelectedItems.Contains((AppClass.STApps)this.lbxAssigned.Items[index]))
                            {
                                // Each Add to SelectedItems raises this handler again for that
                                // row. Those nested calls take the non-menu branch and set a flag
                                // that is already true.
                                lbxAssigned.SelectedItems.Add((AppClass.STApps)this.lbxAssigned.Items[index]);
                            }
                        }
                    }
                    else
                    {
                        foreach (var theView in appClass.apps512)
                        {
                            if (list.Name == theView.Key)
                            {
                                theView.Value.isSelectedForUpdate = true;
                            }
                        }
                    }
                }
                else if (e.RemovedItems.Count > 0)
                {
                    // Deselection clears the flag of the first removed item only.
                    AppClass.STApps list = (AppClass.STApps)e.RemovedItems[0];
                    foreach (var theView in appClass.apps512)
                    {
                        if (list.Name == theView.Key)
                        {
                            theView.Value.isSelectedForUpdate = false;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                String sExc = exc.Message;
            }
        }

        private void advertImage1_IsMouseDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Switches the registration form to franchised mode. Entered contact and address fields
        /// are cleared, PAG countries reloaded, the PAG code and dealer box shown, and the town
        /// text box swapped for a combo box. Fixed margins lay out the fields in two columns.
        /// </summary>
        private void rbFranchise_Checked(object sender, RoutedEventArgs e)
        {
            appClass.isFranchised = true;
            this.ClearErrorLabels();
            this.cbxTownText.Items.Clear();
            this.cbxDealerText.Items.Clear();
            this.txtLine1Text.Text = string.Empty;
            this.txtLine2Text.Text = string.Empty;
            this.txtPAGCodeText.Text = string.Empty;
            this.txtCompanyNameText.Text = String.Empty;
            this.txtCountyText.Text = String.Empty;
            this.txtEmailText.Text = String.Empty;
            this.txtReEnterEmailText.Text = String.Empty;
            this.txtPostcodeText.Text = String.Empty;
            this.txtTelephoneText.Text = String.Empty;
            // Runs after the clearing above, so the country list is filled fresh for franchised
            // mode.
            this.AddPAGCountries();
            lblPAGCode.Visibility = Visibility.Visible;
            // Thickness takes left, top, right, bottom. Each text box sits one unit below its
            // label, e.g. a label at top 175 and its box at 176.
            lblName.Margin = new Thickness(8, 175, 0, 0);
            lblEmail.Margin = new Thickness(8, 200, 0, 0);
            lblReEnterEmail.Margin = new Thickness(8, 225, 0, 0);
            // The right column starts at 340 for labels and 450 for text boxes, and rows are 25
            // units apart from 100 down to 225.
            lblCompanyName.Margin = new Thickness(340, 100, 0, 175);
            lblTelephone.Margin = new Thickness(340, 225, 0, 0);
            lblPAGCode.Margin = new Thickness(8, 150, 0, 0);
            lblEmailWarn1.Margin = new Thickness(327, 193, 0, 0);
            lblEmailWarn2.Margin = new Thickness(327, 203, 0, 0);
            lblEmailWarn3.Margin = new Thickness(327, 229, 0, 0);
            lblEmailWarn4.Margin = new Thickness(327, 235, 0, 0);
            txtNameText.Margin = new Thickness(117, 176, 0, 0);
            txtEmailText.Margin = new Thickness(117, 201, 0, 0);
            txtReEnterEmailText.Margin = new Thickness(117, 226, 0, 0);
            txtCompanyNameText.Margin = new Thickness(450, 101, 0, 0);
            txtCompanyNameText.Visibility = Visibility.Visible;
            cbxDealerText.Visibility = Visibility.Visible;
            txtTelephoneText.Margin = new Thickness(450, 226, 0, 0);
            lblLine1.Margin = new Thickness(340, 125, 0, 0);
            lblLine2.Margin = new Thickness(340, 150, 0, 0);
            lblTown.Margin = new Thickness(8, 125, 0, 0);
            lblCounty.Margin = new Thickness(340, 175, 0, 0);
            lblPostcode.Margin = new Thickness(340, 200, 0, 0);
            lblCountry.Margin = new Thickness(8, 100, 27, 200);
            txtLine1Text.Margin = new Thickness(450, 126, 0, 0);
            txtLine2Text.Margin = new Thickness(450, 151, 0, 0);
            // Only one town input is visible at a time: the combo box in franchised mode.
            txtTownText.Visibility = Visibility.Collapsed;
            cbxTownText.Visibility = Visibility.Visible;
            txtCountyText.Margin = new Thickness(450, 176, 0, 0);
            txtPostcodeText.Margin = new Thickness(450, 201, 0, 0);
            cbxCountryText.Margin = new Thickness(117, 101, 0, 0);
            // The required-fields note goes to the lower right, below the last row of the right
            // column.
            lblRequiredFields.Margin = new Thickness(568, 242, 0, 0);
        }
    }
}
