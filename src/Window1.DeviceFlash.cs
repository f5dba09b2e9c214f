/*
 * Reflashes an attached device through DACommsWrapper and reports progress in the window.
 * Update512Text fetches text tables per language from _WebService and hex-decodes the first 200
 * characters of each lookup table. It then passes each payload to Flash through the shared fields
 * appClass.S19File and appClass.currentApplication. Every flash routine follows the same steps:
 * list the device, host-configure it, send the data, have the device review it, then reset the
 * device and clear isListDevicesOK and isDAVINAHostConfigureOK, so the next call rebuilds the
 * link. Status text and progress bars are updated by queuing work on the window's Dispatcher, and
 * two button handlers toggle device enable state and save a file.
 */
using SelteRio.Properties;
using DAWebServiceAWS;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Resources;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelteRio
{
    public partial class Window1 : Window, IProgressContext
    {
        #region Methods

        /// <summary>
        /// Runs up to four independent sections, each gated by a flag on appClass.text: menu text,
        /// application text, DTC text and live data text, in that order. Each section fetches a
        /// DataSet, keeps only the last row's columns, stores the payload in appClass.S19File and
        /// calls Flash, whose boolean result is not checked. An exception is caught inside its own
        /// section, so later sections still run. In this method only the live data section clears
        /// its own request flag.
        /// </summary>
        private void Update512Text(string language)
        {
            // Holds the S19Text column of the latest row read; Flash sees it only once it is
            // copied into appClass.S19File.
            string S19File = string.Empty;
            // Holds the S19Lookup column of the latest row, after its first 200 characters have
            // been hex-decoded.
            string lookup = string.Empty;
            string prefix = string.Empty;
            // For manufacturer "JLR" the prefix stays empty, so table names are bare, such as
            // "dtc". Any other manufacturer's name is prepended, so "X" gives "Xdtc". Only the DTC
            // and live data queries use the prefix; the menu and app queries do not.
            if (appClass.manufacturer != "JLR")
            {
                prefix = appClass.manufacturer;
            }
            if (appClass.text.isMenuTextUpdateReq)
            {
                // With isMenuApplication false, Flash skips _S19ReFlash and the 21-second update
                // wait after verification. Nothing in this method sets it true again, so later
                // flashes in this run skip them as well.
                appClass.isMenuApplication = false;
                // currentApplication is shown in the transferring and verifying messages, and
                // Flash words its messages differently when the name contains "text".
                appClass.currentApplication = "menu text";
                // Cleared before the fetch, so a fetch that throws leaves no stale payload in the
                // shared field.
                appClass.S19File = string.Empty;
                try
                {
                    DataView dataView = null;
                    DataTable dataTable = null;
                    // The language is passed through as given, and the table name "menu" gets no
                    // manufacturer prefix.
                    DataSet textS19Data = _WebService.GetTextS19Data("menu", language);
                    if (textS19Data != null)
                    {
                        // Tables[0] throws if the DataSet has no tables; the catch below then
                        // skips this section's flash.
                        dataTable = textS19Data.Tables[0];
                    }
                    if (dataTable != null)
                    {
                        dataView = dataTable.DefaultView;
                    }
                    if (dataView != null)
                    {
                        // Every row overwrites S19File, so with several rows only the last row's
                        // S19Text is flashed. With no rows S19File stays empty and Flash is still
                        // called with an empty payload.
                        foreach (DataRowView item in dataView)
                        {
                            S19File = item["S19Text"].ToString();
                        }
                    }
                    appClass.S19File = S19File;
                    // Passed as s19Type.Text, so Flash chooses SendS19Text(FirmwareName) for the
                    // transfer.
                    Flash(s19Type.Text);
                }
                catch (Exception ex)
                {
                    // The message is captured but not shown anywhere, so a failure here is silent
                    // and the next section proceeds.
                    string message = ex.Message;
                }
            }
            if (appClass.text.isAppTextUpdateReq)
            {
                appClass.currentApplication = "application text";
                appClass.S19File = string.Empty;
                // Cleared so that an empty result does not flash the previous section's table.
                S19File = string.Empty;
                lookup = string.Empty;
                try
                {
                    DataView dataView = null;
                    DataTable dataTable = null;
                    // Each row must carry both the S19Text and S19Lookup columns; a missing column
                    // throws, and both flashes of this section are skipped.
                    DataSet textS19Data = _WebService.GetTextS19Data("app", language);
                    if (textS19Data != null)
                    {
                        dataTable = textS19Data.Tables[0];
                    }
                    if (dataTable != null)
                    {
                        dataView = dataTable.DefaultView;
                    }
                    if (dataView != null)
                    {
                        foreach (DataRowView item in dataView)
                        {
                            S19File = item["S19Text"].ToString();
                            lookup = item["S19Lookup"].ToString();
                            // The first 200 characters of the lookup are hex pairs that
                            // HexToString turns into 100 characters; the rest is kept as it is. A
                            // 250-character lookup becomes 100 decoded characters plus the last
                            // 50, 150 in all. A lookup shorter than 200 characters makes Substring
                            // throw, and the catch skips both flashes. A lookup of exactly 200
                            // characters leaves an empty remainder.
                            string s19FirstTwoHundred = lookup.Substring(0, 200);
                            string s19Remainder = lookup.Substring(200, lookup.Length - 200);
                            s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                            lookup = s19FirstTwoHundred + s19Remainder;
                        }
                    }
                    // The text table is flashed first. Then the decoded lookup is flashed under
                    // the name "application text data". That is two full Flash cycles, each ending
                    // in a device reset.
                    appClass.S19File = S19File;
                    Flash(s19Type.Text);
                    appClass.currentApplication += " data";
                    appClass.S19File = lookup;
                    // s19Type.Lookup makes Flash send through SendS19PartBinary.
                    Flash(s19Type.Lookup);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                }
            }
            if (appClass.text.isDTCTextUpdateReq)
            {
                // With the bound of 1 the body runs once, with i = 0, which gives the label "DTC
                // text" and the table prefix + "dtc".
                for (int i = 0; i < 1; i++)
                {
                    // The same index picks the label here and the table name on the fetch line, so
                    // the two stay paired.
                    switch (i)
                    {
                        case 0:
                            appClass.currentApplication = "DTC text";
                            break;
                        case 1:
                            if (appClass.manufacturer == "JLR")
                            {
                                appClass.currentApplication = "DTC type text";
                            }
                            else
                            {
                                i = 2;
                                appClass.currentApplication = "ECU text";
                            }
                            break;
                        case 2:
                            appClass.currentApplication = "ECU text";
                            break;
                    }
                    appClass.S19File = string.Empty;
                    S19File = string.Empty;
                    lookup = string.Empty;
                    try
                    {
                        DataView dataView = null;
                        DataTable dataTable = null;
                        DataSet dataSet = null;
                        // The table name follows i. At i = 0 it is prefix + "dtc", which is plain
                        // "dtc" when the manufacturer is JLR.
                        dataSet = ((i == 0) ? _WebService.GetTextS19Data(prefix + "dtc", language) : ((i != 1) ? _WebService.GetTextS19Data(prefix + "ecu", language) : _WebService.GetTextS19Data(prefix + "dtctype", language)));
                        if (dataSet != null)
                        {
                            dataTable = dataSet.Tables[0];
                        }
                        if (dataTable != null)
                        {
                            dataView = dataTable.DefaultView;
                        }
                        if (dataView != null)
                        {
                            foreach (DataRowView item in dataView)
                            {
                                S19File = item["S19Text"].ToString();
                                lookup = item["S19Lookup"].ToString();
                                // The same decoding as in the application section: 200 hex digits
                                // become 100 characters, and a lookup shorter than 200 characters
                                // throws into the catch.
                                string s19FirstTwoHundred = lookup.Substring(0, 200);
                                string s19Remainder = lookup.Substring(200, lookup.Length - 200);
                                s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                                lookup = s19FirstTwoHundred + s19Remainder;
                            }
                        }
                        appClass.S19File = S19File;
                        Flash(s19Type.Text);
                        // S19File is set before the name is extended here, unlike the application
                        // section. Both fields are set before Flash runs, so the call sees "DTC
                        // text data" and the decoded lookup either way.
                        appClass.S19File = lookup;
                        appClass.currentApplication += " data";
                        Flash(s19Type.Lookup);
                    }
                    catch (Exception ex)
                    {
                        // Swallowed like the other sections, so the live data section still gets
                        // its chance.
                        string message = ex.Message;
                    }
                }
            }
            // When live data is not requested the method ends here. The other sections' flags are
            // left as they were.
            if (!appClass.text.isLiveDataTextUpdateReq)
            {
                return;
            }
            appClass.currentApplication = "live data text";
            // S19File is cleared, but the live data section only ever flashes the lookup.
            appClass.S19File = string.Empty;
            lookup = string.Empty;
            try
            {
                DataView dataView = null;
                DataTable dataTable = null;
                DataSet dataSet = null;
                // The language read by Get512LanguageFromReg is preferred over the caller's
                // language, but only if the service has a livedata table for it. For "english" no
                // probe is made, and the caller's language is used as given.
                string regLanguage = Get512LanguageFromReg().ToLower();
                if (regLanguage != "english")
                {
                    dataSet = _WebService.GetTextS19Data(prefix + "livedata", regLanguage);
                    if (dataSet != null)
                    {
                        dataTable = dataSet.Tables[0];
                    }
                    if (dataTable != null)
                    {
                        dataView = dataTable.DefaultView;
                    }
                    if (dataView != null)
                    {
                        // The loop only tests whether the probe returned any row. One or more rows
                        // switch language to regLanguage, and zero rows keep the argument. For
                        // example, regLanguage "german" with no rows falls back to the caller's
                        // language.
                        foreach (DataRowView item in dataView)
                        {
                            language = regLanguage;
                        }
                    }
                }
                // Reset so that a null DataSet on the second fetch does not reuse the probe's
                // view.
                dataView = null;
                dataTable = null;
                // A second query runs even when the probe succeeded, fetching the chosen
                // language's table again to read its lookup.
                dataSet = _WebService.GetTextS19Data(prefix + "livedata", language);
                if (dataSet != null)
                {
                    dataTable = dataSet.Tables[0];
                }
                if (dataTable != null)
                {
                    dataView = dataTable.DefaultView;
                }
                if (dataView != null)
                {
                    foreach (DataRowView item in dataView)
                    {
                        // Only S19Lookup is read here, so live data is flashed once, as a Lookup,
                        // with no text table before it.
                        lookup = item["S19Lookup"].ToString();
                        string s19FirstTwoHundred = lookup.Substring(0, 200);
                        string s19Remainder = lookup.Substring(200, lookup.Length - 200);
                        s19FirstTwoHundred = HexToString(s19FirstTwoHundred);
                        lookup = s19FirstTwoHundred + s19Remainder;
                    }
                }
                // The name becomes "live data text data" for the status messages.
                appClass.currentApplication += " data";
                appClass.S19File = lookup;
                Flash(s19Type.Lookup);
                // Cleared whatever Flash returned, including when no rows were found. It is
                // skipped only when something threw, which leaves the flag set for a later call.
                appClass.text.isLiveDataTextUpdateReq = false;
            }
            catch (Exception ex)
            {
                // Swallowed; isLiveDataTextUpdateReq stays true on this path.
                string message = ex.Message;
            }
        }

        /// <summary>
        /// Converts a string of two-digit hex pairs into characters, one per pair, with each pair
        /// read as a code point from 0 to 255. "4142" gives "AB", so 200 hex digits give 100
        /// characters, and an empty input returns an empty string. An odd length makes the last
        /// Substring(i, 2) throw ArgumentOutOfRangeException, and a non-hex pair makes
        /// Convert.ToInt32 throw FormatException. Both exceptions propagate to the caller's catch.
        /// </summary>
        private string HexToString(string hexString)
        {
            string text = string.Empty;
            for (int i = 0; i < hexString.Length; i++)
            {
                int utf = Convert.ToInt32(hexString.Substring(i, 2), 16);
                text += char.ConvertFromUtf32(utf);
                // This extra increment, together with the loop's own, steps i by 2, so it always
                // lands on the first digit of a pair.
                i++;
            }
            return text;
        }

        /// <summary>
        /// Resets the device if the host is configured, then rebuilds the connection from scratch:
        /// first it lists devices, then it host-configures. Returns true only if both steps
        /// succeed. Flash calls it right after a full erase and returns at once if it fails.
        /// </summary>
        private bool ResetReconnectDevice()
        {
            bool result = false;
            try
            {
                if (appClass.isDAVINAHostConfigureOK)
                {
                    // Waits a second before the reset when the host link is up. With no host
                    // configuration, no reset command is sent.
                    Thread.Sleep(1000);
                    DACommsWrapper._ResetDevice();
                }
                // Cleared unconditionally, so the configure loop below always runs, even if the
                // flag was set on entry.
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
                Thread.Sleep(1000);
                int listTries = 0;
                // Polls _ListDevices up to 250 times, 250 ms apart, until it returns 1. That is at
                // most about 62.5 seconds of sleeping before giving up with result false.
                while (listTries < 250)
                {
                    if (DACommsWrapper._ListDevices() == 1u)
                    {
                        appClass.isListDevicesOK = true;
                        result = true;
                        break;
                    }
                    listTries++;
                    Thread.Sleep(250);
                }
                if (result)
                {
                    // Reset so that result ends true only if host configuration also succeeds.
                    result = false;
                    int configureTries = 0;
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        // Up to 5 _HostConfigure(0) attempts, 250 ms apart, where a return of 0
                        // counts as success. Five failures leave result false after about 1.25
                        // seconds of sleeping.
                        while (configureTries < 5)
                        {
                            if (DACommsWrapper._HostConfigure(0u) == 0)
                            {
                                result = true;
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }
                            configureTries++;
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every call that can throw runs while result is false, so any exception returns
                // false.
                string message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Flashes a part-binary lookup through SendS19PlatformXMLPartBinary. When isHomeTab is
        /// true, no info-window text is written and only progressBarHome is filled. Other flash
        /// types leave sent false and are reported as failed.
        /// </summary>
        private bool FlashPDIPlus(s19Type flashType, bool isHomeTab)
        {
            // Starts true so that a device already listed skips the listing loop and still reaches
            // the configure step.
            bool result = true;
            try
            {
                if (!appClass.is512Disconnected)
                {
                    if (!appClass.isListDevicesOK)
                    {
                        // Listing runs only when isListDevicesOK is false, with up to 250 tries
                        // 250 ms apart. A final failed try leaves result false, which skips the
                        // configure block.
                        for (int i = 0; i < 250; i++)
                        {
                            if (DACommsWrapper._ListDevices() == 1u)
                            {
                                appClass.isListDevicesOK = true;
                                result = true;
                                break;
                            }
                            appClass.isListDevicesOK = false;
                            result = false;
                            Thread.Sleep(250);
                        }
                    }
                    // After this block a true result implies isDAVINAHostConfigureOK is true,
                    // because result is set true only together with the flag or when the flag was
                    // already set.
                    if (result)
                    {
                        result = false;
                        int configureTries = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (configureTries < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                configureTries++;
                                Thread.Sleep(250);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    // The transfer depends on the configuration flag, not on result. Every failure
                    // inside this branch sets result false explicitly.
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        int reply = 0;
                        // reply is always 0 here, so this only repeats the configured check.
                        if (reply == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                // Messages are built from localised resources fetched through
                                // res_man with culture cul, placed around the current application
                                // name.
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool sent = false;
                            if (flashType == s19Type.Lookup)
                            {
                                // Only s19Type.Lookup is sent. isHomeTab is passed on to the send,
                                // and any other type leaves sent false and falls to the failure
                                // branch.
                                sent = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (sent)
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    if (appClass.currentApplication.Contains("text"))
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                    }
                                }
                                // Asked right after the verifying message. A return of 0 counts as
                                // a successful review, and anything else as a failure.
                                reply = DACommsWrapper._S19FlashReview();
                                if (reply == 0)
                                {
                                    // Menu applications also need _S19ReFlash to return 0; reply
                                    // carries its result into the check below.
                                    if (appClass.isMenuApplication)
                                    {
                                        reply = DACommsWrapper._S19ReFlash();
                                    }
                                    if (reply == 0)
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                    }
                                    else
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                        }
                                        result = false;
                                    }
                                    // The bar is filled once the review passes, even if
                                    // _S19ReFlash then failed, so a full bar alone does not mean
                                    // success.
                                    if (isHomeTab)
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBarHome.Value = progressBarHome.Maximum;
                                        }, null);
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBar1.Value = progressBar1.Maximum;
                                        }, null);
                                    }
                                }
                                else
                                {
                                    if (!isHomeTab)
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                    }
                                    result = false;
                                }
                            }
                            else
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                }
                                result = false;
                            }
                        }
                        else
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                            result = false;
                        }
                    }
                    else if (appClass.isConnected && !isHomeTab)
                    {
                        // Reached with the host not configured, where result is already false. The
                        // message is skipped on the home tab or when appClass.isConnected is
                        // false.
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    if (!isHomeTab)
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                    }
                    // A disconnected device is not contacted before this point, but the reset
                    // block below still runs.
                    result = false;
                }
                try
                {
                    // Runs on every path that does not throw. It waits 5 s, resets the device,
                    // clears both link flags and waits 5 s more. So each call takes at least 10
                    // seconds, and the next flash must list and configure again.
                    Thread.Sleep(5000);
                    DACommsWrapper._ResetDevice();
                    appClass.isDAVINAHostConfigureOK = false;
                    appClass.isListDevicesOK = false;
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    // A failure in the reset turns even a successful flash into false.
                    result = false;
                    string message = ex.Message;
                }
            }
            catch (Exception)
            {
                // Any other exception fails the flash. The reset block is skipped if the throw
                // happened before it.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Runs the same sequence as FlashPDIPlus. It lists and host-configures the device if
        /// needed, sends only s19Type.Lookup through SendS19PlatformXMLPartBinary, requires
        /// _S19FlashReview to return 0 (and _S19ReFlash too for menu applications), and ends with a
        /// device reset. When isHomeTab is true no info-window text is written, and progressBarHome
        /// is filled instead of progressBar1. Returns true only when listing, configuring, sending,
        /// review, any reflash and the final reset all succeed.
        /// </summary>
        private bool FlashAirCompressorReplacement(s19Type flashType, bool isHomeTab)
        {
            bool result = true;
            try
            {
                if (!appClass.is512Disconnected)
                {
                    // Skipped when a device is already listed, in which case result stays true
                    // from initialisation.
                    if (!appClass.isListDevicesOK)
                    {
                        for (int i = 0; i < 250; i++)
                        {
                            if (DACommsWrapper._ListDevices() == 1u)
                            {
                                appClass.isListDevicesOK = true;
                                result = true;
                                break;
                            }
                            appClass.isListDevicesOK = false;
                            result = false;
                            Thread.Sleep(250);
                        }
                    }
                    if (result)
                    {
                        result = false;
                        int configureTries = 0;
                        // An already configured host skips _HostConfigure and sets result true
                        // directly.
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (configureTries < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                configureTries++;
                                Thread.Sleep(250);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        int reply = 0;
                        if (reply == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool sent = false;
                            if (flashType == s19Type.Lookup)
                            {
                                // Any flash type other than Lookup leaves sent false and is
                                // reported as failed.
                                sent = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (sent)
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    if (appClass.currentApplication.Contains("text"))
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                    }
                                }
                                reply = DACommsWrapper._S19FlashReview();
                                if (reply == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        reply = DACommsWrapper._S19ReFlash();
                                    }
                                    if (reply == 0)
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                    }
                                    else
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                        }
                                        result = false;
                                    }
                                    // Filled after a passing review even if the reflash failed;
                                    // result, not the bar, carries the outcome.
                                    if (isHomeTab)
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBarHome.Value = progressBarHome.Maximum;
                                        }, null);
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBar1.Value = progressBar1.Maximum;
                                        }, null);
                                    }
                                }
                                else
                                {
                                    if (!isHomeTab)
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                    }
                                    result = false;
                                }
                            }
                            else
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                }
                                result = false;
                            }
                        }
                        else
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                            result = false;
                        }
                    }
                    else if (appClass.isConnected && !isHomeTab)
                    {
                        // result is already false here, because a true result would have meant a
                        // configured host.
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    if (!isHomeTab)
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                    }
                    result = false;
                }
                try
                {
                    // A fixed 10-second reset closes every non-throwing call and clears both link
                    // flags for the next one.
                    Thread.Sleep(5000);
                    DACommsWrapper._ResetDevice();
                    appClass.isDAVINAHostConfigureOK = false;
                    appClass.isListDevicesOK = false;
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    result = false;
                    string message = ex.Message;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Runs the same list, configure, send, review and reset sequence, sending a Lookup through
        /// SendS19PlatformXMLPartBinary. Other flash types fail. The isHomeTab flag suppresses
        /// info-window messages and selects progressBarHome over progressBar1. The boolean result
        /// is false after any failed step or exception, including a failed final reset.
        /// </summary>
        private bool FlashPlatformXML(s19Type flashType, bool isHomeTab)
        {
            bool result = true;
            try
            {
                if (!appClass.is512Disconnected)
                {
                    if (!appClass.isListDevicesOK)
                    {
                        // Up to 250 listing attempts 250 ms apart, about 62.5 seconds at most, run
                        // only when the device is not yet marked as listed.
                        for (int i = 0; i < 250; i++)
                        {
                            if (DACommsWrapper._ListDevices() == 1u)
                            {
                                appClass.isListDevicesOK = true;
                                result = true;
                                break;
                            }
                            appClass.isListDevicesOK = false;
                            result = false;
                            Thread.Sleep(250);
                        }
                    }
                    if (result)
                    {
                        result = false;
                        int configureTries = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (configureTries < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                configureTries++;
                                Thread.Sleep(250);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        int reply = 0;
                        if (reply == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool sent = false;
                            if (flashType == s19Type.Lookup)
                            {
                                // The home-tab choice is passed on to the send.
                                sent = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (sent)
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    if (appClass.currentApplication.Contains("text"))
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                    }
                                }
                                reply = DACommsWrapper._S19FlashReview();
                                if (reply == 0)
                                {
                                    // _S19ReFlash runs only for menu applications; otherwise the
                                    // review's 0 is final.
                                    if (appClass.isMenuApplication)
                                    {
                                        reply = DACommsWrapper._S19ReFlash();
                                    }
                                    if (reply == 0)
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                    }
                                    else
                                    {
                                        if (!isHomeTab)
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                        }
                                        result = false;
                                    }
                                    // Progress updates are queued on the Dispatcher at Background
                                    // priority, so they can appear after status text queued at
                                    // Send priority.
                                    if (isHomeTab)
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBarHome.Value = progressBarHome.Maximum;
                                        }, null);
                                    }
                                    else
                                    {
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBar1.Value = progressBar1.Maximum;
                                        }, null);
                                    }
                                }
                                else
                                {
                                    if (!isHomeTab)
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                    }
                                    result = false;
                                }
                            }
                            else
                            {
                                if (!isHomeTab)
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                }
                                result = false;
                            }
                        }
                        else
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                            result = false;
                        }
                    }
                    else if (appClass.isConnected && !isHomeTab)
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    if (!isHomeTab)
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                    }
                    result = false;
                }
                try
                {
                    // Each call ends with a device reset between two 5-second waits, clearing
                    // isDAVINAHostConfigureOK and isListDevicesOK.
                    Thread.Sleep(5000);
                    DACommsWrapper._ResetDevice();
                    appClass.isDAVINAHostConfigureOK = false;
                    appClass.isListDevicesOK = false;
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    result = false;
                    string message = ex.Message;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The general flash path used by Update512Text, always writing to the info window and
        /// progressBar1. It makes sure the device is listed and host-configured, runs a full erase
        /// first when one is pending, then sends appClass data according to flashType. It checks
        /// the result with _S19FlashReview and, for menu applications, with _S19ReFlash followed by
        /// a 21-second wait and a device reset. Unless the reconnect after an erase fails, it ends
        /// by resetting the device and clearing both link flags.
        /// </summary>
        private bool Flash(s19Type flashType)
        {
            bool result = true;
            try
            {
                if (!appClass.is512Disconnected)
                {
                    if (!appClass.isListDevicesOK)
                    {
                        for (int i = 0; i < 250; i++)
                        {
                            if (DACommsWrapper._ListDevices() == 1u)
                            {
                                appClass.isListDevicesOK = true;
                                result = true;
                                break;
                            }
                            appClass.isListDevicesOK = false;
                            result = false;
                            Thread.Sleep(250);
                        }
                    }
                    if (result)
                    {
                        result = false;
                        int configureTries = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (configureTries < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                configureTries++;
                                Thread.Sleep(250);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        int reply = 0;
                        // The flag is cleared before erasing, so an erase that fails is not
                        // repeated by a later call.
                        if (appClass.isErase512Required)
                        {
                            appClass.isErase512Required = false;
                            UpdateInfoWindowText(res_man.GetString("TXT_CLEARING_DEVICE_TABLE", cul));
                            // The bar spins indeterminately during _FlashFullErase, which reports
                            // no progress here.
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                            {
                                progressBar1.IsIndeterminate = true;
                            }, null);
                            reply = DACommsWrapper._FlashFullErase();
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                            {
                                progressBar1.IsIndeterminate = false;
                            }, null);
                            // A non-zero erase result prints no failure text. It falls through to
                            // the reply check below and is reported as TXT_FAILED.
                            if (reply == 0)
                            {
                                UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                            }
                            // After the erase the link is rebuilt through ResetReconnectDevice. If
                            // that fails, the method returns at once and skips the trailing
                            // 10-second reset block.
                            result = ResetReconnectDevice();
                            if (!result)
                            {
                                return result;
                            }
                        }
                        // reply can be nonzero here only when the erase returned nonzero.
                        if (reply == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            // Text payloads use the plain "please wait" suffix, and other payloads
                            // use the software wait text.
                            if (appClass.currentApplication.Contains("text"))
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                            }
                            bool sent = false;
                            // Each type has its own sender, all given FirmwareName. A type
                            // matching none of the three leaves sent false and is reported as
                            // failed.
                            if (flashType == s19Type.s19)
                            {
                                sent = SendS19(FirmwareName);
                                // A menu s19 send outside the advanced form marks the device for a
                                // full erase, which the next Flash call performs before its own
                                // transfer. ToLower makes "Menu" and "MENU" match as well.
                                if (appClass.currentApplication.ToLower().Contains("menu") && !appClass.isAdvanced512Form)
                                {
                                    appClass.isErase512Required = true;
                                }
                            }
                            else if (flashType == s19Type.Lookup)
                            {
                                sent = SendS19PartBinary(FirmwareName);
                            }
                            else if (flashType == s19Type.Text)
                            {
                                sent = SendS19Text(FirmwareName);
                            }
                            if (sent)
                            {
                                UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                if (appClass.currentApplication.Contains("text"))
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                }
                                else
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_VERIFYING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                }
                                // Review runs only after a successful send; a return of 0 counts
                                // as passed.
                                reply = DACommsWrapper._S19FlashReview();
                                if (reply == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        // For menu applications the reflash result replaces reply,
                                        // so the OK or FAILED line below reports the reflash.
                                        reply = DACommsWrapper._S19ReFlash();
                                    }
                                    if (reply == 0)
                                    {
                                        UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                        result = false;
                                    }
                                    // Only menu applications whose reflash returned 0 get the
                                    // timed update phase.
                                    if (appClass.isMenuApplication && reply == 0)
                                    {
                                        if (appClass.currentApplication.Contains("text"))
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                        }
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            // The bar is rescaled to 20 steps for the one-second
                                            // ticks of the wait below.
                                            progressBar1.Value = 0.0;
                                            progressBar1.Maximum = 20.0;
                                        }, null);
                                        // The condition ticks > 20 means 21 one-second ticks, about
                                        // 21 s, against a maximum of 20. The value may go past 20,
                                        // but WPF clamps it to Maximum.
                                        int ticks = 0;
                                        while (true)
                                        {
                                            if (ticks > 20)
                                            {
                                                break;
                                            }
                                            Thread.Sleep(1000);
                                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                            {
                                                progressBar1.Value += 1.0;
                                            }, null);
                                            ticks++;
                                        }
                                        if (appClass.isMenuApplication)
                                        {
                                            // After the wait the device is reset and given 2
                                            // seconds before OK is shown. The trailing block then
                                            // resets it once more.
                                            DACommsWrapper._ResetDevice();
                                            Thread.Sleep(2000);
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                    }
                                    // Filled whenever the review passed, including when the
                                    // reflash failed.
                                    Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                    {
                                        progressBar1.Value = progressBar1.Maximum;
                                    }, null);
                                }
                                else
                                {
                                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                    result = false;
                                }
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                result = false;
                            }
                        }
                        else
                        {
                            UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            result = false;
                        }
                    }
                    else if (appClass.isConnected)
                    {
                        // result is already false on this path, and nothing is printed when
                        // appClass.isConnected is false.
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    // A disconnected device is not contacted before this point, but the trailing
                    // reset still runs.
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                    result = false;
                }
                try
                {
                    // Both link flags are cleared after the reset, so the next Flash call has to
                    // list and host-configure again.
                    Thread.Sleep(5000);
                    DACommsWrapper._ResetDevice();
                    appClass.isDAVINAHostConfigureOK = false;
                    appClass.isListDevicesOK = false;
                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    // A throwing reset turns even a successful flash into false.
                    result = false;
                    string message = ex.Message;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Toggles the device between enabled and disabled, using the button label as its state;
        /// the label names the next action. DoIP is chosen when appClass.isRNDIS is set and the
        /// part number is one of three listed values. The DoIP path wraps the toggle in
        /// appClass.winSCP.Connect and Disconnect and calls EnableDisableDoIP. Otherwise Enable or
        /// Disable is called directly.
        /// </summary>
        private void btnEna_Click(object sender, RoutedEventArgs e)
        {
            bool isDoIP = false;
            if (appClass.isRNDIS && (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0338" || appClass.PartNumber == "DAPN0330"))
            {
                isDoIP = true;
            }
            if (isDoIP)
            {
                appClass.winSCP.Connect();
            }
            // On the first click there is no label yet, so the device is enabled without a status
            // message and the label becomes "Disable".
            if (btnEna.Content == null)
            {
                if (isDoIP)
                {
                    EnableDisableDoIP(true);
                }
                else
                {
                    Enable();
                }
                btnEna.Content = "Disable";
            }
            else if (btnEna.Content.ToString() == "Enable")
            {
                if (isDoIP)
                {
                    EnableDisableDoIP(true);
                }
                else
                {
                    Enable();
                }
                UpdateInfoWindowText("Device enabled\r\n");
                btnEna.Content = "Disable";
            }
            else if (btnEna.Content.ToString() == "Disable")
            {
                if (isDoIP)
                {
                    EnableDisableDoIP(false);
                }
                else
                {
                    Disable();
                }
                UpdateInfoWindowText("Device disabled\r\n");
                btnEna.Content = "Enable";
            }
            // Disconnect follows whatever the label was. If the label was neither "Enable" nor
            // "Disable", only the connect and disconnect happened.
            if (isDoIP)
            {
                appClass.winSCP.Disconnect();
            }
        }

        /// <summary>
        /// Asks for a save location and writes the buffer to it. GetValueOrDefault treats a null or
        /// false dialog result as a cancel, so the method returns without creating a file.
        /// </summary>
        private void btnDownloadApp_Click(object sender, RoutedEventArgs e)
        {
            byte[] buffer = new byte[1024];
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            bool? dialogResult = saveFileDialog.ShowDialog();
            if (dialogResult.GetValueOrDefault())
            {
                string fileName = saveFileDialog.FileName;
            }
            if (!dialogResult.GetValueOrDefault())
            {
                return;
            }
            // File.CreateText creates the file or overwrites an existing one.
            using (StreamWriter streamWriter = File.CreateText(saveFileDialog.FileName))
            {
                streamWriter.Write(buffer);
            }
        }

        /// <summary>
        /// Appends text to textBox1 from any thread by queuing it on the window's Dispatcher at
        /// Send, the highest priority, so log lines run ahead of pending Background-priority
        /// progress updates. BeginInvoke returns without waiting, so the text may appear after the
        /// caller has moved on. Items queued at the same priority keep their order, so an OK or
        /// FAILED line follows the transferring line it answers.
        /// </summary>
        private void UpdateInfoWindowText(string Text)
        {
            base.Dispatcher.BeginInvoke(DispatcherPriority.Send, (SendOrPostCallback)delegate
            {
                textBox1.AppendText(Text);
                textBox1.ScrollToEnd();
            }, null);
        }

        /// <summary>
        /// Queued at Background priority, so it can run after text that UpdateInfoWindowText queues
        /// later at Send priority. Setting Foreground recolours the whole TextBox, not only the
        /// text just appended.
        /// </summary>
        private void UpdateInfoWindowTextWithColour(string Text, Brush Colour)
        {
            base.Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
            {
                textBox1.AppendText(Text);
                textBox1.ScrollToEnd();
                textBox1.Foreground = Colour;
            }, null);
        }

        #endregion
    }
}
