/*
 * Talks to a USB-attached device through the native DACommsWrapper calls, and reports the results
 * in the home screen's text block, progress bar and expanders. Each device routine first makes
 * sure the link is up: it calls _ListDevices and then _HostConfigure with retries, and caches each
 * success in appClass flags. It then sends a short command through _FlashTest into a pinned buffer
 * that the native side overwrites with the reply, and on the normal path it calls _ResetDevice and
 * clears both flags so the next routine redoes the handshake. GetSession reads the session size,
 * collects the session data chunk by chunk, then uploads it to the web service in pieces.
 * ApplicationInfo and GetLongDescriptionTranslation fill in application and update details from
 * the list boxes and web services.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading;
using System.Resources;
using System.Windows.Media.Animation;
using System.Data;
using System.Globalization;
using WinSCP;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Linq;
using System.Web.Services.Protocols;

namespace SelteRio
{
    public partial class Window1 : Window, IProgressContext
    {
        #region Internal methods

        /// <summary>
        /// Looks up a translated long description for an application number and returns an empty
        /// string when nothing comes back or anything throws. appClass.isAWSDatabase picks which of
        /// the two web service proxies is asked. Only the first table of the returned DataSet is
        /// read.
        /// </summary>
        private string GetLongDescriptionTranslation(int appNumber)
        {
            var sLongDescription = string.Empty;

            try
            {
                DataView dv = new DataView();
                DataTable dt = new DataTable();
                // Uses the parent culture, so "en-GB" becomes "en". In debug mode the window's own
                // cul value replaces it.
                String culturecode = CultureInfo.CurrentCulture.Parent.ToString();
                if (isDebug)
                {
                    culturecode = cul.ToString();
                }
                var ds = appClass.isAWSDatabase ? _WebServiceAWS.GetAppLongDescriptionTranslation(appNumber, culturecode) : _WebService.GetAppLongDescriptionTranslation(appNumber, culturecode);

                if (ds != null)
                {
                    // When the service returns null, dt stays the freshly created empty table, so
                    // the loop below runs zero times and the result stays empty.
                    dt = ds.Tables[0];
                }
                if (dt != null) { dv = dt.DefaultView; }
                if (dv != null)
                {
                    // Every row overwrites the result, so with several rows the last one wins.
                    foreach (DataRowView rowView in dv)
                    {
                        sLongDescription = rowView["LongDescriptionTranslated"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and whatever value was last assigned is returned.
                string msg = ex.Message;
            }
            return sLongDescription;
        }

        // DAVINA com buffer "Erase Download Session"
        private bool EraseSession(object sender, RoutedEventArgs e)
        {
            // The result is true only when the device replies to the erase command with 0x01 in
            // status byte 3. It is false on failed handshake, a bad reply or any exception,
            // including a failed device reset at the end.
            bool ok = false;
            byte[] message = new byte[300];
            byte[] reply = new byte[300];
            try
            {
                // Handshake step one: one try, then up to 100 more at 250 ms intervals, so this
                // can block for about 25 seconds. Success here is a return value of 1, and the
                // cached flag lets later calls skip the probe until something clears it.
                if (!appClass.isListDevicesOK)
                {
                    //Check have communcations with DaVINa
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
                            Thread.Sleep(250);
                        }
                    }
                }

                if (appClass.isListDevicesOK)  //Are we still with comms from _ListDevices()
                {
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        // Handshake step two runs only after the device was listed. It tries up to
                        // 5 times, 250 ms apart, and here success is a return value of 0, not 1.
                        for (int i = 0; i < 5; i++)
                        {
                            if (DACommsWrapper._HostConfigure(0) == 0)
                            {
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }

                            Thread.Sleep(250);
                        }
                    }
                }

                // Without a configured host the command is not sent, ok stays false, and execution
                // still falls through to the reset below.
                if (appClass.isDAVINAHostConfigureOK) //Are we still with comms from _ListDevices()
                {
                    {
                        // The six command bytes go at the front of the 300-byte buffer, which is
                        // large enough to receive the reply in place.
                        message[0] = 0x5F; message[1] = 0x0A; message[2] = 0x01; message[3] = 0x01; message[4] = 0x01; message[5] = 0x01;
                        unsafe
                        {
                            // Pinning keeps the array from moving while the native call reads the
                            // command and writes the reply back into the same memory, so data[...]
                            // after the call reads reply bytes.
                            fixed (byte* data = message)

                            {
                                //Set progress bar as inderterminant
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                                {
                                    progressBarHome.IsIndeterminate = true;
                                }), null);

                                // The length 6 matches the six command bytes written above.
                                int res = DACommsWrapper._FlashTest(data, 6);  //Pass message to DLL, send to DaAVINA and get reply

                                //Reset progress bar as complete
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                                {
                                    progressBarHome.IsIndeterminate = false;
                                }), null);

                                // A nonzero result returns at once. This path skips the flag
                                // clearing and reset below, so the cached handshake flags stay
                                // set.
                                if (res != 0) //Do we have communication with DaVINa
                                {
                                    return false;
                                }
                                // Byte 3 of the reply is the status. Only 0x01 counts as a
                                // successful erase.
                                if (data[3] == 0x01)
                                {
                                    ok = true;
                                }
                                else
                                {
                                    ok = false;
                                }
                            }
                        }
                    }
                }
                else //Comms error
                {
                }
                // Both flags are cleared before the reset so that any later device routine repeats
                // the full handshake.
                appClass.isListDevicesOK = false;
                appClass.isDAVINAHostConfigureOK = false;
                try
                {
                    // A failed reset turns the result false even if the erase itself reported
                    // success.
                    DACommsWrapper._ResetDevice();
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    ok = false;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                ok = false;
            }
            finally
            {
            }
            return ok;
        }

        //DAVINA com buffer 'Get Download Session'
        private unsafe bool GetSession(ref long dataSize)
        {
            // Returns true when the device reports an empty session (dataSize 0) or when the
            // upload reports a positive offset. It returns false on comms errors, a bad size
            // reply, a failed upload or an exception. dataSize carries the reported session size
            // back to the caller.
            var bok = false;
            // Zeroed up front, so a caller sees 0 when the method fails before the size is read.
            dataSize = 0;
            byte[] replysize = new byte[300];
            byte[] message = new byte[300];
            byte[] sessionSizeByte = new byte[4];
            byte[] xferbyte = new byte[4];
            byte[] readbuffer1 = new byte[4];

            // Loop guard for the chunk collection below. It turns to 1 once the final chunk has
            // been handled.
            byte started = 0;

            try
            {
                if (!appClass.isListDevicesOK)
                {
                    //Check have communcations with DaVINa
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
                            Thread.Sleep(250);
                        }
                    }
                }

                if (appClass.isListDevicesOK)  //Are we still with comms from _ListDevices()
                {
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            if (DACommsWrapper._HostConfigure(0) == 0)
                            {
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }

                            Thread.Sleep(250);
                        }
                    }
                }

                if (appClass.isDAVINAHostConfigureOK) //Are we still with comms from _ListDevices()
                {
                    // progValue is one percent of the session size and IncrementTargetValue is the
                    // next byte count at which the progress display advances.
                    double progValue = 0d;
                    double IncrementTargetValue = 0d;

                    //Get Session Size
                    {
                        //Instruction : [BYTE 1..N]
                        //Instruction format : [CMD RxLEN STATUS FLAGS TXLEN TIMEOUT BYTE 1..128]
                        //Repply : [REPLY_ID, Flags, #of Bytes, N bytes]
                        replysize[0] = 0x5F; replysize[1] = 0x00; replysize[2] = 0x01; replysize[3] = 0x01; replysize[4] = 0x01; replysize[5] = 0x01;
                        fixed (byte* pTxData = replysize)
                        {
                            int res = DACommsWrapper._FlashTest(pTxData, 6);//request download session 			
                            if (res != 0)
                                return false;
                            if (pTxData[3] == 1)//Flags ok (status is 0x01)
                            {
                                // Reply bytes 4 to 7 hold the session size, most significant byte
                                // first. For example 00 00 13 88 gives 5000 through BytesToInt.
                                sessionSizeByte[0] = pTxData[4];
                                sessionSizeByte[1] = pTxData[5];
                                sessionSizeByte[2] = pTxData[6];
                                sessionSizeByte[3] = pTxData[7];
                                int sessionSize = BytesToInt(sessionSizeByte);
                                dataSize = sessionSize;

                                //If there is no session left terminate this function
                                if (sessionSize == 0)
                                {
                                    appClass.isListDevicesOK = false;
                                    appClass.isDAVINAHostConfigureOK = false;
                                    try
                                    {
                                        // A failed reset sets bok, but the return below is a
                                        // constant true, so that flag has no effect here.
                                        DACommsWrapper._ResetDevice();
                                    }
                                    catch (Exception ex)
                                    {
                                        string msg = ex.Message;
                                        bok = false;
                                    }
                                    return true;
                                }
                                else
                                {
                                    // The transfer buffer is sized to exactly the reported
                                    // session, and chunks are written into it through the running
                                    // index ii.
                                    xferbyte = new byte[sessionSize];
                                    readbuffer1 = new byte[sessionSize];
                                    // This is integer division before widening to double, so 5000
                                    // gives 50 and 150 gives 1.
                                    progValue = sessionSize / 100;
                                    IncrementTargetValue = progValue;
                                    // The bar is rescaled to 0..100 so the per-percent increments
                                    // below fill it.
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate
                                    {
                                        progressBarHome.Value = 0;
                                        progressBarHome.Maximum = 100;
                                    }), null);
                                }
                            }
                            else
                                return false;
                        }

                        //Get Download Session
                        started = 0;  //started/started being used to block until session is read
                        // The write position in xferbyte carries across every chunk request.
                        int ii = 0;
                        // Each pass requests one chunk. The loop ends only after a reply whose
                        // status byte is 0x01, which is treated as the last chunk.
                        while (started == 0)
                        {
                            // The command must be rewritten on every pass because the previous
                            // reply overwrote this buffer in place.
                            message[0] = 0x5F; message[1] = 0x01; message[2] = 0x01; message[3] = 0x01; message[4] = 0x01; message[5] = 0x01;

                            fixed (byte* pTxData = message)
                            {
                                int res_flash = DACommsWrapper._FlashTest(pTxData, 6);//request download session 			
                                // A transfer error shows a message and returns false without
                                // resetting the device or clearing the cached flags.
                                if (res_flash != 0)
                                {
                                    UpdateInfoWindowText("USB error 1\r\n");
                                    return false;
                                }
                                if (pTxData[3] == 0x01)//Flags ok (status is 0x01)
                                {
                                    // Byte 1 of the reply minus 2 gives the number of payload
                                    // bytes, which start at index 4. For example, byte 1 = 66
                                    // copies 64 bytes from indices 4 to 67.
                                    for (int i = 0; i < pTxData[1] - 2; i++)
                                    {
                                        xferbyte[ii] = pTxData[i + 4];
                                        ii++;
                                    }

                                    // Text changes use Send priority and progress bar changes use
                                    // Background priority. All are queued, so they may appear
                                    // after this method has moved on.
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                    {
                                        txtBlockHome.Text = "\n" + res_man.GetString("TXT_DOWNLOADING_SESSION_100", cul); //"Downloading Session (100%)";
                                    }), null);

                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object arg)
                                    {
                                        progressBarHome.Value = 100;
                                    }), null);

                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object arg)
                                    {
                                        progressBarHome.IsIndeterminate = true;
                                    }), null);

                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                    {
                                        txtBlockHome.Text = "\n" + res_man.GetString("TXT_SENDING_SESSION", cul);  //"Sending Session";
                                    }), null);

                                    // Ends the collection loop after this pass, even though the
                                    // upload below still runs inside it.
                                    started = 1;

                                    // Largest byte array sent in one WriteSessionFile call.
                                    const UInt32 max_byte_length_in_webservice = 2097151;

                                    if (xferbyte.Count() > max_byte_length_in_webservice)
                                    {
                                        // The offset returned by each WriteSessionFile call is
                                        // passed into the next one. Only the last call passes
                                        // true.
                                        int offset = 0;
                                        // Each pass uploads the first 2097151 bytes and then
                                        // copies the remainder into a new, shorter array. For
                                        // 5,000,000 bytes, the passes send 2,097,151 twice,
                                        // leaving 805,698 for the final call.
                                        while (xferbyte.Count() > max_byte_length_in_webservice)
                                        {
                                            byte[] arrTemp = new byte[max_byte_length_in_webservice];
                                            Buffer.BlockCopy(xferbyte, 0, arrTemp, 0, (int)max_byte_length_in_webservice);

                                            offset = _WebService.WriteSessionFile(arrTemp, appClass.SerialNumber, offset, false);

                                            byte[] arrTemp2 = new byte[xferbyte.Count() - max_byte_length_in_webservice];
                                            Buffer.BlockCopy(xferbyte, (int)max_byte_length_in_webservice, arrTemp2, 0, xferbyte.Count() - (int)max_byte_length_in_webservice);

                                            xferbyte = arrTemp2;
                                        }
                                        if (xferbyte.Count() > 0)
                                        {
                                            offset = _WebService.WriteSessionFile(xferbyte, appClass.SerialNumber, offset, true);
                                        }

                                        // Success of a multi-part upload is judged only by the
                                        // offset returned from the last call.
                                        if (offset > 0)
                                        {
                                            bok = true;
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                            {
                                                txtBlockHome.Text = "\n" + res_man.GetString("TXT_SESSION_SENT_OK", cul);  //"Session sent OK";
                                            }), null);
                                        }
                                        else
                                        {
                                            bok = false;
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                            {
                                                txtBlockHome.Text = "\n" + res_man.GetString("TXT_SESSION_FAILED", cul);  //"Session Failed";
                                            }), null);
                                        }
                                    }
                                    else
                                    {
                                        // A session within the limit goes up in a single call,
                                        // starting at offset 0 and flagged as final.
                                        if (_WebService.WriteSessionFile(xferbyte, appClass.SerialNumber, 0, true) > 0)
                                        {
                                            bok = true;
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                            {
                                                txtBlockHome.Text = "\n" + res_man.GetString("TXT_SESSION_SENT_OK", cul);  //"Session sent OK";
                                            }), null);
                                        }
                                        else
                                        {
                                            bok = false;
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                            {
                                                txtBlockHome.Text = "\n" + res_man.GetString("TXT_SESSION_FAILED", cul);  //"Session Failed";
                                            }), null);
                                        }
                                    }
                                }
                                else//Flags bad - continue collecting session
                                {
                                    // A non-final chunk is appended with the same payload rule as
                                    // the final one. The progress display advances each time ii
                                    // passes the next one-percent threshold.
                                    for (int i = 0; i < pTxData[1] - 2; i++)
                                    {
                                        xferbyte[ii] = pTxData[i + 4];
                                        ii++;
                                        // With a 5000-byte session and progValue 50, reaching ii =
                                        // 51 moves the threshold to 100, shows 1% (100 × 51 / 5000
                                        // = 1.02, rounded) and adds 1 to the bar.
                                        if (ii > IncrementTargetValue)
                                        {
                                            IncrementTargetValue += progValue;
                                            // The shown percentage is computed from bytes
                                            // received, so it can differ from the bar, which only
                                            // counts thresholds passed.
                                            float fPerc = (100 * ((float)ii / (float)xferbyte.Length));
                                            int percent = Convert.ToInt32(fPerc);
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Send, new SendOrPostCallback(delegate (object arg)
                                            {
                                                txtBlockHome.Text = "\n" + res_man.GetString("TXT_DOWNLOADING_SESSION_DATA", cul) + percent.ToString() + "%";
                                            }), null);

                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback(delegate (object arg)
                                            {
                                                progressBarHome.Value += 1;
                                            }), null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else //Comms error
                {
                }

                // Reached after the collection loop or when the handshake failed. The device is
                // reset and the flags cleared either way.
                appClass.isListDevicesOK = false;
                appClass.isDAVINAHostConfigureOK = false;
                try
                {
                    DACommsWrapper._ResetDevice();
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    bok = false;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                bok = false;
            }
            finally
            {
            }
            return bok;
        }

        /// <summary>
        /// Returns the session size, or -1 when the handshake fails, _FlashTest reports an error,
        /// the status byte is not 0x01 or an exception is thrown. It uses the same size command and
        /// reply layout as the first phase of GetSession.
        /// </summary>
        private unsafe int GetSessionSize()
        {

            byte[] replysize = new byte[300];
            byte[] xferbyte = new byte[300];
            byte[] sessionSizeByte1 = new byte[4];
            byte[] sessionSizeByte = new byte[4];
            byte[] readbuffer1 = new byte[4];

            // -1 marks "size unknown". 0 is a real answer meaning the device holds no session.
            int sessionSize = -1;

            try
            {
                if (!appClass.isListDevicesOK)
                {
                    //Check have communcations with DaVINa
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
                            Thread.Sleep(250);
                        }
                    }
                }

                if (appClass.isListDevicesOK)  //Are we still with comms from _ListDevices()
                {
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            if (DACommsWrapper._HostConfigure(0) == 0)
                            {
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }

                            Thread.Sleep(250);
                        }
                    }
                }


                if (appClass.isDAVINAHostConfigureOK) //Are we still with comms from _ListDevices()
                {
                    //Get Session Size
                    {
                        //Instruction : [BYTE 1..N]
                        //Instruction format : [CMD RxLEN STATUS FLAGS TXLEN TIMEOUT BYTE 1..128]
                        //Repply : [REPLY_ID, Flags, #of Bytes, N bytes]
                        replysize[0] = 0x5F; replysize[1] = 0x00; replysize[2] = 0x01; replysize[3] = 0x01; replysize[4] = 0x01; replysize[5] = 0x01;
                        fixed (byte* pTxData = replysize)
                        {
                            int res = DACommsWrapper._FlashTest(pTxData, 6);//request download session 
                            // A transfer error returns -1 at once, skipping the flag clearing and
                            // device reset below.
                            if (res != 0)//DAVINA comunication error
                                return sessionSize;

                            if (pTxData[3] == 1)//Flags ok (status is 0x01)
                            {
                                sessionSizeByte[0] = pTxData[4];
                                sessionSizeByte[1] = pTxData[5];
                                sessionSizeByte[2] = pTxData[6];
                                sessionSizeByte[3] = pTxData[7];
                                sessionSize = BytesToInt(sessionSizeByte);
                            }
                        }
                    }
                    //START EXIT: Session Size zero handled by calling code
                }
                else //Comms error
                {

                }
                // On the normal path the device is reset after the size query, so the next routine
                // starts from a fresh handshake.
                appClass.isListDevicesOK = false;
                appClass.isDAVINAHostConfigureOK = false;
                try
                {
                    DACommsWrapper._ResetDevice();
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
            }
            finally
            {
            }
            return sessionSize;
        }

        /// <summary>
        /// Turns each byte into two hex digits, joins them and parses the result as base 16, so the
        /// first byte is the most significant. For example {0x00,0x00,0x13,0x88} gives "00001388",
        /// which is 5000. Arrays longer than four bytes overflow Int32 and throw.
        /// </summary>
        public static int BytesToInt(byte[] bytes)
        {
            string result = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                result += bytes[i].ToString("X2");
            }
            return Convert.ToInt32(result, 16);
        }

        /// <summary>
        /// Chooses and shows the update messages for the home screen. It stops early when a
        /// required subscription has expired. For the two DADevice types tested below, it sorts the
        /// selected list items into regular and trial updates. For any other device it compares the
        /// newest listed version with the device's version. Exceptions are swallowed.
        /// </summary>
        private void ApplicationInfo()
        {
            try
            {
                bool updateAvailable = false;
                bool trialUpdateAvailable = false;

                if (appClass.isSubscriptionReq)
                {
                    // Both values go through Convert.ToDateTime. An expiry earlier than
                    // appClass.DATime shows the expired message and skips every later branch.
                    if (Convert.ToDateTime(appClass.SubscriptionExpiryDate) < Convert.ToDateTime(appClass.DATime))
                    {
                        ClearInfoWindowText();
                        DoEvents();
                        UpdateInfoWindowText(res_man.GetString("TXT_3_YEAR_SUBS_EXPIRED", cul) + "\n" + res_man.GetString("TXT_VISIT_PURCHASE_12_MONTHS_SUBS", cul));
                        expUpdates.Visibility = Visibility.Visible;
                        expUpdates.Content = "\n" + res_man.GetString("TXT_3_YEAR_SUBS_EXPIRED", cul) + "\n\n" + res_man.GetString("TXT_VISIT_PURCHASE_12_MONTHS_SUBS", cul);
                        expUpdates.IsExpanded = true;
                        return;
                    }
                }

                if (((appClass).DADevice == AppClass.DADeviceType.ST512 || ((appClass).DADevice == AppClass.DADeviceType.DOIP_VCI)) && !(appClass).isSendingFeedback)
                {
                    // The trial tab contents are rebuilt on every call. The returned flag says
                    // whether trial updates exist beyond the current selection.
                    expTrialApplicationsTab = null;
                    gridTrialApplications.Children.Clear();
                    var isTrialUpdateAvailable2 = CreateTrialApplicationsTabExpander();

                    // Each selected item becomes "Name SelectedVersion". Items whose text contains
                    // "(" + the localized trial word + ":" count as trial updates, and all others
                    // count as regular updates.
                    string[] appInformation = new string[lbxAvailable.SelectedItems.Count];
                    for (int i = 0; i < lbxAvailable.SelectedItems.Count; i++)
                    {
                        appInformation[i] = (((AppClass.STApps)lbxAvailable.SelectedItems[i]).Name.ToString() + " " + ((AppClass.STApps)lbxAvailable.SelectedItems[i]).SelectedVersion.ToString());
                        if (appInformation[i].Contains("(" + res_man.GetString("TXT_TRIAL", cul) + ":"))
                        {
                            trialUpdateAvailable = true;
                        }
                        else
                        {
                            updateAvailable = true;
                        }
                    }
                    txtBlockHome.Visibility = System.Windows.Visibility.Hidden;
                    int k = 0;
                    if (updateAvailable)
                    {
                        expUpdates.Visibility = Visibility.Visible;
                        expUpdates.Content = "\n" + res_man.GetString("TXT_UPDATES_AVAILABLE", cul) + "\n\n";
                        expUpdates.IsExpanded = true;
                        // The advanced form asks the user to pick updates, while the basic form
                        // says they will be applied. Both choose singular or plural wording from
                        // the selection count.
                        if (appClass.isAdvanced512Form)
                        {
                            if (lbxAvailable.SelectedItems.Count > 1)
                            {
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_UPDATES_AVAILABLE", cul) + appClass.currentDevice + res_man.GetString("TXT_SELECT_UPDATES_THEN", cul) + "\n\n" + res_man.GetString("TXT_PLEASE_NO_DISCONNECT", cul));

                            }
                            else
                            {
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_UPDATE_AVAIL_TO_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_SELECT_UPDATE_THEN", cul) + "\n\n" + res_man.GetString("TXT_PLEASE_NO_DISCONNECT", cul));
                            }
                            lbxAvailable.Focus();
                        }
                        else
                        {
                            if (lbxAvailable.SelectedItems.Count > 1)
                            {
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_UPDATES_ARE_AVAILABLE", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UPDATE_DEVICE", cul) + "\n\n" + res_man.GetString("TXT_PLEASE_NO_DISCONNECT", cul));
                            }
                            else
                            {
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_UPDATE_AVAIL_TO_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APP_UPDATE_DEVICE", cul) + "\n\n" + res_man.GetString("TXT_PLEASE_NO_DISCONNECT", cul));
                            }
                        }
                    }

                    if (trialUpdateAvailable || isTrialUpdateAvailable2)
                    {
                        // With only trial updates, the info window offers trials and the updates
                        // expander states that regular apps are current.
                        if (!updateAvailable)
                        {
                            ClearInfoWindowText();
                            DoEvents();
                            UpdateInfoWindowText(res_man.GetString("TXT_TRIAL_APPS_AVAILABLE", cul) + "\n\n\n");

                            expUpdates.Visibility = Visibility.Visible;
                            expUpdates.Content = "\n" + res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n";
                            expUpdates.IsExpanded = true;
                        }

                        // The trial expander is touched only when it exists. The else branch
                        // further down creates one for other device types.
                        if (expTrialApps != null)
                        {
                            expTrialApps.Visibility = Visibility.Visible;
                            expTrialApps.Content = "\n" + res_man.GetString("TXT_TRIAL_APPDOWNLOAD", cul) + "\n\n";
                            expTrialApps.IsExpanded = true;
                        }
                        tabTrialApplications.Visibility = System.Windows.Visibility.Visible;
                    }

                    if (!updateAvailable && !trialUpdateAvailable)
                    {
                        // The up-to-date text is also kept in appClass.InfoWindowBuffer so it can
                        // be shown again later.
                        appClass.InfoWindowBuffer = res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n";
                        ClearInfoWindowText();
                        DoEvents();
                        UpdateInfoWindowText(res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n");
                        expUpdates.Visibility = Visibility.Visible;
                        expUpdates.Content = "\n" + res_man.GetString("TXT_YOUR", cul) + appClass.currentDevice + res_man.GetString("TXT_APPS_UP_TO_DATE", cul) + "\n";
                        expUpdates.IsExpanded = true;
                        tabTrialApplications.Visibility = System.Windows.Visibility.Hidden;
                    }

                    // Lists each selected entry under the expander that matches its trial or
                    // regular class, one per line.
                    while (k < lbxAvailable.SelectedItems.Count)
                    {
                        if (!appInformation[k].Contains("(" + res_man.GetString("TXT_TRIAL", cul) + ":"))
                        {
                            expUpdates.Content += appInformation[k];
                            if (k < lbxAvailable.SelectedItems.Count)
                            {
                                expUpdates.Content += "\n";
                            }
                        }
                        else
                        {
                            expTrialApps.Content += appInformation[k];
                            if (k < lbxAvailable.SelectedItems.Count)
                            {
                                expTrialApps.Content += "\n";
                            }
                        }
                        k++;
                    }
                    // Trial items are dropped from the selection when trial mode is off. Setting i
                    // to -1 restarts the scan from index 0 after each removal, because removing an
                    // item shifts the later indices. This match is case-insensitive, unlike the
                    // one above.
                    if (!appClass.isTrialSelected)
                    {
                        for (int i = 0; i < lbxAvailable.SelectedItems.Count; i++)
                        {
                            if (((AppClass.STApps)lbxAvailable.SelectedItems[i]).Name.ToString().ToLower().Contains("(" + res_man.GetString("TXT_TRIAL", cul).ToLower() + ":"))
                            {
                                lbxAvailable.SelectedItems.RemoveAt(i);
                                i = -1;
                            }
                        }
                    }
                }
                else
                {
                    // Other device types have no trial section. The expander is created if missing
                    // so the code above never meets null on a later call, then it is hidden and
                    // emptied.
                    if (expTrialApps == null)
                    {
                        expTrialApps = new Expander();
                    }
                    expTrialApps.Visibility = Visibility.Hidden;
                    expTrialApps.Content = string.Empty;
                    tabTrialApplications.Visibility = System.Windows.Visibility.Hidden;

                    if (cbxVersion.Items.Count > 0)
                    {
                        // The first entry of cbxVersion is treated as the newest version and
                        // compared numerically with the device's version. For example, an entry
                        // "12" against version 10 shows the update message.
                        if (Convert.ToInt32(cbxVersion.Items[0]) > appClass.Version)
                        {
                            ClearInfoWindowText();
                            DoEvents();
                            UpdateInfoWindowText(res_man.GetString("TXT_UPDATE_AVAIL_TO_YOUR", cul));
                            expUpdates.Content = "\n" + res_man.GetString("TXT_UPDATE_AVAIL_TO_YOUR", cul);

                            // The application name is added only when the selected application
                            // matches the one decoded from the device.
                            if (cbxApplications.SelectedValue.ToString().ToLower() == DecodeApp(appClass.Application).ToLower())
                            {
                                UpdateInfoWindowText(DecodeApp(appClass.Application) + " ");
                                expUpdates.Content += (DecodeApp(appClass.Application) + " ");
                            }
                            UpdateInfoWindowText(res_man.GetString("TXT_SW_TO_VERS", cul) + (cbxVersion.Items[0])?.ToString() + res_man.GetString("TXT_CLICK_UPDATE_DEVICE_NO_DIS", cul) + "\n\n" + res_man.GetString("TXT_PLEASE_NO_DISCONNECT", cul));
                            expUpdates.Content += (res_man.GetString("TXT_SW_TO_VERS", cul) + (cbxVersion.Items[0])?.ToString() + ".\n");
                            // Preselects that newest version so the reflash uses it.
                            cbxVersion.SelectedIndex = 0;
                            expUpdates.Visibility = Visibility.Visible;
                            expUpdates.IsExpanded = true;
                            ReflashBtn.Focus();
                        }
                        else
                        {
                            if (cbxApplications.SelectedValue.ToString().ToLower() == DecodeApp(appClass.Application).ToLower())
                            {
                                // Same application, not newer: reports the software as current and
                                // stores the text in InfoWindowBuffer. A hint to change
                                // application follows when more than one is listed.
                                String thisApplication = res_man.GetString("TXT_YOUR", cul) + DecodeApp(appClass.Application) + res_man.GetString("TXT_SOFTWARE_UP_TO_DATE", cul);
                                appClass.InfoWindowBuffer = res_man.GetString("TXT_YOUR", cul) + DecodeApp(appClass.Application) + res_man.GetString("TXT_SOFTWARE_UP_TO_DATE", cul);
                                expUpdates.Content = "\n" + res_man.GetString("TXT_YOUR", cul) + DecodeApp(appClass.Application) + res_man.GetString("TXT_SOFTWARE_UP_TO_DATE", cul);
                                ClearInfoWindowText();
                                DoEvents();
                                UpdateInfoWindowText(res_man.GetString("TXT_YOUR", cul) + DecodeApp(appClass.Application) + res_man.GetString("TXT_SOFTWARE_UP_TO_DATE", cul));
                                expUpdates.Visibility = Visibility.Visible;
                                expUpdates.IsExpanded = true;
                                if (cbxApplications.Items.Count > 1) { UpdateInfoWindowText("  " + res_man.GetString("TXT_CHANGE_APPLICATIONS", cul)); }
                            }
                            else
                            {
                                // A different application with no newer version clears the info
                                // text and buffer, and moves focus to the reflash button.
                                ClearInfoWindowText();
                                DoEvents();
                                appClass.InfoWindowBuffer = string.Empty;
                                ReflashBtn.Focus();
                            }
                        }
                    }
                }//End non ST512 else
            }
            catch (Exception ex) { string msg = ex.Message; }
        }

        /// <summary>
        /// Sends one command to the device after the usual handshake, and reports a transfer error
        /// or a status byte other than 0x00 in the info window. The reset block is in its own try,
        /// so the device reset and flag clearing happen on every call, even after an exception.
        /// </summary>
        private unsafe void set_apps_inactive()
        {
            try
            {
                #region Check comms
                if (!appClass.isListDevicesOK)
                {
                    //Check have communcations with DaVINa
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
                            Thread.Sleep(250);
                        }
                    }
                }

                if (appClass.isListDevicesOK)  //Are we still with comms from _ListDevices()
                {
                    if (!appClass.isDAVINAHostConfigureOK)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            if (DACommsWrapper._HostConfigure(0) == 0)
                            {
                                appClass.isDAVINAHostConfigureOK = true;
                                break;
                            }

                            Thread.Sleep(250);
                        }
                    }
                }
                #endregion
                if (appClass.isDAVINAHostConfigureOK) //Are we still with comms from _ListDevices()
                {
                    byte[] message = new byte[300];

                    // Unlike the session commands, this one expects 0x00, not 0x01, in reply byte
                    // 3 as success.
                    message[0] = 0x5E; message[1] = 0x02; message[2] = 0x00; message[3] = 0x00; message[4] = 0x01; message[5] = 0x00;
                    fixed (byte* replydata = message)
                    {
                        int res = DACommsWrapper._FlashTest(replydata, 6);
                        if (res != 0) //Do we have communication with DaVINa
                        {
                            // A transfer error does not stop the status check below, so both
                            // messages can appear.
                            UpdateInfoWindowText("USB error 2\r\n");
                        }
                        if (replydata[3] != 0x00)
                        {
                            UpdateInfoWindowText("Error setting apps inactive");
                        }
                    }
                }
            }
            catch (Exception ex) { string msg = ex.Message; }

            try
            {
                // One-second pauses come before and after the reset. The flags are cleared only
                // when _ResetDevice returns without throwing.
                Thread.Sleep(1000);
                DACommsWrapper._ResetDevice();
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
                Thread.Sleep(1000);
            }
            catch (Exception ex) { string msg = ex.Message; }
        }
        #endregion

        #region Tab headers button clicks
        /// <summary>
        /// Selecting the tab item switches the visible tab. The next handler does the same for the
        /// trial tab.
        /// </summary>
        public void btnGoToUpdateApplications_OnClick(object sender, EventArgs e)
        {
            tabUpdateApplications.IsSelected = true;
        }

        public void btnGoToTrialApplications_OnClick(object sender, EventArgs e)
        {
            tabTrialApplications.IsSelected = true;
        }

        #endregion

        #region Buttons Download Session and Reflash
        /// <summary>
        /// Toggles between advanced and basic layouts. It decides which one by comparing the
        /// button's current caption, case-insensitively, with the localized "Advanced" text. The
        /// reflash button is disabled in both cases until a new selection is made.
        /// </summary>
        private void btnAdvancedBasic_OnClick(object sender, EventArgs e)
        {
            ClearInfoWindowText();
            DoEvents();

            if (btnAdvancedBasic.Content.ToString().ToLower() == res_man.GetString("TXT_ADVANCED", cul).ToLower())
            {
                appClass.isAdvanced512Form = true;
                // The selection is reset by calling the reset button's handler directly with null
                // event arguments, unless trial mode is active.
                if (!appClass.isTrialSelected) { btnResetSelection_Click(this, null); }
                UpdateFormFor512Advanced();
                ReflashBtn.IsEnabled = false;
                lbxAssigned.IsEnabled = true;
                lbxAvailable.IsEnabled = true;
                btnAdd.IsEnabled = true;
                btnResetSelection.IsEnabled = true;
                btnRemove.IsEnabled = true;
            }
            else
            {
                appClass.isAdvanced512Form = false;
                UpdateFormFor512Basic();
                // Returning to the basic layout reloads the application list.
                GetApplications();
                ReflashBtn.IsEnabled = false;
            }
        }
        #endregion
    }
}
