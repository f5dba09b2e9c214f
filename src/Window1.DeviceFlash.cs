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
        /// Fetches each text table that is flagged for update and flashes it in a fixed order:
        /// menu, application, DTC, live data. A failure in one section is swallowed by its catch,
        /// so later sections still run.
        /// </summary>
        private void Update512Text(string language)
        {
            string S19File = string.Empty;
            string text = string.Empty;
            string text2 = string.Empty;
            // For JLR the table keys carry no prefix, e.g. "dtc". For any other manufacturer the
            // name is put in front, e.g. "Xdtc" for manufacturer "X".
            if (appClass.manufacturer != "JLR")
            {
                text2 = appClass.manufacturer;
            }
            if (appClass.text.isMenuTextUpdateReq)
            {
                // Clears the menu flag so that Flash skips the _S19ReFlash and reset steps meant
                // for the menu application when it writes these text tables.
                appClass.isMenuApplication = false;
                appClass.currentApplication = "menu text";
                appClass.S19File = string.Empty;
                try
                {
                    DataView dataView = null;
                    DataTable dataTable = null;
                    DataSet textS19Data = _WebService.GetTextS19Data("menu", language);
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
                        // Only the last row's S19Text is kept. An empty result leaves S19File
                        // empty, but Flash still runs with it.
                        foreach (DataRowView item in dataView)
                        {
                            S19File = item["S19Text"].ToString();
                        }
                    }
                    appClass.S19File = S19File;
                    Flash(s19Type.Text);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                }
            }
            if (appClass.text.isAppTextUpdateReq)
            {
                appClass.currentApplication = "application text";
                appClass.S19File = string.Empty;
                // Cleared so that an empty result does not flash the previous section's table.
                S19File = string.Empty;
                text = string.Empty;
                try
                {
                    DataView dataView2 = null;
                    DataTable dataTable2 = null;
                    DataSet textS19Data2 = _WebService.GetTextS19Data("app", language);
                    if (textS19Data2 != null)
                    {
                        dataTable2 = textS19Data2.Tables[0];
                    }
                    if (dataTable2 != null)
                    {
                        dataView2 = dataTable2.DefaultView;
                    }
                    if (dataView2 != null)
                    {
                        foreach (DataRowView item2 in dataView2)
                        {
                            S19File = item2["S19Text"].ToString();
                            text = item2["S19Lookup"].ToString();
                            // The first 200 characters of the lookup are hex-encoded and become
                            // 100 characters after HexToString; the rest is used as is. A lookup
                            // shorter than 200 characters throws, and the catch skips both flashes
                            // for this table.
                            string valueNoSpace = text.Substring(0, 200);
                            // Takes everything after the 200-character hex prefix unchanged, so
                            // the result is the decoded 100 characters followed by this tail.
                            string text3 = text.Substring(200, text.Length - 200);
                            valueNoSpace = HexToString(valueNoSpace);
                            text = valueNoSpace + text3;
                        }
                    }
                    appClass.S19File = S19File;
                    Flash(s19Type.Text);
                    // The table text is flashed first, then its lookup as part-binary. The " data"
                    // suffix changes only the progress label for the second transfer.
                    appClass.currentApplication += " data";
                    appClass.S19File = text;
                    Flash(s19Type.Lookup);
                }
                catch (Exception ex2)
                {
                    string message2 = ex2.Message;
                }
            }
            if (appClass.text.isDTCTextUpdateReq)
            {
                // The bound of 1 means only case 0, "DTC text", runs. The dtctype and ecu branches
                // in the switch and in the service call below are never reached while the bound
                // stays at 1.
                for (int i = 0; i < 1; i++)
                {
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
                                // Setting i to 2 makes a non-JLR manufacturer fetch "ecu" instead
                                // of "dtctype". The loop's i++ then takes i to 3, so case 2 is not
                                // run again afterwards.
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
                    text = string.Empty;
                    try
                    {
                        DataView dataView3 = null;
                        DataTable dataTable3 = null;
                        DataSet dataSet = null;
                        // Key by index: 0 gives "dtc", 1 gives "dtctype", 2 or more gives "ecu",
                        // each with the manufacturer prefix.
                        dataSet = ((i == 0) ? _WebService.GetTextS19Data(text2 + "dtc", language) : ((i != 1) ? _WebService.GetTextS19Data(text2 + "ecu", language) : _WebService.GetTextS19Data(text2 + "dtctype", language)));
                        if (dataSet != null)
                        {
                            dataTable3 = dataSet.Tables[0];
                        }
                        if (dataTable3 != null)
                        {
                            dataView3 = dataTable3.DefaultView;
                        }
                        if (dataView3 != null)
                        {
                            foreach (DataRowView item3 in dataView3)
                            {
                                S19File = item3["S19Text"].ToString();
                                text = item3["S19Lookup"].ToString();
                                string valueNoSpace2 = text.Substring(0, 200);
                                string text4 = text.Substring(200, text.Length - 200);
                                valueNoSpace2 = HexToString(valueNoSpace2);
                                text = valueNoSpace2 + text4;
                            }
                        }
                        appClass.S19File = S19File;
                        Flash(s19Type.Text);
                        appClass.S19File = text;
                        appClass.currentApplication += " data";
                        Flash(s19Type.Lookup);
                    }
                    catch (Exception ex3)
                    {
                        string message3 = ex3.Message;
                    }
                }
            }
            if (!appClass.text.isLiveDataTextUpdateReq)
            {
                return;
            }
            appClass.currentApplication = "live data text";
            appClass.S19File = string.Empty;
            text = string.Empty;
            try
            {
                DataView dataView4 = null;
                DataTable dataTable4 = null;
                DataSet dataSet2 = null;
                // Checks whether live data exists in the language stored in the registry. If that
                // query returns at least one row, that language replaces the passed-in one;
                // English and an empty result keep the argument.
                string text5 = Get512LanguageFromReg().ToString().ToLower();
                if (text5 != "english")
                {
                    dataSet2 = _WebService.GetTextS19Data(text2 + "livedata", text5);
                    if (dataSet2 != null)
                    {
                        dataTable4 = dataSet2.Tables[0];
                    }
                    if (dataTable4 != null)
                    {
                        dataView4 = dataTable4.DefaultView;
                    }
                    if (dataView4 != null)
                    {
                        foreach (DataRowView item4 in dataView4)
                        {
                            // Any row at all counts as a match; the content of the row is not
                            // read.
                            language = text5;
                        }
                    }
                }
                dataView4 = null;
                dataTable4 = null;
                // The lookup is fetched again in whichever language was chosen above. Only
                // S19Lookup is flashed for live data; no Text transfer is made.
                dataSet2 = _WebService.GetTextS19Data(text2 + "livedata", language);
                if (dataSet2 != null)
                {
                    dataTable4 = dataSet2.Tables[0];
                }
                if (dataTable4 != null)
                {
                    dataView4 = dataTable4.DefaultView;
                }
                if (dataView4 != null)
                {
                    foreach (DataRowView item5 in dataView4)
                    {
                        text = item5["S19Lookup"].ToString();
                        string valueNoSpace3 = text.Substring(0, 200);
                        string text6 = text.Substring(200, text.Length - 200);
                        valueNoSpace3 = HexToString(valueNoSpace3);
                        text = valueNoSpace3 + text6;
                    }
                }
                appClass.currentApplication += " data";
                appClass.S19File = text;
                Flash(s19Type.Lookup);
                // The live-data flag is cleared only on success; an exception keeps it set so the
                // next call tries again. The other three flags are never cleared in this method.
                appClass.text.isLiveDataTextUpdateReq = false;
            }
            catch (Exception ex4)
            {
                string message4 = ex4.Message;
            }
        }

        /// <summary>
        /// Converts a string of two-digit hex codes into characters, one code point per pair. The
        /// string is built by repeated concatenation, so cost grows with the square of the length.
        /// </summary>
        private string HexToString(string hexString)
        {
            string text = string.Empty;
            for (int i = 0; i < hexString.Length; i++)
            {
                // Takes two hex digits per character; the loop's own i++ plus the extra i++ step
                // by 2. Example: "4142" gives "AB". An odd length throws
                // ArgumentOutOfRangeException on the last Substring.
                int utf = Convert.ToInt32(hexString.Substring(i, 2), 16);
                text += char.ConvertFromUtf32(utf);
                i++;
            }
            return text;
        }

        /// <summary>
        /// Resets the device if it had been configured, then waits up to 250 × 250 ms (about 62 s)
        /// for exactly one device to be listed and tries host configuration up to 5 times. It
        /// returns true only if both steps succeed; exceptions give false.
        /// </summary>
        private bool ResetReconnectDevice()
        {
            bool result = false;
            try
            {
                if (appClass.isDAVINAHostConfigureOK)
                {
                    Thread.Sleep(1000);
                    DACommsWrapper._ResetDevice();
                }
                // Both flags are cleared whatever the reset outcome, so the later connection
                // checks always list and configure again.
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
                Thread.Sleep(1000);
                int num2 = 0;
                while (num2 < 250)
                {
                    // Succeeds only when exactly one interface is found. Zero devices or several
                    // devices both keep the loop retrying.
                    if (DACommsWrapper._ListDevices() == 1u)
                    {
                        appClass.isListDevicesOK = true;
                        result = true;
                        break;
                    }
                    num2++;
                    Thread.Sleep(250);
                }
                if (result)
                {
                    result = false;
                    int num3 = 0;
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        while (num3 < 5)
                        {
                            if (DACommsWrapper._HostConfigure(0u) == 0)
                            {
                                result = true;
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }
                            num3++;
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Flashes a part-binary lookup through SendS19PlatformXMLPartBinary. When isHomeTab is
        /// true, no info-window text is written and only progressBarHome is filled. Other flash
        /// types leave flag false and are reported as failed.
        /// </summary>
        private bool FlashPDIPlus(s19Type flashType, bool isHomeTab)
        {
            bool result = true;
            try
            {
                if (!appClass.is512Disconnected)
                {
                    if (!appClass.isListDevicesOK)
                    {
                        // Up to 250 tries at 250 ms, about 62 s. result stays false if no single
                        // device appears, and that skips host configuration.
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
                        int num = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (num < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                num++;
                                Thread.Sleep(250);
                            }
                        }
                        else
                        {
                            result = true;
                        }
                    }
                    // The transfer is gated on the configured flag, not on result. A configuration
                    // left over from an earlier call allows the transfer even if listing failed in
                    // this call.
                    if (appClass.isDAVINAHostConfigureOK)
                    {
                        int num2 = 0;
                        // num2 is always 0 here, so this only repeats the configured check.
                        if (num2 == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool flag = false;
                            if (flashType == s19Type.Lookup)
                            {
                                flag = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (flag)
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
                                // The transfer is verified on the device before it is reported OK.
                                // _S19ReFlash runs afterwards only for the menu application.
                                num2 = DACommsWrapper._S19FlashReview();
                                if (num2 == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        num2 = DACommsWrapper._S19ReFlash();
                                    }
                                    if (num2 == 0)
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
                                    if (isHomeTab)
                                    {
                                        // The progress bar belongs to the UI thread, so the update
                                        // is posted through the dispatcher instead of being set
                                        // from this worker thread.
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
                // Runs on every path, success or failure: wait 5 s, reset, clear both flags, wait
                // 5 s. So every call adds at least about 10 s and the next call starts with a
                // fresh list and configure.
                try
                {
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
            catch (Exception ex2)
            {
                _ = ex2.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same sequence as FlashPDIPlus: connect, part-binary transfer, verify, then reset at the
        /// end.
        /// </summary>
        private bool FlashAirCompressorReplacement(s19Type flashType, bool isHomeTab)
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
                        int num = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (num < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                num++;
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
                        int num2 = 0;
                        if (num2 == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool flag = false;
                            if (flashType == s19Type.Lookup)
                            {
                                flag = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (flag)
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
                                num2 = DACommsWrapper._S19FlashReview();
                                if (num2 == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        num2 = DACommsWrapper._S19ReFlash();
                                    }
                                    if (num2 == 0)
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
            catch (Exception ex2)
            {
                _ = ex2.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same sequence as FlashPDIPlus: connect, part-binary transfer, verify, then reset at the
        /// end.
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
                        int num = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (num < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                num++;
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
                        int num2 = 0;
                        if (num2 == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (!isHomeTab)
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            bool flag = false;
                            if (flashType == s19Type.Lookup)
                            {
                                flag = SendS19PlatformXMLPartBinary(isHomeTab);
                            }
                            if (flag)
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
                                num2 = DACommsWrapper._S19FlashReview();
                                if (num2 == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        num2 = DACommsWrapper._S19ReFlash();
                                    }
                                    if (num2 == 0)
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
            catch (Exception ex2)
            {
                _ = ex2.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Main flash path for the info tab. It connects, optionally erases the device table, sends
        /// the data by type, verifies it, and for the menu application reflashes and waits for it
        /// to restart. It always ends with a reset and a 10 s settle.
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
                        int num = 0;
                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            while (num < 5)
                            {
                                if (DACommsWrapper._HostConfigure(0u) == 0)
                                {
                                    result = true;
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                num++;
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
                        int num2 = 0;
                        // A full erase is done once, when requested, and the flag is cleared
                        // before it starts. Erasing drops the connection, so ResetReconnectDevice
                        // must succeed before any transfer. If it fails, the method returns
                        // straight away and skips the final reset.
                        if (appClass.isErase512Required)
                        {
                            appClass.isErase512Required = false;
                            UpdateInfoWindowText(res_man.GetString("TXT_CLEARING_DEVICE_TABLE", cul));
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                            {
                                progressBar1.IsIndeterminate = true;
                            }, null);
                            num2 = DACommsWrapper._FlashFullErase();
                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                            {
                                progressBar1.IsIndeterminate = false;
                            }, null);
                            // A non-zero erase result prints no failure text. It falls through to
                            // the num2 check below and is reported as TXT_FAILED.
                            if (num2 == 0)
                            {
                                UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                            }
                            result = ResetReconnectDevice();
                            if (!result)
                            {
                                return result;
                            }
                        }
                        if (num2 == 0 && appClass.isDAVINAHostConfigureOK)
                        {
                            if (appClass.currentApplication.Contains("text"))
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_TRANSFERRING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                            }
                            bool flag = false;
                            if (flashType == s19Type.s19)
                            {
                                flag = SendS19(FirmwareName);
                                // After the menu firmware has been sent, the next flash is marked
                                // to erase the device table first, except on the advanced form.
                                if (appClass.currentApplication.ToLower().Contains("menu") && !appClass.isAdvanced512Form)
                                {
                                    appClass.isErase512Required = true;
                                }
                            }
                            else if (flashType == s19Type.Lookup)
                            {
                                flag = SendS19PartBinary(FirmwareName);
                            }
                            else if (flashType == s19Type.Text)
                            {
                                flag = SendS19Text(FirmwareName);
                            }
                            if (flag)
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
                                num2 = DACommsWrapper._S19FlashReview();
                                if (num2 == 0)
                                {
                                    if (appClass.isMenuApplication)
                                    {
                                        num2 = DACommsWrapper._S19ReFlash();
                                    }
                                    if (num2 == 0)
                                    {
                                        UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                    }
                                    else
                                    {
                                        UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                                        result = false;
                                    }
                                    if (appClass.isMenuApplication && num2 == 0)
                                    {
                                        if (appClass.currentApplication.Contains("text"))
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_DOT_PLEASE_WAIT_DOTDOTDOT", cul));
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATING", cul) + appClass.currentApplication + res_man.GetString("TXT_SW_PLEASE_WAIT", cul));
                                        }
                                        // This rescale is queued at Background priority, so it is
                                        // applied before the tick increments queued after it.
                                        Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                        {
                                            progressBar1.Value = 0.0;
                                            progressBar1.Maximum = 20.0;
                                        }, null);
                                        // The condition num3 > 20 means 21 one-second ticks, about
                                        // 21 s, against a maximum of 20. The value may go past 20,
                                        // but WPF clamps it to Maximum.
                                        int num3 = 0;
                                        while (true)
                                        {
                                            if (num3 > 20)
                                            {
                                                break;
                                            }
                                            Thread.Sleep(1000);
                                            Dispatcher.BeginInvoke(DispatcherPriority.Background, (SendOrPostCallback)delegate
                                            {
                                                progressBar1.Value += 1.0;
                                            }, null);
                                            num3++;
                                        }
                                        if (appClass.isMenuApplication)
                                        {
                                            // Only the menu application reaches this point. The
                                            // device is reset and given 2 s so the new menu
                                            // firmware starts up.
                                            DACommsWrapper._ResetDevice();
                                            Thread.Sleep(2000);
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                        else
                                        {
                                            UpdateInfoWindowText("  " + res_man.GetString("TXT_OK", cul) + "\r\n");
                                        }
                                    }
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
                        UpdateInfoWindowText(res_man.GetString("TXT_CONNECTION_FAILED", cul) + "\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_FAILED_TO_COMMUNICATE", cul) + "\r\n");
                    result = false;
                }
                try
                {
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
            catch (Exception ex2)
            {
                string message2 = ex2.Message;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Toggles the device state and drives the button label through null, then "Enable", then
        /// "Disable". For listed part numbers on RNDIS the toggle goes through DoIP over a WinSCP
        /// session that is opened and closed around it.
        /// </summary>
        private void btnEna_Click(object sender, RoutedEventArgs e)
        {
            bool flag = false;
            // Only these three part numbers take the DoIP path, and only when RNDIS is in use. All
            // others use Enable or Disable.
            if (appClass.isRNDIS && (appClass.PartNumber == "BRATAVIK00010" || appClass.PartNumber == "DAPN0338" || appClass.PartNumber == "DAPN0330"))
            {
                flag = true;
            }
            if (flag)
            {
                appClass.winSCP.Connect();
            }
            // The first click, with no label yet, enables the device without writing a log line
            // and puts the button into the "Disable" state.
            if (btnEna.Content == null)
            {
                if (flag)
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
                if (flag)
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
                if (flag)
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
            if (flag)
            {
                appClass.winSCP.Disconnect();
            }
        }

        /// <summary>
        /// Writes the 1024-byte buffer to the chosen file. StreamWriter.Write(object) writes the
        /// array's ToString(), which is the type name, not the bytes.
        /// </summary>
        private void btnDownloadApp_Click(object sender, RoutedEventArgs e)
        {
            byte[] array = null;
            array = new byte[1024];
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            bool? flag = saveFileDialog.ShowDialog();
            if (flag.GetValueOrDefault())
            {
                string fileName = saveFileDialog.FileName;
            }
            // A cancelled or closed dialog gives null or false, and GetValueOrDefault treats both
            // as cancel.
            if (!flag.GetValueOrDefault())
            {
                return;
            }
            using (StreamWriter streamWriter = File.CreateText(saveFileDialog.FileName))
            {
                streamWriter.Write(array);
            }
        }

        /// <summary>
        /// Can be called from any thread; the append is posted to the UI thread. Send priority puts
        /// the text ahead of the Background progress updates that are already queued.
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
        /// Posted at Background priority, so the text can appear after later messages sent through
        /// UpdateInfoWindowText at Send priority. The colour applies to the whole text box, not
        /// just to the appended text.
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
