/*
 * Drives two parts of the window: the registration address form and the reading of saved DTC slots
 * from a DAVINA adapter through DACommsWrapper. The form part resets and re-lays the address
 * fields for independent (non-franchised) entry and can pre-fill them from the device picked at
 * login. It also runs a country → town → dealer chain of dropdowns, where each selection reloads
 * the next list from the web service and the chosen dealer fills the contact fields through the
 * pagCodes dictionary. The DTC part lists the adapter and configures it, then reads the slot
 * status with a 'c' command and the flash contents with 'a' commands, storing results in
 * appClass.dtcInfo keyed 1 to 5. Read_DTC_save_blocks_used must run before DTC_save_blocks_used,
 * because it creates the dtcInfo entries whose block_end and data buffer the full read uses. Both
 * readers share the appClass.isListDevicesOK and isDAVINAHostConfigureOK flags and clear them
 * after every attempt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Formatters.Binary;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace SelteRio
{
    public partial class Window1
    {
        /// <summary>
        /// Puts the form back into its neutral state before new input: every field label returns to
        /// black and all four email warning labels are hidden again.
        /// </summary>
        private void ClearErrorLabels()
        {
            // Reset red labels
            lblLine1.Foreground = System.Windows.Media.Brushes.Black;
            lblLine2.Foreground = System.Windows.Media.Brushes.Black;
            lblName.Foreground = System.Windows.Media.Brushes.Black;
            lblPAGCode.Foreground = System.Windows.Media.Brushes.Black;
            lblPostcode.Foreground = System.Windows.Media.Brushes.Black;
            lblEmail.Foreground = System.Windows.Media.Brushes.Black;
            lblReEnterEmail.Foreground = System.Windows.Media.Brushes.Black;
            lblTelephone.Foreground = System.Windows.Media.Brushes.Black;
            lblTown.Foreground = System.Windows.Media.Brushes.Black;
            lblCompanyName.Foreground = System.Windows.Media.Brushes.Black;
            lblCountry.Foreground = System.Windows.Media.Brushes.Black;


            //reset hidden email warning labels;
            lblEmailWarn1.Visibility = System.Windows.Visibility.Hidden;
            lblEmailWarn2.Visibility = System.Windows.Visibility.Hidden;
            lblEmailWarn3.Visibility = System.Windows.Visibility.Hidden;
            lblEmailWarn4.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Switches the form to independent entry. It marks the session as not franchised, clears
        /// the inputs and hides the PAG code row. It then moves the rows into a tighter layout and
        /// swaps the town and dealer dropdowns for free-text boxes. If a device was chosen at
        /// login, it pre-fills the fields from that device's record.
        /// </summary>
        private void rbIndependant_Checked(object sender, RoutedEventArgs e) 
        {
            // Any exception from the web service or a missing column lands in the catch at the
            // end, which only keeps the message in a local. The handler then stops silently and
            // the form is left partly reset.
            try
            {
                //indicate not franchised
                appClass.isFranchised = false;

                //clear error labels
                ClearErrorLabels();

                //clear formulary
                cbxTownText.Items.Clear();
                // Only the listed boxes are emptied here; the dropdown items go too, so no stale
                // town or dealer choice survives the switch.
                cbxDealerText.Items.Clear();
                txtLine1Text.Text = string.Empty;
                txtLine2Text.Text = string.Empty;
                txtPAGCodeText.Text = string.Empty;
                txtCompanyNameText.Text = string.Empty;
                txtCountyText.Text = string.Empty;
                txtEmailText.Text = string.Empty;
                txtReEnterEmailText.Text = string.Empty;
                txtPostcodeText.Text = string.Empty;
                txtTelephoneText.Text = string.Empty;
                // The country list is rebuilt so the pre-fill below has entries to match against.
                AddCountries();

                //resposition and revisibilise
                lblPAGCode.Visibility = System.Windows.Visibility.Hidden;
                txtPAGCodeText.Visibility = System.Windows.Visibility.Hidden;

                // Left column layout: rows are 25 units apart starting at a top of 100. Labels sit
                // at left 8, and their text boxes sit at left 117 and one unit lower so the text
                // lines up with the label.
                lblName.Margin = new Thickness(8, 100, 0, 0);
                lblEmail.Margin = new Thickness(8, 125, 0, 0);
                lblReEnterEmail.Margin = new Thickness(8, 150, 0, 0);
                lblCompanyName.Margin = new Thickness(8, 175, 0, 0);
                lblTelephone.Margin = new Thickness(8, 200, 0, 0);

                // Two warning labels sit beside each email row, 10 units apart. The pair at
                // 118/128 flanks the email row at 125, and the pair at 153/163 flanks the re-enter
                // row at 150.
                lblEmailWarn1.Margin = new Thickness(327, 118, 0, 0);
                lblEmailWarn2.Margin = new Thickness(327, 128, 0, 0);
                lblEmailWarn3.Margin = new Thickness(327, 153, 0, 0);
                lblEmailWarn4.Margin = new Thickness(327, 163, 0, 0);

                txtNameText.Margin = new Thickness(117, 101, 0, 0);
                txtEmailText.Margin = new Thickness(117, 126, 0, 0);
                txtReEnterEmailText.Margin = new Thickness(117, 151, 0, 0);
                txtCompanyNameText.Margin = new Thickness(117, 176, 0, 0);
                // In independent mode the company is typed freely, so the text box is shown and
                // the dealer dropdown is hidden.
                txtCompanyNameText.Visibility = System.Windows.Visibility.Visible;
                cbxDealerText.Visibility = System.Windows.Visibility.Hidden;
                txtTelephoneText.Margin = new Thickness(117, 201, 0, 0);

                // Right-hand address column: labels at left 340 and boxes at left 450, with the
                // same 25-unit spacing running from 100 down to the country row at 225.
                lblLine1.Margin = new Thickness(340, 100, 0, 0);
                lblLine2.Margin = new Thickness(340, 125, 0, 0);
                lblTown.Margin = new Thickness(340, 150, 0, 0);
                // The town is also typed freely here, replacing the town dropdown that the PAG
                // chain fills.
                txtTownText.Visibility = System.Windows.Visibility.Visible;
                cbxTownText.Visibility = System.Windows.Visibility.Hidden;
                lblCounty.Margin = new Thickness(340, 175, 0, 0);
                lblPostcode.Margin = new Thickness(340, 200, 0, 0);
                lblCountry.Margin = new Thickness(340, 225, 0, 0);

                txtLine1Text.Margin = new Thickness(450, 101, 0, 0);
                txtLine2Text.Margin = new Thickness(450, 126, 0, 0);
                txtTownText.Margin = new Thickness(450, 151, 0, 0);
                txtCountyText.Margin = new Thickness(450, 176, 0, 0);
                txtPostcodeText.Margin = new Thickness(450, 201, 0, 0);
                cbxCountryText.Margin = new Thickness(450, 226, 0, 0);

                // The required-fields note is placed under the last row (country at 225).
                lblRequiredFields.Margin = new Thickness(568, 242, 0, 0);

                // A ptbid of zero or less skips the lookup, and the form stays blank.
                if (appClass.ptbid > 0)//if device picked on login page
                {
                    DataView deviceInfo = null;
                    DataTable dtDevicesInfo = null;
                    DataSet dsDevicesInfo;
                    // isAWSDatabase picks which service answers. Both return a DataSet that goes
                    // through the same null checks below.
                    if (appClass.isAWSDatabase)
                    {
                        dsDevicesInfo = _WebServiceAWS.GetActiveDeviceStatus(appClass.ptbid);

                    }
                    else
                    { dsDevicesInfo = _WebService.GetActiveDeviceStatus(appClass.ptbid); }

                    // Check if we got a valid dataset back from the web service
                    if (dsDevicesInfo != null)
                    {
                        // Load the datatable with the contents of the dataset
                        dtDevicesInfo = dsDevicesInfo.Tables[0];
                    }

                    // Check if we have a valid device table
                    if (dtDevicesInfo != null)
                    {
                        // Load the data view with the contents of the device data table
                        deviceInfo = dtDevicesInfo.DefaultView;
                    }

                    // A null DataSet or table leaves deviceInfo null, so nothing is pre-filled and
                    // no error is shown.
                    if (deviceInfo != null)
                    {
                        AddCountries();

                        // currentDevice is set for every row, so with several rows the last row's
                        // Name is kept. Contact details come only from rows whose distributor
                        // matches, and a later matching row overwrites an earlier one.
                        foreach (DataRowView drv in deviceInfo)
                        {
                            appClass.currentDevice = drv["Name"].ToString();
                            // The column value is lowercased before it is compared with a fixed
                            // lowercase distributor name, so differences in letter case still
                            // match.
                            if (drv["Distributor"].ToString().ToLower() == "valtelio ltd")
                            {
                                txtNameText.Text = drv["CustomerName"].ToString();
                                txtCompanyNameText.Text = drv["CompanyName"].ToString();
                                txtEmailText.Text = drv["Email"].ToString();
                                // Both email boxes get the same value, so the confirmation check
                                // is satisfied from the start.
                                txtReEnterEmailText.Text = drv["Email"].ToString();

                                //select telephone if present or mobile telephone if not
                                if (drv["Telephone"].ToString() == string.Empty && drv["TelephoneMobile"].ToString() != string.Empty)
                                {
                                    // The mobile number is used only when the landline is empty
                                    // and the mobile is not. In every other case the landline is
                                    // used, even if it is empty.
                                    txtTelephoneText.Text = drv["TelephoneMobile"].ToString();
                                }
                                else { txtTelephoneText.Text = drv["Telephone"].ToString(); }

                                txtLine1Text.Text = drv["Line1"].ToString();
                                txtLine2Text.Text = drv["Line2"].ToString();
                                txtTownText.Text = drv["Town"].ToString();
                                txtCountyText.Text = drv["County"].ToString();

                                // Linear search for the item whose text equals the Country column
                                // exactly. If nothing matches, the country selection is left
                                // unchanged.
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
                }
            }
            catch (Exception ex) { string str = ex.Message; }
        }

        /// <summary>
        /// A new country invalidates the chosen town. The town list is reloaded only for the
        /// non-AWS service, so in AWS mode the existing town items stay.
        /// </summary>
        private void cbxCountryText_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the town first means no town from the previous country stays selected while
            // the list is rebuilt.
            cbxTownText.SelectedIndex = -1;
            if (!appClass.isAWSDatabase)
            {
                AddPAGTowns();
            }
            
        }

        /// <summary>
        /// add the list of PAG towns to the drop-down
        /// </summary>
        private void AddPAGTowns()
        {
            //town is a dropdown that needs the country selected first, so populate that first.
            if (cbxCountryText.SelectedValue != null)
            {
                // An empty country string does nothing and keeps the current towns. Only a null
                // selection, handled in the else branch, empties the list.
                if (cbxCountryText.SelectedValue.ToString() != string.Empty)
                {
                    // Town lookup result: a null DataSet or table leaves the view null, and the
                    // list below is not touched.
                    DataView PAGTowns = null;
                    DataTable PAGTownsTable = null;
                    // Get a dataset with the contents of the town table
                    DataSet dsPAGTowns = _WebService.GetPAGCodesTownsList(cbxCountryText.SelectedValue.ToString());

                    // Check if we got a valid dataset back from the web service
                    if (dsPAGTowns != null)
                    {
                        // Load the datatable with the contents of the dataset
                        PAGTownsTable = dsPAGTowns.Tables[0];
                    }

                    // Check if we have a valid town table
                    if (PAGTownsTable != null)
                    {
                        // Load the data view with the contents of the town data table
                        PAGTowns = PAGTownsTable.DefaultView;
                    }
                    if (PAGTowns != null)
                    {
                        // The list is cleared only once a view has come back, so a failed lookup
                        // keeps the previous towns.
                        cbxTownText.Items.Clear();
                        foreach (DataRowView drv in PAGTowns)
                        {
                            // Towns are added in row order, and any duplicates from the service
                            // are kept, unlike the dealer list.
                            cbxTownText.Items.Add(drv["Town"].ToString());
                        }
                    }
                }
            }
            else
            {
                // With no country selected there is nothing to filter by, so the town list is
                // emptied.
                cbxTownText.Items.Clear();
            }
        }

        /// <summary>
        /// Same pattern one level down: a new town drops the selected dealer and rebuilds the
        /// dealer list. This runs for both database modes.
        /// </summary>
        private void cbxTownText_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbxDealerText.SelectedIndex = -1;
            AddPAGDealers();
        }

        /// <summary>
        /// populate the list boxes with pag companies
        /// </summary>
        private void AddPAGDealers()
        {
            // As with towns, a null selection empties the dealer list, while an empty string
            // leaves it untouched.
            if (cbxTownText.SelectedValue != null)
            {
                
                if (cbxTownText.SelectedValue.ToString() != string.Empty)
                {
                    DataView PAGDealers = null;
                    DataTable PAGDealersTable = null;
                    // Dealers are queried by the town text alone; the selected country is not
                    // passed.
                    DataSet dsPAGDealers = _WebService.GetPAGCodesDealerList(cbxTownText.SelectedValue.ToString());

                    // Check if we got a valid dataset back from the web service
                    if (dsPAGDealers != null)
                    {
                        // Load the datatable with the contents of the dataset
                        PAGDealersTable = dsPAGDealers.Tables[0];
                    }

                    // Check if we have a valid dealer table
                    if (PAGDealersTable != null)
                    {
                        // Load the data view with the contents of the dealer data table
                        PAGDealers = PAGDealersTable.DefaultView;
                    }
                    if (PAGDealers != null)
                    {
                        // Cleared only when the lookup succeeded, so on failure the old dealers
                        // and the old pagCodes stay together.
                        cbxDealerText.Items.Clear();

                        //rebuild pagcodes dictionary
                        pagCodes = new Dictionary<string, PAGCodes>();

                        foreach (DataRowView drv in PAGDealers)
                        {
                            // Every column of the row is copied, including ones the form never
                            // shows. The whole record is kept for the selected dealer.
                            PAGCodes p = new PAGCodes();

                            p.Addr_1 = drv["Addr_1"].ToString();
                            p.Addr_2 = drv["Addr_2"].ToString();
                            p.Addr_3 = drv["Addr_3"].ToString();
                            p.Brand_Code = drv["FK_BrandCode"].ToString();
                            p.Brand_Number = drv["Brand_Number"].ToString();
                            p.Country_Code = drv["FK_Country_Code"].ToString();
                            p.Dealership_Number = drv["Dealership_Number"].ToString();
                            p.District = drv["District"].ToString();
                            p.Email = drv["Email"].ToString();
                            p.Fax = drv["Fax"].ToString();
                            p.Latitude = drv["Latitude"].ToString();
                            p.Longitude = drv["Longitude"].ToString();
                            p.NSC_Number = drv["NSC_Number"].ToString();
                            p.PostCode = drv["PostCode"].ToString();
                            p.Status_Short_Name = drv["Status_Short_Name"].ToString();
                            p.Telecom_Number = drv["Telecom_Number"].ToString();
                            p.Town = drv["Town"].ToString();
                            p.Trading_Title = drv["Trading_Title"].ToString();
                            p.URL = drv["URL"].ToString();

                            //there's a lot of duplicates so cull the list to distinct values only
                            string title = drv["Trading_Title"].ToString() + " - [" + drv["Dealership_Number"].ToString() + "]";
                            if (!pagCodes.ContainsKey(title))
                            {
                                pagCodes.Add(title, p);
                                cbxDealerText.Items.Add(title);
                            }
                        }
                    }
                }
            }
            else
            {
                cbxDealerText.Items.Clear();
            }

        }

        /// <summary>
        /// A dealer selection first clears the contact fields and resets selectedPAGCode to an
        /// empty record. It then copies the matching record in. If the selection is null or has no
        /// matching key, the fields stay empty and selectedPAGCode stays blank.
        /// </summary>
        private void cbxDealerText_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //clear the pag information fields
            txtPAGCodeText.Text = string.Empty;
            // The PAG code box is emptied here, and this handler never sets it again.
            txtNameText.Text = string.Empty;
            txtEmailText.Text = string.Empty;
            txtReEnterEmailText.Text = string.Empty;
            txtCompanyNameText.Text = string.Empty;
            txtTelephoneText.Text = string.Empty;
            txtLine1Text.Text = string.Empty;
            txtLine2Text.Text = string.Empty;
            txtCountyText.Text = string.Empty;
            txtPostcodeText.Text = string.Empty;

            //refresh selected dealer
            selectedPAGCode = new PAGCodes();

            if (cbxDealerText.SelectedValue != null)
            {
                // A linear scan over the keys. Since the keys are unique, the first match is the
                // only match.
                foreach (KeyValuePair<string, PAGCodes> p in pagCodes)
                {
                    if (p.Key == cbxDealerText.SelectedValue.ToString())
                    {
                        txtLine1Text.Text = p.Value.Addr_1;
                        txtLine2Text.Text = p.Value.Addr_2;
                        txtCompanyNameText.Text = p.Value.Trading_Title;
                        // Field mapping: District fills County, Trading_Title fills company,
                        // Telecom_Number fills telephone, and Addr_3 and Town are not shown.
                        txtCountyText.Text = p.Value.District;
                        txtEmailText.Text = p.Value.Email;
                        txtReEnterEmailText.Text = p.Value.Email;
                        txtPostcodeText.Text = p.Value.PostCode;
                        txtTelephoneText.Text = p.Value.Telecom_Number;
                        // The full record is kept, including fields with no box on the form.
                        selectedPAGCode = p.Value;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole saved content of one slot (slotNum 1 to 5) into
        /// appClass.dtcInfo[slotNum].data. It reads in chunks of up to 100 bytes starting at that
        /// slot's flash address. The entry, with its block_end length and data buffer, must already
        /// exist from Read_DTC_save_blocks_used. If it is missing, the lookup throws and the label
        /// shows the error text.
        /// </summary>
        private unsafe void DTC_save_blocks_used(int slotNum)
        {
            //read the encoded DTC information code from the data chip in the DAVINA adapter
            lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFO_PLEASE_WAIT", cul);
            // A single buffer holds both the command sent and the reply written back by the native
            // call.
            byte[] ReceiveBytes_dtc = new byte[300];
            byte index;
            // block is the current flash address and block_end the bytes still to read. i is the
            // write position in the slot's data buffer and keeps growing across all chunks.
            int block_end, i = 0, block, j, slotMask = 0, baseAddress = 0;
            int[] block_ends = new int[5] { 0, 0, 0, 0, 0 };
            slotMask = 0;
            baseAddress = 0;
            try
            {
                // _ListDevices returning 1 counts as success. After one failed try, up to 100 more
                // are made 250 ms apart, which is about 25 seconds of sleeping in the worst case.
                if (appClass.isListDevicesOK == false)
                {
                    if (DACommsWrapper._ListDevices() == 1)
                    {
                        appClass.isListDevicesOK = true;
                    }
                    else
                    {
                        for (int retryCount = 0; retryCount < 100; retryCount++)
                        {
                            if (DACommsWrapper._ListDevices() == 1)
                            {
                                appClass.isListDevicesOK = true;
                                break;
                            }
                            else
                            { Thread.Sleep(250); }
                        }



                    }
                }

                if (appClass.isListDevicesOK == true)
                {
                    // _HostConfigure returning 0 counts as success, with up to 5 tries 250 ms
                    // apart. If listing failed, this is skipped and the flag stays false.
                    if (appClass.isDAVINAHostConfigureOK == false)
                    {
                        int retryCount = 0;

                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            for (retryCount = 0; retryCount < 5; retryCount++)
                            {
                                if (DACommsWrapper._HostConfigure(0) == 0)
                                {
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                else
                                { Thread.Sleep(250); }

                            }
                        }
                    }
                }

                // A false configure flag, whether from listing or from configuring, goes to the
                // connection-failed message instead.
                if (appClass.isDAVINAHostConfigureOK == true)
                {
                    // The status request has no payload, so only these two bytes are sent. In the
                    // reply, byte 3 is a bit mask of slots holding data, and bytes 4 and 5 are the
                    // top 16 bits of the flash base address.
                    ReceiveBytes_dtc[0] = 0x63; //c
                    ReceiveBytes_dtc[1] = 0; //length = 0
                    // fixed pins the array so the native call can write into it while the garbage
                    // collector cannot move it.
                    fixed (byte* ReceiveBytes_p2 = ReceiveBytes_dtc)
                    {
                        int hr = DACommsWrapper._FlashTest(ReceiveBytes_p2, 2);
                        if (hr != 0)
                        {
                            // On a USB error slotMask stays 0, so the slot test below fails and
                            // nothing is read.
                            UpdateInfoWindowText("USB error 4\r\n");
                        }
                        else
                        {
                            slotMask = ReceiveBytes_dtc[3];
                            // Example: reply bytes 4 = 0x01 and 5 = 0x20 give 0x01, then 0x0100,
                            // then 0x0120, and after the 16-bit shift a base of 0x01200000.
                            baseAddress = ReceiveBytes_dtc[4];
                            baseAddress <<= 8;
                            baseAddress += ReceiveBytes_dtc[5];
                            baseAddress <<= 16;
                        }
                    }

                    // Slot numbers are 1-based and mask bits 0-based. For example, slot 3 gives
                    // index 2 and tests bit 0x04.
                    index = (byte)(slotNum - 1);
                    if ((slotMask & (1 << index)) == (1 << index))
                    {
                        // block_end is the slot's length taken from the status read. Each slot
                        // owns a 64 KiB region, so index 2 starts at base + 0x20000.
                        block_end = appClass.dtcInfo[index + 1].block_end;
                        block = baseAddress + (index * 65536);
                        while (block_end > 0)
                        {
                            // Read command layout: byte 2 is the byte count, capped at 100, and
                            // bytes 3 to 6 are the address, most significant byte first. Eight
                            // bytes are sent.
                            ReceiveBytes_dtc[0] = 0x61; //a
                            ReceiveBytes_dtc[1] = 0x01; //length = 1 byte
                            // Example: a length of 250 is read as chunks of 100, 100 and 50,
                            // because block_end drops by each byte copied.
                            if (block_end >= 100) ReceiveBytes_dtc[2] = 100;
                            else ReceiveBytes_dtc[2] = (byte)block_end;
                            ReceiveBytes_dtc[3] = (byte)(block >> 24);
                            ReceiveBytes_dtc[4] = (byte)(block >> 16);
                            ReceiveBytes_dtc[5] = (byte)(block >> 8);
                            ReceiveBytes_dtc[6] = (byte)(block & 0xFF);
                            fixed (byte* ReceiveBytes_p2 = ReceiveBytes_dtc)
                            {
                                int hr = DACommsWrapper._FlashTest(ReceiveBytes_p2, 8);
                                if (hr != 0)
                                {
                                    // On a failed call the loop is made to end after this pass.
                                    // The copy below still runs over whatever the reply length
                                    // byte says.
                                    block_end = 0;
                                }

                                // Reply byte 1 minus 2 is the number of payload bytes, which start
                                // at offset 4. Each copied byte moves i forward and, while bytes
                                // remain, lowers block_end and moves block on.
                                for (j = 0; j < (ReceiveBytes_p2[1] - 2); j++)
                                {
                                    appClass.dtcInfo[index + 1].data[i] = ReceiveBytes_p2[j + 4];
                                    if (block_end > 0)
                                    {
                                        block_end--;
                                        block++;
                                    }
                                    i++;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached when listing or configuring never succeeded.
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }

                //read the encoded DTC information ok
                lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_OK", cul);
            }
            catch (Exception ex) { lblDTCInformation.Content = res_man.GetString("TXT_READ_SAVED_DTC", cul) + slotNum.ToString() + res_man.GetString("TXT_INFORMATION_ERROR", cul); }
            finally
            {
                // The adapter is always reset and both flags cleared, even after an exception, so
                // the next read repeats listing and configuration from scratch.
                DACommsWrapper._ResetDevice();
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
            }

        }

        /// <summary>
        /// Button handler that rebuilds the slot overview. It connects and reads the status, which
        /// gives the slot mask, base address and each slot's length. For every present slot it
        /// creates a dtcInfo entry sized to that length, reads the slot's header and passes it to
        /// PopulateDTCInf. The adapter is reset afterwards, as in DTC_save_blocks_used.
        /// </summary>
        private unsafe void Read_DTC_save_blocks_used(object sender, RoutedEventArgs e)
        {
            byte[] ReceiveBytes_dtc = new byte[300];
            byte index;
            int block_end, block, j, slotMask = 0, baseAddress = 0;
            int[] block_ends = new int[5] { 0, 0, 0, 0, 0 };
            // 23 header bytes per slot, split by PopulateDTCInf into 3 date, 3 time and 17 VIN
            // bytes. The array is reused for each slot.
            byte[] data = new byte[23];
            slotMask = 0;
            baseAddress = 0;
            // A fresh dictionary on each press drops any data read earlier, so Add below cannot
            // hit an existing key.
            appClass.dtcInfo = new Dictionary<int, AppClass.DTCInfo>();

            try
            {

                if (appClass.isListDevicesOK == false)
                {
                    if (DACommsWrapper._ListDevices() == 1)
                        appClass.isListDevicesOK = true;
                    else
                    {
                        for (int retryCount = 0; retryCount < 100; retryCount++)
                        {
                            if (DACommsWrapper._ListDevices() == 1)
                            {
                                appClass.isListDevicesOK = true;
                                break;
                            }
                            else
                            { Thread.Sleep(250); }
                        }
                    }
                }

                if (appClass.isListDevicesOK == true)
                {
                    if (appClass.isDAVINAHostConfigureOK == false)
                    {

                        int retryCount = 0;

                        if (!appClass.isDAVINAHostConfigureOK)
                        {
                            for (retryCount = 0; retryCount < 5; retryCount++)
                            {
                                if (DACommsWrapper._HostConfigure(0) == 0)
                                {
                                    appClass.isDAVINAHostConfigureOK = true;
                                    break;
                                }
                                else
                                { Thread.Sleep(250); }

                            }
                        }
                    }
                }

                if (appClass.isDAVINAHostConfigureOK == true)
                {
                    ReceiveBytes_dtc[0] = 0x63; //c
                    ReceiveBytes_dtc[1] = 0; //length = 0
                    fixed (byte* ReceiveBytes_p2 = ReceiveBytes_dtc)
                    {
                        int hr = DACommsWrapper._FlashTest(ReceiveBytes_p2, 2);
                        if (hr != 0)
                        {
                            // On a USB error slotMask stays 0, so no entries are created and the
                            // slot loop below reads nothing.
                            UpdateInfoWindowText("USB error 5\r\n");
                        }
                        else
                        {
                            slotMask = ReceiveBytes_dtc[3];
                            baseAddress = ReceiveBytes_dtc[4];
                            baseAddress <<= 8;
                            baseAddress += ReceiveBytes_dtc[5];
                            baseAddress <<= 16;
                            // Each set mask bit has a two-byte length, most significant byte
                            // first: slot 1 at bytes 6–7, slot 2 at 8–9, up to slot 5 at 14–15.
                            // Example: 0x01 and 0x2C give a length of 300 and a 300-byte data
                            // buffer.
                            if ((ReceiveBytes_dtc[3] & 0x01) == 0x01)
                            {
                                block_ends[0] = ReceiveBytes_dtc[6];
                                block_ends[0] = block_ends[0] << 8;
                                block_ends[0] = block_ends[0] + ReceiveBytes_dtc[7];
                                AppClass.DTCInfo dtci = new AppClass.DTCInfo();
                                dtci.block_end = block_ends[0];
                                dtci.data = new byte[dtci.block_end];
                                appClass.dtcInfo.Add(1, dtci);
                            }
                            if ((ReceiveBytes_dtc[3] & 0x02) == 0x02)
                            {
                                block_ends[1] = ReceiveBytes_dtc[8];
                                block_ends[1] = block_ends[1] << 8;
                                block_ends[1] = block_ends[1] + ReceiveBytes_dtc[9];
                                AppClass.DTCInfo dtci = new AppClass.DTCInfo();
                                dtci.block_end = block_ends[1];
                                dtci.data = new byte[dtci.block_end];
                                appClass.dtcInfo.Add(2, dtci);
                            }
                            if ((ReceiveBytes_dtc[3] & 0x04) == 0x04)
                            {
                                block_ends[2] = ReceiveBytes_dtc[10];
                                block_ends[2] = block_ends[2] << 8;
                                block_ends[2] = block_ends[2] + ReceiveBytes_dtc[11];
                                AppClass.DTCInfo dtci = new AppClass.DTCInfo();
                                dtci.block_end = block_ends[2];
                                dtci.data = new byte[dtci.block_end];
                                appClass.dtcInfo.Add(3, dtci);
                            }
                            if ((ReceiveBytes_dtc[3] & 0x08) == 0x08)
                            {
                                block_ends[3] = ReceiveBytes_dtc[12];
                                block_ends[3] = block_ends[3] << 8;
                                block_ends[3] = block_ends[3] + ReceiveBytes_dtc[13];
                                AppClass.DTCInfo dtci = new AppClass.DTCInfo();
                                dtci.block_end = block_ends[3];
                                dtci.data = new byte[dtci.block_end];
                                appClass.dtcInfo.Add(4, dtci);
                            }
                            if ((ReceiveBytes_dtc[3] & 0x10) == 0x10)
                            {
                                block_ends[4] = ReceiveBytes_dtc[14];
                                block_ends[4] = block_ends[4] << 8;
                                block_ends[4] = block_ends[4] + ReceiveBytes_dtc[15];
                                AppClass.DTCInfo dtci = new AppClass.DTCInfo();
                                dtci.block_end = block_ends[4];
                                dtci.data = new byte[dtci.block_end];
                                appClass.dtcInfo.Add(5, dtci);
                            }
                        }
                    }
                    // Walks the five mask bits. Only slots with a set bit have a dtcInfo entry, so
                    // only they reach PopulateDTCInf.
                    index = 0;

                    while (index < 5)
                    {
                        if ((slotMask & (1 << index)) == (1 << index))
                        {
                            // One 52-byte read from the start of the slot's region gives enough to
                            // take the header from.
                            block_end = 52;
                            block = baseAddress + (index * 65536);
                            while (block_end > 0)
                            {
                                ReceiveBytes_dtc[0] = 0x61; //a
                                ReceiveBytes_dtc[1] = 0x01; //length = 1 byte
                                if (block_end >= 100) ReceiveBytes_dtc[2] = 100;
                                else ReceiveBytes_dtc[2] = (byte)block_end;
                                ReceiveBytes_dtc[3] = (byte)(block >> 24);
                                ReceiveBytes_dtc[4] = (byte)(block >> 16);
                                ReceiveBytes_dtc[5] = (byte)(block >> 8);
                                ReceiveBytes_dtc[6] = (byte)(block & 0xFF);
                                fixed (byte* ReceiveBytes_p2 = ReceiveBytes_dtc)
                                {
                                    int hr = DACommsWrapper._FlashTest(ReceiveBytes_p2, 8);
                                    // On error the loop still copies from the buffer once, then
                                    // ends.
                                    if (hr != 0) block_end = 0;

                                    j = 0;
                                    for (j = 0; j < 23; j++)
                                    {
                                        // The header is taken from reply offset 15, which is 11
                                        // bytes into the payload that starts at offset 4.
                                        data[j] = ReceiveBytes_p2[j + 15];
                                        if (block_end > 0)
                                        {
                                            block_end--;
                                            block++;
                                        }
                                    }
                                    // Copying 23 bytes leaves block_end at 29. Forcing it to 0
                                    // ends the loop, so each slot gets exactly one request.
                                    block_end = 0;
                                }
                            }
                            // Passes the 0-based index; PopulateDTCInf maps it to dtcInfo key
                            // index + 1.
                            PopulateDTCInf(data, index);
                        }
                        index++;
                    }
                }
                else
                {
                    // Reached when listing or configuring never succeeded.
                    UpdateInfoWindowText(res_man.GetString("TXT_CONN_FAILED", cul) + "\r\n");
                }
            }
            catch (Exception ex) { UpdateInfoWindowText(res_man.GetString("TXT_FAILED", cul) + "\r\n"); }
            finally
            {
                DACommsWrapper._ResetDevice();
                appClass.isDAVINAHostConfigureOK = false;
                appClass.isListDevicesOK = false;
            }

        }

        /// <summary>
        /// Turns bytes into uppercase hex, two characters per byte: {0x0A, 0xFF} gives "0AFF" and
        /// an empty array gives "". A null array throws.
        /// </summary>
        public static string BytesToString(byte[] bytes)
        {
            string hex = "";

            for (int i = 0; i < bytes.Length; i++)
            {
                // display byte in hex format with leading 0 always having 2 characters
                hex += bytes[i].ToString("X2");
            }

            return hex;
        }

        /// <summary>
        /// Replaces control bytes with spaces, then decodes one character per byte. The caller's
        /// array is changed in place. Bytes 0x00, 0x09, 0x0A and 0x0D are kept. Example: {0x41,
        /// 0x05, 0x42} becomes "A B". A null array is caught in the loop but then throws at
        /// GetString.
        /// </summary>
        private string BytesToAscii(byte[] bytes)
        {
            try
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] >= 0x01 && bytes[i] <= 0x08)
                    {
                        bytes[i] = 0x20;
                    }
                    else if (bytes[i] == 0x0B)
                    {
                        bytes[i] = 0x20;
                    }
                    else if (bytes[i] == 0x0C)
                    {
                        bytes[i] = 0x20;
                    }
                    else if (bytes[i] >= 0x0E && bytes[i] <= 0x1F)
                    {
                        bytes[i] = 0x20;
                    }
                }
            }
            catch (Exception ex) { }
            // Code page 28591 is ISO-8859-1, which maps every byte value to exactly one character.
            int ansiCodePage = 28591;
            Encoding ansi = Encoding.GetEncoding(ansiCodePage);
            return ansi.GetString(bytes);
        }

        /// <summary>
        /// Decodes the bytes as UTF-16 little-endian, two bytes per character. Any failure returns
        /// an empty string.
        /// </summary>
        private string BytesToAsciiUnicode(byte[] bytes)
        {
            string sret = string.Empty;
            try
            {
                Encoding utf16 = Encoding.GetEncoding("UTF-16");
                sret = utf16.GetString(bytes);
            }
            catch (Exception ex) { }
            return sret;
        }

        /// <summary>
        /// Fills one slot's row of controls from a 23-byte header. slotNum is 0-based here, while
        /// dtcInfo keys are slotNum+1. Any exception, such as a missing dtcInfo key, leaves the row
        /// only partly filled and is reported in the info window.
        /// </summary>
        private void PopulateDTCInf(byte[] data, int slotNum)
        {
            try
            {
                // Header layout: bytes 0–2 are the date, 3–5 the time and 6–22 the VIN.
                byte[] date = new byte[3], time = new byte[3], VIN = new byte[17];
                for (int i = 0; i < 3; i++)
                {
                    date[i] = data[i];
                }
                for (int i = 0; i < 3; i++)
                {
                    time[i] = data[i + 3];
                }
                for (int i = 0; i < 17; i++)
                {
                    VIN[i] = data[i + 6];
                }
                // All five cases follow the same steps, differing only in the slot's controls and
                // its dtcInfo key. A slotNum outside 0–4 changes nothing.
                switch (slotNum)
                {
                    case 0:
                        btnDownloadDTCSlot1.IsEnabled = true;
                        btnEraseDTCSlot1.IsEnabled = true;
                        // The VIN is shown with "?" replaced by "x". BytesToAscii also blanks
                        // control bytes in the VIN array itself.
                        txtSlot1VIN.Text = BytesToAscii(VIN);
                        txtSlot1VIN.Text = txtSlot1VIN.Text.Replace("?", "x");

                        // A date byte of 0xFF marks an unwritten date, which is left blank. The
                        // date is built as "d/m/y" text and parsed in that order, whatever the
                        // current culture.
                        if (date[0] != 0xFF && date[1] != 0xFF && date[2] != 0xFF)
                        {
                            // Example: bytes 5,3,24 give "5/3/24", which reads as 5 March 2024.
                            DateTime date_time_date = DateTime.ParseExact(date[0].ToString() + "/" + date[1].ToString() + "/" + date[2].ToString(), "d/M/y", System.Globalization.CultureInfo.InvariantCulture);
                            // The time is parsed with the current culture, so bytes 14, 5, 0 give
                            // "14:5:0" on today's date. These bytes are not checked for 0xFF, and
                            // a value that will not parse throws into the catch.
                            DateTime date_time_time = Convert.ToDateTime(time[0].ToString() + ":" + time[1].ToString() + ":" + time[2].ToString());
                            // Both parts are shown in the current culture's short formats.
                            txtSlot1Date.Text = date_time_date.ToShortDateString() + " " + date_time_time.ToShortTimeString();
                            // Key 1 exists because the status read created it when this slot's
                            // mask bit was set.
                            appClass.dtcInfo[1].date = date_time_date.ToShortDateString();
                            appClass.dtcInfo[1].time = date_time_time.ToShortTimeString();
                        }
                        // Unlocks the registration box so the user can type or correct it.
                        txtSlot1Registration.IsEnabled = true;
                        txtSlot1Registration.IsReadOnly = false;

                        // The lookup gets the decoded VIN before the "?" replacement. A stored
                        // registration fills the box only when it is empty, so text already typed
                        // is kept.
                        string storedReg1 = LoadVehicleXML(BytesToAscii(VIN));
                        if (storedReg1 != string.Empty)
                        {
                            if (txtSlot1Registration.Text == string.Empty)
                                txtSlot1Registration.Text = storedReg1;
                        }

                        // The stored VIN matches the displayed text, with "?" replaced by "x".
                        appClass.dtcInfo[1].vin = txtSlot1VIN.Text.Replace("?", "x");

                        break;
                    // Slot 2: the same steps as slot 1, using the slot 2 controls and dtcInfo key
                    // 2.
                    case 1:
                        btnDownloadDTCSlot2.IsEnabled = true;
                        btnEraseDTCSlot2.IsEnabled = true;
                        txtSlot2VIN.Text = BytesToAscii(VIN);
                        txtSlot2VIN.Text = txtSlot2VIN.Text.Replace("?", "x");
                        if (date[0] != 0xFF && date[1] != 0xFF && date[2] != 0xFF)
                        {
                            DateTime date_time_date = DateTime.ParseExact(date[0].ToString() + "/" + date[1].ToString() + "/" + date[2].ToString(), "d/M/y", System.Globalization.CultureInfo.InvariantCulture);
                            DateTime date_time_time = Convert.ToDateTime(time[0].ToString() + ":" + time[1].ToString() + ":" + time[2].ToString());
                            txtSlot2Date.Text = date_time_date.ToShortDateString() + " " + date_time_time.ToShortTimeString();
                            appClass.dtcInfo[2].date = date_time_date.ToShortDateString();
                            appClass.dtcInfo[2].time = date_time_time.ToShortTimeString();
                            
                        }
                                                
                        txtSlot2Registration.IsEnabled = true;
                        txtSlot2Registration.IsReadOnly = false;
                        string storedReg2 = LoadVehicleXML(BytesToAscii(VIN));
                        if(storedReg2 != string.Empty)
                        {
                            if (txtSlot2Registration.Text == string.Empty)
                                txtSlot2Registration.Text = storedReg2;
                        }
                        appClass.dtcInfo[2].vin = txtSlot2VIN.Text.Replace("?", "x");

                        break;
                    // Slot 3: the same steps, using key 3.
                    case 2:
                        btnDownloadDTCSlot3.IsEnabled = true;
                        btnEraseDTCSlot3.IsEnabled = true;
                        txtSlot3VIN.Text = BytesToAscii(VIN);
                        txtSlot3VIN.Text = txtSlot3VIN.Text.Replace("?", "x");

                        if (date[0] != 0xFF && date[1] != 0xFF && date[2] != 0xFF)
                        {
                            DateTime date_time_date = DateTime.ParseExact(date[0].ToString() + "/" + date[1].ToString() + "/" + date[2].ToString(), "d/M/y", System.Globalization.CultureInfo.InvariantCulture);
                            DateTime date_time_time = Convert.ToDateTime(time[0].ToString() + ":" + time[1].ToString() + ":" + time[2].ToString());
                            txtSlot3Date.Text = date_time_date.ToShortDateString() + " " + date_time_time.ToShortTimeString();
                            appClass.dtcInfo[3].date = date_time_date.ToShortDateString();
                            appClass.dtcInfo[3].time = date_time_time.ToShortTimeString();
                        }
                        txtSlot3Registration.IsEnabled = true;
                        txtSlot3Registration.IsReadOnly = false;

                        string storedReg3 = LoadVehicleXML(BytesToAscii(VIN));
                        if (storedReg3 != string.Empty)
                        {
                            if (txtSlot3Registration.Text == string.Empty)
                                txtSlot3Registration.Text = storedReg3;
                        }

                        appClass.dtcInfo[3].vin = txtSlot3VIN.Text.Replace("?", "x");

                        break;
                    // Slot 4: the same steps, using key 4.
                    case 3:
                        btnDownloadDTCSlot4.IsEnabled = true;
                        btnEraseDTCSlot4.IsEnabled = true;
                        txtSlot4VIN.Text = BytesToAscii(VIN);
                        txtSlot4VIN.Text = txtSlot4VIN.Text.Replace("?", "x");

                        if (date[0] != 0xFF && date[1] != 0xFF && date[2] != 0xFF)
                        {
                            DateTime date_time_date = DateTime.ParseExact(date[0].ToString() + "/" + date[1].ToString() + "/" + date[2].ToString(), "d/M/y", System.Globalization.CultureInfo.InvariantCulture);
                            DateTime date_time_time = Convert.ToDateTime(time[0].ToString() + ":" + time[1].ToString() + ":" + time[2].ToString());
                            txtSlot4Date.Text = date_time_date.ToShortDateString() + " " + date_time_time.ToShortTimeString();
                            appClass.dtcInfo[4].date = date_time_date.ToShortDateString();
                            appClass.dtcInfo[4].time = date_time_time.ToShortTimeString();
                        }
                        txtSlot4Registration.IsEnabled = true;
                        txtSlot4Registration.IsReadOnly = false;
                        string storedReg4 = LoadVehicleXML(BytesToAscii(VIN));
                        if (storedReg4 != string.Empty)
                        {
                            if (txtSlot4Registration.Text == string.Empty)
                                txtSlot4Registration.Text = storedReg4;
                        }

                        appClass.dtcInfo[4].vin = txtSlot4VIN.Text.Replace("?", "x");
                        break;
                    // Slot 5: the same steps, using key 5.
                    case 4:
                        btnDownloadDTCSlot5.IsEnabled = true;
                        btnEraseDTCSlot5.IsEnabled = true;
                        txtSlot5VIN.Text = BytesToAscii(VIN);
                        txtSlot5VIN.Text = txtSlot5VIN.Text.Replace("?", "x");

                        if (date[0] != 0xFF && date[1] != 0xFF && date[2] != 0xFF)
                        {
                            DateTime date_time_date = DateTime.ParseExact(date[0].ToString() + "/" + date[1].ToString() + "/" + date[2].ToString(), "d/M/y", System.Globalization.CultureInfo.InvariantCulture);
                            DateTime date_time_time = Convert.ToDateTime(time[0].ToString() + ":" + time[1].ToString() + ":" + time[2].ToString());
                            txtSlot5Date.Text = date_time_date.ToShortDateString() + " " + date_time_time.ToShortTimeString();
                            appClass.dtcInfo[5].date = date_time_date.ToShortDateString();
                            appClass.dtcInfo[5].time = date_time_time.ToShortTimeString();
                        }
                        txtSlot5Registration.IsEnabled = true;
                        txtSlot5Registration.IsReadOnly = false;

                        string storedReg5 = LoadVehicleXML(BytesToAscii(VIN));
                        if (storedReg5 != string.Empty)
                        {
                            if (txtSlot5Registration.Text == string.Empty)
                                txtSlot5Registration.Text = storedReg5;
                        }

                        appClass.dtcInfo[5].vin = txtSlot5VIN.Text.Replace("?", "x");
                        break;
                }
            }
            catch (Exception ex) { UpdateInfoWindowText(res_man.GetString("TXT_READ_SAVED_DTC", cul) + (slotNum + 1).ToString() + res_man.GetString("TXT_INFORMATION_ERROR", cul) + "\r\n"); }
        }
    }
}
