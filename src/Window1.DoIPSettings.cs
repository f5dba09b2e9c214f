/*
 * Manages a DoIP unit from the main window over the shared appClass.winSCP shell session. It
 * builds the list of apps that can be installed, fetches package data from a web service and
 * detects whether the unit's root file system is mounted read-only. It also collects and uploads
 * device logs, rewrites the hostname, Wi-Fi and IP settings, and sets or reads a byte over I2C.
 * CheckDoIPFileSystemReadOnly sets appClass.isReadOnlyFS, and the editing methods read that flag
 * to remount / read-write before their sed or echo commands and back to read-only afterwards. Most
 * variable text placed in those remote commands goes through ShellQuoteEscape, SedPatternEscape or
 * SedReplacementEscape. btnConfigureWifi_Click compares the text boxes with appClass.wifiConfig,
 * which PopulateDoIPWifiSettings fills from the remote file, so that method must run first for the
 * sed patterns to match the file.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Resources;
using System.Diagnostics;
using System.Data;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Linq;
using System.Windows.Controls;
using FTD2XX_NET;
using System.IO;
using System.Net.Sockets;
using System.Windows.Input;
using System.Text;
using System.Text.RegularExpressions;
using WinSCP;
using System.IO.Compression;
using SelteRio.WebReference1;
using DAWebServiceAWS;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window, IProgressContext
    {
        /// <summary>
        /// Builds the entries for lbxAvailable from appClass.apps, binds them as its ItemsSource
        /// and returns the same list. The scan of lbxAssigned decides appClass.isRTCSupported,
        /// which later decides whether trial entries are shown. On any exception the list built so
        /// far is returned, and ItemsSource may not have been set.
        /// </summary>
        List<AppClass.STApps> AddAvailableDoIPVCIApps()
        {
            List<AppClass.STApps> listAvail = new List<AppClass.STApps>();
            try
            {
                // RTC supported if any of the assigned apps is a menu app
                for (int i = 0; i < lbxAssigned.Items.Count; i++)
                {
                    AppClass.STApps item = (AppClass.STApps)lbxAssigned.Items[i];
                    // A non-null name containing "-menu-" sets both flags and ends the scan at the
                    // first such app. Later assigned items are not checked.
                    if (item.AppSwName != null)
                    {
                        if (item.AppSwName.Contains("-menu-"))
                        {
                            appClass.isBRATAVIK = true;
                            appClass.isRTCSupported = true;
                            break;
                        }
                    }
                    else
                    {
                        // A null AppSwName also ends the scan, but it clears RTC support. If the
                        // loop finishes without hitting either case, isRTCSupported keeps whatever
                        // value it had before this call.
                        appClass.isRTCSupported = false;
                        break;
                    }
                }

                // Also add the 2534 app as separate entry, when there is one.
                AppClass.STApps syndiagArd2534Stapp = null;

                // Each dictionary entry becomes one STApps. Its Version and avid arrays hold at
                // most numtoshow versions, taken in the dictionary's enumeration order.
                foreach (KeyValuePair<String, AppClass.App> entry in appClass.apps)
                {
                    AppClass.STApps stapp = new AppClass.STApps();
                    stapp.Name = entry.Key;
                    stapp.trial = entry.Value.trial;

                    int numtoshow;
                    // The limit is 1 only when the device is a DOIP_VCI and the app number is 0.
                    // Every other app, on any device, gets up to 3 versions.
                    if ((appClass.DADevice == AppClass.DADeviceType.DOIP_VCI) && (entry.Value.appNumber == 0))
                    {
                        // ecu config app version to show
                        numtoshow = 1;
                    }
                    else
                    {
                        // hl fl 2x rl to show
                        numtoshow = 3;
                    }

                    // Don't know how many apps there are so find out first ...
                    int i = 0;
                    // This loop only counts: it stops when i reaches numtoshow, so i ends as
                    // min(version count, numtoshow). With 5 versions and numtoshow 3, i is 3; with
                    // 2 versions, i is 2; with none, both arrays are empty.
                    foreach (KeyValuePair<String, AppClass.App.AppVers> entry2 in entry.Value.appver)
                    {
                        if (i == numtoshow)
                            break;
                        i++;
                    }

                    // Make array size big enough for all apps
                    string[] version = new String[i];
                    int[] avid = new int[i];
                    i = 0;
                    // Now populate the array for all apps
                    foreach (KeyValuePair<String, AppClass.App.AppVers> entry2 in entry.Value.appver)
                    {
                        // The second pass fills the slots in the same order and breaks after slot
                        // numtoshow-1. With 2 versions and a limit of 3, it fills slots 0 and 1
                        // and ends because the dictionary is exhausted, so it never writes past
                        // the array sized above.
                        version[i] = "V" + Convert.ToString(entry2.Key);
                        avid[i] = entry2.Value.avid;
                        if (i == (numtoshow - 1))
                            break;
                        i++;
                    }

                    stapp.Version = version;
                    stapp.avid = avid;

                    // appNumber and AppSwName are copied only for DoIP VCI devices. On other
                    // devices they keep the defaults of a new STApps.
                    if (appClass.DADevice == AppClass.DADeviceType.DOIP_VCI)
                    {
                        stapp.appNumber = entry.Value.appNumber;
                        stapp.AppSwName = entry.Value.AppSwName;
                    }

                    // Save as separate entry to be added last.
                    if (stapp.Name.ToLower().Contains("2534"))
                    {
                        // A "2534" match is held back instead of being added here. If several app
                        // names contain "2534", only the last one enumerated is kept.
                        syndiagArd2534Stapp = stapp;
                        continue;
                    }

                    // An entry is hidden only when its lowercased name contains the localized
                    // trial word followed by a colon and RTC is not supported. For example, with
                    // isRTCSupported false, a name containing "trial:" is skipped, while any name
                    // without that text is always added.
                    if (!stapp.Name.ToLower().Contains(res_man.GetString("TXT_TRIAL", cul).ToLower() + ":") || appClass.isRTCSupported)
                    {
                        listAvail.Add(stapp);
                    }
                }

                // Add the separate 2534 entry last
                if (syndiagArd2534Stapp != null)
                {
                    listAvail.Add(syndiagArd2534Stapp);
                }
                // The same list object is both bound to the list box and returned. Changes a
                // caller makes to it later are not announced to the control, because a List does
                // not raise change notifications.
                lbxAvailable.ItemsSource = listAvail;
            }
            catch (Exception e)
            {
                // The message is captured and then dropped, so no failure reaches the user or the
                // trace.
                string msg = e.Message;
            }

            return listAvail;
        }

        /// <summary>
        /// Asks the AWS or the older web service, depending on appClass.isAWSDatabase, for a
        /// package's data set. It returns the Data bytes and passes both scripts back through the
        /// ref parameters. Both ref parameters are always overwritten, even when nothing is found,
        /// and in that case they become empty strings while the return value is null.
        /// </summary>
        byte[] WebGetPackageData(int ID, ref string installScript, ref string uninstallScript)
        {
            Byte[] packageData = null;
            string _installScript = String.Empty;
            string _uninstallScript = String.Empty;

            DataSet dataset = null;
            if (appClass.isAWSDatabase)
                dataset = _WebServiceAWS.GetAppPackageData(ID);
            else
                dataset = _WebService.GetAppPackageData(ID);

            if (dataset != null)
            {
                // Tables[0] throws if the data set holds no tables, and that exception is not
                // caught here, so it reaches the caller.
                DataTable table = dataset.Tables[0];

                if (table != null)
                {
                    DataView view = table.DefaultView;

                    if (view != null)
                    {
                        // Every row overwrites the previous values, so if several rows come back,
                        // only the last one is used.
                        foreach (DataRowView rowView in view)
                        {
                            packageData = (Byte[])rowView["Data"];
                            // A database null in a script column turns into an empty string
                            // through ToString, but a null in Data makes the byte[] cast throw.
                            _installScript = rowView["InstallScript"].ToString();
                            _uninstallScript = rowView["UninstallScript"].ToString();
                        }
                    }
                }
            }

            installScript = _installScript;
            uninstallScript = _uninstallScript;

            return packageData;
        }

        /// <summary>
        /// Makes text safe inside a single-quoted shell string. Each ' becomes '\'' (close the
        /// quote, add an escaped quote, reopen), so it's becomes it'\''s. Null is treated as empty
        /// text.
        /// </summary>
        private static string ShellQuoteEscape(string text)
        {
            return (text ?? String.Empty).Replace("'", "'\\''");
        }

        /// <summary>
        /// Backslash-escapes the characters that sed treats specially in a search pattern or as the
        /// / delimiter, then shell-escapes the result. For example, 10.0.5 becomes 10\.0\.5, so the
        /// dots match only literal dots.
        /// </summary>
        private static string SedPatternEscape(string text)
        {
            return ShellQuoteEscape(Regex.Replace(text ?? String.Empty, @"[\\/.*\[\]^$]", @"\$0"));
        }

        /// <summary>
        /// For the replacement half of s///, only backslash, / and &amp; need escaping, because
        /// &amp; would insert the whole match. For example, a&amp;b becomes a\&amp;b before shell
        /// escaping.
        /// </summary>
        private static string SedReplacementEscape(string text)
        {
            return ShellQuoteEscape(Regex.Replace(text ?? String.Empty, @"[\\/&]", @"\$0"));
        }

        /// <summary>
        /// Sets appClass.isReadOnlyFS to true only when /proc/mounts shows the root file system as
        /// ext4 mounted ro. Any failure leaves it false.
        /// </summary>
        private void CheckDoIPFileSystemReadOnly()
        {
            try
            {
                // The flag is cleared first, so a lost connection, a failed command or an
                // exception all leave the unit treated as writable, and the editing methods then
                // skip the remount.
                appClass.isReadOnlyFS = false;

                // Report and stop if SSH can't be established
                bool b = appClass.winSCP.IsConnected();
                if (!b)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    return;
                }

                // grep returns only the lines that contain " ro". The C# loop below then narrows
                // these to the root mount.
                string cmd = "grep ' ro' /proc/mounts";
                string cmdResult = null;
                bool ret = appClass.winSCP.DoCommandOutput(cmd, out cmdResult);
                if (ret)
                {
                    if (!String.IsNullOrEmpty(cmdResult))
                    {
                        // Splitting on both \r and \n produces empty strings between CRLF pairs.
                        // Those entries simply fail the Contains test.
                        string[] mountpoints = cmdResult.Split(new char[] { '\r', '\n' });
                        foreach (string mp in mountpoints)
                        {
                            // In /proc/mounts, the mount point, the file system type and the first
                            // option follow each other, so this matches only / on ext4 whose
                            // options start with ro.
                            if (mp.Contains(" / ext4 ro"))
                            {
                                appClass.isReadOnlyFS = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    UpdateInfoWindowText("USB error 10\r\n");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("CheckDoIPFileSystemReadOnly() exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Copies the unit's log files into a timestamped folder under My Documents, clears the
        /// remote log folder, zips the copy, uploads the zip and then removes the local files.
        /// Exceptions are only traced.
        /// </summary>
        private void DownloadLogs_DoIPVCI()
        {
            try
            {
                // Report and stop if SSH can't be established
                bool b = appClass.winSCP.IsConnected();
                if (!b)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    return;
                }

                string folderName = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Copy all DA logs from remote to local
                string remotedir = "/DA_apps/logs/";
                string remoteWildcard = "*";
                string remotePath = remotedir + remoteWildcard;
                string localdir = folderName + "\\" + "DA App Hub Logs";
                if (!Directory.Exists(localdir))
                {
                    Directory.CreateDirectory(localdir);
                }
                // The timestamp has no zero padding: day, month, four-digit year, 24-hour hour,
                // minute and second joined by underscores. The zip name is
                // PartNumber_SerialNumber_timestamp.
                string date_time = DateTime.Now.ToString("d_M_yyyy_H_m_s");
                string zipname = appClass.PartNumber + "_" + appClass.SerialNumber + "_" + date_time;
                string pathname = localdir + "\\" + zipname + "\\";
                // A staging folder left over with the same name is wiped, so the copy starts
                // empty.
                if (Directory.Exists(pathname))
                {
                    Directory.Delete(pathname, true);
                }
                Directory.CreateDirectory(pathname);
                // The remote folder is cleared only after a successful copy. Because clearing
                // happens before the upload, a failed upload leaves the kept local zip as the only
                // copy of these logs.
                b = appClass.winSCP.CopyAllTxtFilesToLocal(pathname, remotedir);
                if (b)
                {
                    // Clear remote log directory
                    b = appClass.winSCP.ClearRemoteDir(remotedir);
                    if (!b)
                    {
                        UpdateInfoWindowText("USB error 11\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText("USB error 12\r\n");
                }
                // sync is sent whatever the copy and clear results were, so pending writes on the
                // unit reach its storage.
                appClass.winSCP.DoCommand("sync");

                // Zipping and uploading happen only if at least one file arrived. Otherwise the
                // empty staging folder is just deleted below.
                string[] fileEntries = Directory.GetFiles(pathname, remoteWildcard);
                if (fileEntries.Length > 0)
                {
                    string outPath = localdir + "\\" + zipname + ".zip";
                    ZipFile.CreateFromDirectory(pathname, outPath);

                    // Upload the zip file to feedback folder
                    bool success = _WebServiceAWS.UploadFeedbackFile(outPath, null);
                    // The zip is deleted only after a successful upload. On failure it stays in
                    // the DA App Hub Logs folder and the user sees the firewall message.
                    if (success)
                    {
                        File.Delete(outPath);
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_FIREWALL", cul) + "\r\n");
                    }
                }

                // Delete log folder in App Hub log folder
                Directory.Delete(pathname, true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DownloadLogs_DoIPVCI() exception:" + ex.ToString());
            }
        }

        /// <summary>
        /// Does the same as DownloadLogs_DoIPVCI for the secdiag subfolder. It uses its own local
        /// SECDIAG folder and a _SECDIAG suffix on the zip name, and it shows no message when the
        /// copy itself fails.
        /// </summary>
        private void DownloadLogs_DoIPSecDiag()
        {
            try
            {

                // Report and stop if SSH can't be established
                bool b = appClass.winSCP.IsConnected();
                if (!b)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    return;
                }

                String folderName = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Copy all DA logs from remote to local
                string remotedir = "/DA_apps/logs/secdiag/";
                string remoteWildcard = "*";
                string remotePath = remotedir + remoteWildcard;
                string localdir = folderName + "\\DA App Hub Logs\\SECDIAG";
                if (!Directory.Exists(localdir))
                {
                    Directory.CreateDirectory(localdir);
                }
                string date_time = DateTime.Now.ToString("d_M_yyyy_H_m_s");
                string zipname = appClass.PartNumber + "_" + appClass.SerialNumber + "_" + date_time + "_SECDIAG";
                string pathname = localdir + "\\" + zipname + "\\";
                if (Directory.Exists(pathname))
                {
                    Directory.Delete(pathname, true);
                }
                Directory.CreateDirectory(pathname);
                b = appClass.winSCP.CopyAllTxtFilesToLocal(pathname, remotedir);
                if (b)
                {
                    // Clear remote log directory
                    b = appClass.winSCP.ClearRemoteDir(remotedir);
                    if (!b)
                    {
                        UpdateInfoWindowText("USB error 16\r\n");
                    }
                }
                appClass.winSCP.DoCommand("sync");

                string[] fileEntries = Directory.GetFiles(pathname, remoteWildcard);
                if (fileEntries.Length > 0)
                {
                    string outPath = localdir + "\\" + zipname + ".zip";
                    ZipFile.CreateFromDirectory(pathname, outPath);

                    // Upload the zip file to feedback folder
                    bool success = _WebServiceAWS.UploadFeedbackFile(outPath, null);
                    if (success)
                    {
                        File.Delete(outPath);
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_FIREWALL", cul) + "\r\n");
                    }
                }

                // Delete log folder in App Hub log folder
                Directory.Delete(pathname, true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DownloadLogs_DoIPSecDiag() exception:" + ex.ToString());
            }
        }


        /// <summary>
        /// Makes the unit's hostname and the wlanapwpassid line in /etc/config both equal
        /// part_number-SerialNumber. It rewrites each one only when it differs, and remounts /
        /// read-write at most once for both edits. All exceptions are swallowed.
        /// </summary>
        private void SetDoIPHostNameInfo(string part_number)
        {
            try
            {
                // Report and stop if SSH can't be established
                bool b = appClass.winSCP.IsConnected();
                if (!b)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    return;
                }

                // Use this to set file system to read/write if read-only
                bool isReadWrite = false;

                // For example, part number P100 and serial 42 give the hostname P100-42, which is
                // also used as the value after wlanapwpassid=.
                string hostname = part_number + "-" + appClass.SerialNumber;

                string etc = "/etc/";
                string hostnameFile = etc + "hostname";
                string hostsFile = etc + "hosts";
                string editFile = etc + "config";

                // Get NetBIOS hostname and replace in /etc/hostname and /etc/hosts
                string cmd = "cat " + hostnameFile;
                string szNetBiosName = null;
                // The current name is read from the unit, trimmed, and used as the sed pattern.
                // Every occurrence of it in /etc/hostname and /etc/hosts is replaced, not only the
                // hostname line.
                b = appClass.winSCP.DoCommandOutput(cmd, out szNetBiosName);
                if (b)
                {
                    string trimmed = szNetBiosName.Trim();
                    if (trimmed != hostname)
                    {
                        // The remount happens only on a read-only system and only once, because
                        // isReadWrite is shared with the second edit. If the remount fails, b is
                        // false and the sed commands are skipped.
                        if (appClass.isReadOnlyFS && !isReadWrite)
                        {
                            b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                            if (b)
                            {
                                isReadWrite = true;
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                        }
                        if (b)
                        {
                            // The results of the two sed commands are not checked before sync.
                            // Only the second one is left in b, and b is reassigned by the grep
                            // below.
                            cmd = "sed -i 's/" + SedPatternEscape(trimmed) + "/" + SedReplacementEscape(hostname) + "/g' " + hostnameFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            cmd = "sed -i 's/" + SedPatternEscape(trimmed) + "/" + SedReplacementEscape(hostname) + "/g' " + hostsFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            appClass.winSCP.DoCommand("sync");
                        }
                    }
                }

                // Get AP password from /etc/config
                cmd = "grep '^wlanapwpassid=' " + editFile;
                string szAPPassword = null;
                b = appClass.winSCP.DoCommandOutput(cmd, out szAPPassword);
                if (b)
                {
                    // grep returns the whole line, so the pattern is the full current line. For
                    // example, wlanapwpassid=OLD-1 becomes wlanapwpassid=P100-42.
                    string trimmed = szAPPassword.Trim();
                    string with = "wlanapwpassid=" + hostname;
                    if (trimmed != with)
                    {
                        if (appClass.isReadOnlyFS && !isReadWrite)
                        {
                            b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                            if (b)
                            {
                                isReadWrite = true;
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");

                            }
                        }
                        if (b)
                        {
                            cmd = "sed -i 's/" + SedPatternEscape(trimmed) + "/" + SedReplacementEscape(with) + "/g' " + editFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            appClass.winSCP.DoCommand("sync");
                        }
                    }
                }

                // The unit is remounted read-only again only if this method made it writable. A
                // unit that was already writable is left as it was.
                if (appClass.isReadOnlyFS && isReadWrite)
                {
                    appClass.winSCP.DoCommand("mount -o remount,ro /");
                    isReadWrite = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resets the Wi-Fi panel, then fills appClass.wifiConfig and the controls from
        /// /var/lib/connman/wifi.config. btnConfigureWifi_Click later compares the user's edits
        /// against these cached values.
        /// </summary>
        private void PopulateDoIPWifiSettings()
        {
            try
            {
                lblWifiSettings.Text = res_man.GetString("TXT_WIFI_SETTINGS", cul);
                lblWifiName.Content = res_man.GetString("TXT_WIFI_NAME", cul);
                lblWifiSecurity.Content = res_man.GetString("TXT_WIFI_SECURITY", cul);
                lblWifiPassword.Content = res_man.GetString("TXT_WIFI_PASSWORD", cul);
                txtWifiName.Text = String.Empty;
                cbxWifiSecurity.Items.Clear();
                // The order of these two items matters: index 0 is mapped to psk and index 1 to
                // none, both here and in btnConfigureWifi_Click.
                cbxWifiSecurity.Items.Add("WPA/WPA2 PSK");
                cbxWifiSecurity.Items.Add("None");
                txtWifiPassword.Text = String.Empty;
                btnConfigureWifi.Content = res_man.GetString("TXT_WIFI_CONFIGURE", cul);

                // Report and stop if SSH can't be established
                bool b = appClass.winSCP.IsConnected();
                if (!b)
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    return;
                }

                string wifiConfigFile = "/var/lib/connman/wifi.config";
                // If the file is missing, nothing is read and the defaults below are used. The UI
                // then shows an empty name and password with WPA/WPA2 PSK selected.
                if (appClass.winSCP.RemoteFileExists(wifiConfigFile))
                {
                    // Read wifi.config details
                    string key = "Name=";
                    string cmd = "grep '^" + key + "' " + wifiConfigFile;
                    string cmdResult = null;
                    b = appClass.winSCP.DoCommandOutput(cmd, out cmdResult);
                    if (b)
                    {
                        if (!String.IsNullOrEmpty(cmdResult))
                        {
                            // Only the first matching line is used. Removing the key length strips
                            // the prefix, so Name=Shop gives Shop.
                            string[] lines = cmdResult.Split(new char[] { '\n'});
                            if (lines.Length >= 1)
                            {
                                string trimmed = lines[0].Trim();
                                appClass.wifiConfig.Name = trimmed.Remove(0, key.Length);
                            }
                        }
                    }
                    // Each later key is read only if the previous command succeeded. A key with no
                    // matching line leaves its cached value as it was, and the chain continues.
                    if (b)
                    {
                        key = "Security=";
                        cmd = "grep '^" + key + "' " + wifiConfigFile;
                        cmdResult = null;
                        b = appClass.winSCP.DoCommandOutput(cmd, out cmdResult);
                        if (b)
                        {
                            if (!String.IsNullOrEmpty(cmdResult))
                            {
                                string[] lines = cmdResult.Split(new char[] { '\n' });
                                if (lines.Length >= 1)
                                {
                                    string trimmed = lines[0].Trim();
                                    appClass.wifiConfig.Security = trimmed.Remove(0, key.Length);
                                }
                            }
                        }
                    }
                    if (b)
                    {
                        key = "Passphrase=";
                        cmd = "grep '^" + key + "' " + wifiConfigFile;
                        cmdResult = null;
                        b = appClass.winSCP.DoCommandOutput(cmd, out cmdResult);
                        if (b)
                        {
                            if (!String.IsNullOrEmpty(cmdResult))
                            {
                                string[] lines = cmdResult.Split(new char[] { '\n' });
                                if (lines.Length >= 1)
                                {
                                    string trimmed = lines[0].Trim();
                                    appClass.wifiConfig.Passphrase = trimmed.Remove(0, key.Length);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Use defaults - set here just in case they don't exist
                    appClass.wifiConfig.Name = String.Empty;
                    // Here b is still true from IsConnected, so the UI below is filled with these
                    // defaults.
                    appClass.wifiConfig.Security = "psk";
                    appClass.wifiConfig.Passphrase = String.Empty;
                }

                // Populate UI
                if (b)
                {
                    txtWifiName.Text = appClass.wifiConfig.Name;
                    // Any security value other than psk, including an empty one, selects None.
                    if (appClass.wifiConfig.Security == "psk")
                    {
                        cbxWifiSecurity.SelectedIndex = 0;
                    }
                    else
                    {
                        cbxWifiSecurity.SelectedIndex = 1;
                    }
                    txtWifiPassword.Text = appClass.wifiConfig.Passphrase;
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
        }

        private void cbxWifiSecurity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes the panel's Wi-Fi values to the unit. It edits the existing wifi.config with sed,
        /// or creates the file with echo if it is missing. After any change it removes the wifi_*
        /// files, restores a read-only mount, closes the SSH session and reports the result in a
        /// message box.
        /// </summary>
        private void btnConfigureWifi_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike the other methods here, this handler opens the session itself if it isn't
                // connected. It closes the session before returning, so later calls that only
                // check IsConnected will report a connection failure.
                bool b = (appClass.winSCP.IsConnected() || appClass.winSCP.Connect());
                if (b)
                {
                    // Use this to set file system to read/write if read-only
                    bool isReadWrite = false;

                    // Use this to perform backup if needed
                    bool updated = false;

                    string wifi_config_folder = "/var/lib/connman/";
                    string wifiConfigFile = wifi_config_folder + "wifi.config";
                    if (appClass.winSCP.RemoteFileExists(wifiConfigFile))
                    {
                        // A field is rewritten only if the text box differs from the cached value.
                        // The sed pattern is built from that cached value, so if the cache doesn't
                        // match the file, sed changes nothing but the command can still succeed.
                        if (txtWifiName.Text != appClass.wifiConfig.Name)
                        {
                            if (appClass.isReadOnlyFS && !isReadWrite)
                            {
                                b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                                if (b)
                                {
                                    isReadWrite = true;
                                }
                                else
                                {
                                    // After a failed remount, b is false. The b && check below
                                    // then skips the sed, and the final message reports failure.
                                    MessageBox.Show(res_man.GetString("TXT_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                                }
                            }
                            string key = "Name=";
                            string OldText = key + appClass.wifiConfig.Name;
                            string NewText = key + txtWifiName.Text;
                            // For example, changing the name from Shop to Lab runs
                            // s/Name=Shop/Name=Lab/g on the file. The cache is updated only if the
                            // command succeeds.
                            string cmd = "sed -i 's/" + SedPatternEscape(OldText) + "/" + SedReplacementEscape(NewText) + "/g' " + wifiConfigFile;
                            b = b && appClass.winSCP.DoCommand(cmd);
                            if (b)
                            {
                                appClass.wifiConfig.Name = txtWifiName.Text;
                            }
                            // updated is set even if the edit failed, so the wifi_* cleanup still
                            // runs for a partly applied change.
                            updated = true;
                        }

                        if (b)
                        {
                            string newTag;
                            // This is the same index mapping as in PopulateDoIPWifiSettings: 0
                            // means psk, and anything else means none.
                            if (cbxWifiSecurity.SelectedIndex == 0)
                            {
                                newTag = "psk";
                            }
                            else
                            {
                                newTag = "none";
                            }
                            if (newTag != appClass.wifiConfig.Security)
                            {
                                if (appClass.isReadOnlyFS && !isReadWrite)
                                {
                                    b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                                    if (b)
                                    {
                                        isReadWrite = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show(res_man.GetString("TXT_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                                    }
                                }
                                string key = "Security=";
                                string OldText = key + appClass.wifiConfig.Security;
                                string NewText = key + newTag;
                                string cmd = "sed -i 's/" + SedPatternEscape(OldText) + "/" + SedReplacementEscape(NewText) + "/g' " + wifiConfigFile;
                                b = b && appClass.winSCP.DoCommand(cmd);
                                if (b)
                                {
                                    appClass.wifiConfig.Security = newTag;
                                }
                                updated = true;
                            }
                        }

                        if (b)
                        {
                            // The passphrase is compared and replaced the same way. The old and
                            // new text are escaped for sed, so a passphrase containing /, & or '
                            // does not break the command.
                            if (txtWifiPassword.Text != appClass.wifiConfig.Passphrase)
                            {
                                if (appClass.isReadOnlyFS && !isReadWrite)
                                {
                                    b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                                    if (b)
                                    {
                                        isReadWrite = true;
                                    }
                                    else
                                    {
                                        MessageBox.Show(res_man.GetString("TXT_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                                    }
                                }
                                string key = "Passphrase=";
                                string OldText = key + appClass.wifiConfig.Passphrase;
                                string NewText = key + txtWifiPassword.Text;
                                string cmd = "sed -i 's/" + SedPatternEscape(OldText) + "/" + SedReplacementEscape(NewText) + "/g' " + wifiConfigFile;
                                b = b && appClass.winSCP.DoCommand(cmd);
                                if (b)
                                {
                                    appClass.wifiConfig.Passphrase = txtWifiPassword.Text;
                                }
                                updated = true;
                            }
                        }
                    }
                    else
                    {
                        // Creating the file needs a writable root as well, using the same single
                        // remount that the edit path uses.
                        if (appClass.isReadOnlyFS && !isReadWrite)
                        {
                            b = appClass.winSCP.DoCommand("mount -o remount,rw /");
                            if (b)
                            {
                                isReadWrite = true;
                            }
                            else
                            {
                                MessageBox.Show(res_man.GetString("TXT_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }

                        // The C# \n puts a real newline inside the single-quoted text, so the new
                        // file starts with the [service_home] line followed by Type=wifi. The >
                        // redirection replaces any existing content.
                        string cmd = "echo -e '[service_home]\nType=wifi' > " + wifiConfigFile;
                        b = b && appClass.winSCP.DoCommand(cmd);
                        updated = true;

                        if (b)
                        {
                            string key = "Name=";
                            string Text = key + txtWifiName.Text;
                            // The name and passphrase can contain user input, so they are
                            // shell-escaped for the single quotes. The security line below needs
                            // no escaping because it can only be psk or none.
                            cmd = "echo '" + ShellQuoteEscape(Text) + "' >> " + wifiConfigFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            if (b)
                            {
                                appClass.wifiConfig.Name = txtWifiName.Text;
                            }
                        }

                        if (b)
                        {
                            string newTag;
                            if (cbxWifiSecurity.SelectedIndex == 0)
                            {
                                newTag = "psk";
                            }
                            else
                            {
                                newTag = "none";
                            }
                            string key = "Security=";
                            string Text = key + newTag;
                            cmd = "echo '" + Text + "' >> " + wifiConfigFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            if (b)
                            {
                                appClass.wifiConfig.Security = newTag;
                            }
                        }

                        if (b)
                        {
                            string key = "Passphrase=";
                            string Text = key + txtWifiPassword.Text;
                            cmd = "echo '" + ShellQuoteEscape(Text) + "' >> " + wifiConfigFile;
                            b = appClass.winSCP.DoCommand(cmd);
                            if (b)
                            {
                                appClass.wifiConfig.Passphrase = txtWifiPassword.Text;
                            }
                        }
                    }

                    // After any change, files matching wifi_* in the same folder are removed. The
                    // removal's result joins b, so both decide the success message.
                    if (updated)
                    {
                        string backupFiles = wifi_config_folder + "wifi_*";
                        b = appClass.winSCP.RemoveRemoteFiles(backupFiles) && b;
                        appClass.winSCP.DoCommand("sync");
                    }

                    // The unit is made read-only again only if this handler remounted it. This
                    // runs whether or not the edits succeeded.
                    if (appClass.isReadOnlyFS && isReadWrite)
                    {
                        appClass.winSCP.DoCommand("mount -o remount,ro /");
                        isReadWrite = false;
                    }

                    appClass.winSCP.Disconnect();

                    if (b)
                    {
                        MessageBox.Show(res_man.GetString("TXT_WIFI_CONFIGURE_SUCCESS", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        MessageBox.Show(res_man.GetString("TXT_WIFI_CONFIGURE_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    MessageBox.Show(res_man.GetString("TXT_CONN_FAILED", cul), res_man.GetString("TXT_WIFI_CONFIGURE", cul), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Moves the unit's addresses onto the subnet that the web service assigns for this part
        /// and serial number. It rewrites the first three octets in the network interfaces file and
        /// the dnsmasq SoftAp0 file. It returns true only when both edits succeed, and false when
        /// nothing needed changing or anything failed.
        /// </summary>
        unsafe private bool SetDoIPUnitIPAddress()
        {
            bool ret = false;

            try
            {
                // Retrieve current IP address
                string curip = String.Empty;
                ushort IPport = 0;
                byte ip0 = 0;
                byte ip1 = 0;
                byte ip2 = 0;
                byte ip3 = 0;
                // The method is unsafe because it passes the addresses of these locals to the
                // native call, which fills in the current address. A result of 0 means success,
                // and only then is curip set.
                int rc = DACommsRNDISWrapper._GetHostDetails(&IPport, &ip0, &ip1, &ip2, &ip3);
                if (rc == 0)
                {
                    curip = ip0.ToString() + "." + ip1.ToString() + "." + ip2.ToString() + "." + ip3.ToString();
                    Trace.WriteLine("current USB IP addr = " + curip);
                }

                string newip = _WebServiceAWS.GetUnitIPAddress(appClass.PartNumber, appClass.SerialNumber);
                Trace.WriteLine("required USB IP addr = " + newip);

                // Nothing is changed unless both addresses are known and they differ.
                if (!String.IsNullOrEmpty(curip) && !String.IsNullOrEmpty(newip) && (curip != newip))
                {
                    // Do nothing if SSH can't be established
                    bool ok = appClass.winSCP.IsConnected();
                    if (ok)
                    {
                        // Use this to set file system to read/write if read-only
                        bool isReadWrite = false;

                        string etc = "/etc/network/";
                        string interfacesFile = etc + "interfaces";
                        string dnsmasqFile = "/etc/dnsmasq.d/SoftAp0";

                        if (appClass.isReadOnlyFS && !isReadWrite)
                        {
                            ok = appClass.winSCP.DoCommand("mount -o remount,rw /");
                            if (ok)
                            {
                                isReadWrite = true;
                            }
                            else
                            {
                                UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n");
                            }
                        }
                        if (ok)
                        {
                            string curip_minus_end = curip.Substring(0, curip.LastIndexOf('.'));
                            string newip_minus_end = newip.Substring(0, newip.LastIndexOf('.'));

                            // Update
                            string cmd = "sed -i 's/" + SedPatternEscape(curip_minus_end) + "/" + SedReplacementEscape(newip_minus_end) + "/g' " + interfacesFile;
                            ok = appClass.winSCP.DoCommand(cmd);
                            bool isInterfacesUpdated = ok;
                            // The domain test only decides whether success is traced. It has no
                            // effect on the edits or on the return value.
                            if (ok && appClass.domain.ToLower().Contains("corp-lan.example"))
                            {
                                Trace.WriteLine("Updated interfaces file OK.");
                            }

                            // Update
                            cmd = "sed -i 's/" + SedPatternEscape(curip_minus_end) + "/" + SedReplacementEscape(newip_minus_end) + "/g' " + dnsmasqFile;
                            ok = appClass.winSCP.DoCommand(cmd);
                            if (ok && appClass.domain.ToLower().Contains("corp-lan.example"))
                            {
                                Trace.WriteLine("Updated SoftAp0 file OK.");
                            }

                            appClass.winSCP.DoCommand("sync");

                            // ok now holds only the second sed result, so the first result saved
                            // in isInterfacesUpdated is combined with it here.
                            ret = isInterfacesUpdated && ok;
                        }

                        if (appClass.isReadOnlyFS && isReadWrite)
                        {
                            appClass.winSCP.DoCommand("mount -o remount,ro /");
                            isReadWrite = false;
                        }
                    }
                    else
                    {
                        UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Writes 0x01 or 0x00 to register 0xFE of I2C device 0x50 on bus 1, with GPIO 7 driven low
        /// during the write and high afterwards, then reads the register back. It returns true only
        /// if every step ran and the value read back matches the one written.
        /// </summary>
        private bool EnableDisableDoIP(bool isEnable)
        {
            bool ret;
            try
            {
                // Do nothing if SSH can't be established
                ret = appClass.winSCP.IsConnected();
                if (ret)
                {
                    // The pin is exported through sysfs only if its directory is missing. The
                    // variable path is then reused for each command string.
                    string path = "/sys/class/gpio/gpio7";
                    if (!appClass.winSCP.RemoteFileExists(path))
                    {
                        path = "echo 7 > /sys/class/gpio/export";
                        ret = appClass.winSCP.DoCommand(path);
                    }
                    else
                    {
                        ret = true;
                    }
                    if (ret)
                    {
                        path = "echo out > /sys/class/gpio/gpio7/direction";
                        ret = appClass.winSCP.DoCommand(path);
                        if (ret)
                        {
                            // The pin is set low before i2cset and high again after it. Each step
                            // runs only if the previous one succeeded, so the first failure stops
                            // the sequence.
                            path = "echo 0 > /sys/class/gpio/gpio7/value";
                            ret = appClass.winSCP.DoCommand(path);
                            if (ret)
                            {
                                string enable;
                                if (isEnable)
                                {
                                    enable = "0x01";
                                }
                                else
                                {
                                    enable = "0x00";
                                }
                                path = "i2cset -y 1 0x50 0xFE " + enable;
                                ret = appClass.winSCP.DoCommand(path);
                                if (ret)
                                {
                                    path = "echo 1 > /sys/class/gpio/gpio7/value";
                                    ret = appClass.winSCP.DoCommand(path);
                                    if (ret)
                                    {
                                        path = "i2cget -y 1 0x50 0xFE";
                                        string szCmdOutput = null;
                                        ret = appClass.winSCP.DoCommandOutput(path, out szCmdOutput);
                                        if (ret)
                                        {
                                            if (!String.IsNullOrEmpty(szCmdOutput))
                                            {
                                                string trimmed = szCmdOutput.Trim();
                                                // The trimmed i2cget output must be exactly the text
                                                // that was written, for example 0x01, for the call
                                                // to count as a success.
                                                ret = (trimmed == enable);
                                            }
                                            else
                                            {
                                                ret = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Any failed step in the chain, including a readback mismatch, is reported as
                    // error 13. An exception returns false without showing a message.
                    if (!ret)
                    {
                        UpdateInfoWindowText("USB error 13\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads register 0xFE of I2C device 0x50 on bus 1. The return value says whether the read
        /// worked, and isEnabled says whether the value is nonzero. isEnabled stays false whenever
        /// the read fails.
        /// </summary>
        private bool CheckEnabledDoIP(out bool isEnabled)
        {
            isEnabled = false;
            bool ret;
            try
            {
                // Do nothing if SSH can't be established
                ret = appClass.winSCP.IsConnected();
                if (ret)
                {
                    string cmd = "i2cget -y 1 0x50 0xFE";
                    string szCmdOutput = null;
                    ret = appClass.winSCP.DoCommandOutput(cmd, out szCmdOutput);
                    if (ret)
                    {
                        if (!String.IsNullOrEmpty(szCmdOutput))
                        {
                            string trimmed = szCmdOutput.Trim();
                            // Any output other than 0x00 counts as enabled, so both 0x01 and 0xff
                            // give true.
                            isEnabled = (trimmed != "0x00");
                        }
                        else
                        {
                            // Empty output counts as a failed read, so error 14 is reported and
                            // isEnabled stays false.
                            ret = false;
                        }
                    }
                    if (!ret)
                    {
                        UpdateInfoWindowText("USB error 14\r\n");
                    }
                }
                else
                {
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                ret = false;
            }
            return ret;
        }
    }
}
