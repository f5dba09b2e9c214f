// Stand-in for the maker's update web service as the real program reaches it through the
// generated web reference proxy WebReference1.DA. It does the service's work on the local store
// of ServiceStore.cs (tables as DataSet XML files, uploaded files beside them), with only the
// calls this program makes. Licence keys are refused: J2534 and J2534DoIP always answer no key.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace SelteRio.WebReference1
{
    public class DA : ServiceStore
    {
        #region Devices

        public int GetValidDevice(string serialNumber, string deviceId)
        {
            return GetValidDeviceDoIP(serialNumber, deviceId, null);
        }

        /// <summary>
        /// The fifth argument is always empty from the callers and nothing is known of it, so it is
        /// not kept; the seventh (also empty) follows the telephone and is kept as the mobile one.
        /// </summary>
        public DataSet SetActiveDeviceStatus(int id, string customerName, string email, string companyName, string language, string spare, string telephone, string telephoneMobile, string line1, string line2, string town, string county, string postcode, string country)
        {
            return SetActive(id, customerName, email, companyName, language, telephone, telephoneMobile, line1, line2, town, county, postcode, country);
        }

        /// <summary>Records the dealer chosen at registration (one per registration).</summary>
        public DataSet SetPAGCode(int id, string serialNumber, string addr1, string addr2, string addr3, int brandCode, string brandNumber, int countryCode, string dealershipNumber, string district, string email, string fax, string latitude, string longitude, string nscNumber, string postCode, string statusShortName, string telecomNumber, string town, string tradingTitle, string url)
        {
            DataTable t = Table("DeviceDealers");
            List<DataRow> rows = Where(t, "RegistrationId", id);
            DataRow r = rows.Count > 0 ? rows[0] : t.Rows.Add();
            Set(r, "RegistrationId", id, "SerialNumber", serialNumber, "Addr_1", addr1, "Addr_2", addr2, "Addr_3", addr3, "FK_BrandCode", brandCode, "Brand_Number", brandNumber,
                "FK_Country_Code", countryCode, "Dealership_Number", dealershipNumber, "District", district, "Email", email, "Fax", fax, "Latitude", latitude, "Longitude", longitude,
                "NSC_Number", nscNumber, "PostCode", postCode, "Status_Short_Name", statusShortName, "Telecom_Number", telecomNumber, "Town", town, "Trading_Title", tradingTitle, "URL", url);
            Save(t);
            return Result(t, new[] { r });
        }

        /// <summary>The pass-through licence key: this stand-in holds no keys, so there is none.</summary>
        public byte[] J2534(string deviceId, string application)
        {
            return null;
        }

        /// <summary>Appends a slice of a session at the offset and answers the offset after it.</summary>
        public int WriteSessionFile(byte[] data, string serialNumber, int offset, bool isLast)
        {
            using (FileStream f = new FileStream(StorePath(serialNumber + ".session"), offset == 0 ? FileMode.Create : FileMode.OpenOrCreate))
            {
                f.Position = offset;
                f.Write(data, 0, data.Length);
            }
            return offset + data.Length;
        }

        #endregion

        #region Apps

        public DataSet GetAppByProduct(string serialNumber, string deviceId)
        {
            return AppList(serialNumber, deviceId, false);
        }

        public DataSet GetAppAndVersionByProduct(string serialNumber, string deviceId)
        {
            return AppList(serialNumber, deviceId, true);
        }

        /// <summary>Records the version of the named app now on the device.</summary>
        public DataSet SetAppAndVersionByProduct(string serialNumber, string deviceId, string appName, int versionNumber)
        {
            SetInstalled(serialNumber, deviceId, appName, versionNumber);
            return GetAppAndVersionByProduct(serialNumber, deviceId);
        }

        /// <summary>
        /// Records the named app as gone from the device. The version argument is not matched: the
        /// caller passes the last version it installed, not the removed app's.
        /// </summary>
        public DataSet RemoveAppAndVersionByProduct(string serialNumber, string deviceId, string appName, int versionNumber)
        {
            SetInstalled(serialNumber, deviceId, appName, null);
            return GetAppAndVersionByProduct(serialNumber, deviceId);
        }

        public void ClearAppAndVersionByProduct(string serialNumber, string deviceId)
        {
            SetInstalled(serialNumber, deviceId, null, null);
        }

        /// <summary>Sets the installed version (none when null) of the device's app by name, or of all its apps.</summary>
        private static void SetInstalled(string serialNumber, string deviceId, string appName, int? versionNumber)
        {
            DataRow device = Device(serialNumber, deviceId);
            if (device != null)
            {
                DataTable links = Table("DeviceApps");
                DataTable apps = Table("Apps");
                DataTable versions = Table("AppVersions");
                foreach (DataRow link in Where(links, "RegistrationId", device["id"]))
                {
                    if (appName == null || Where(apps, "id", link["AppId"], "Name", appName.Trim()).Count > 0)
                    {
                        object avid = DBNull.Value;
                        foreach (DataRow version in Where(versions, "AppId", link["AppId"], "VersionNumber", versionNumber))
                        {
                            avid = version["avid"];
                        }
                        link["InstalledAvid"] = avid;
                    }
                }
                Save(links);
            }
        }

        /// <summary>Records the trial uses the unit reports for the device's app with that number.</summary>
        public void SetAppStatusByProduct(string serialNumber, string deviceId, string appNumber, int trial)
        {
            DataRow device = Device(serialNumber, deviceId);
            if (device != null)
            {
                DataTable links = Table("DeviceApps");
                DataTable apps = Table("Apps");
                foreach (DataRow link in Where(links, "RegistrationId", device["id"]))
                {
                    if (Where(apps, "id", link["AppId"], "AppNumber", appNumber).Count > 0)
                    {
                        link["Trial"] = trial;
                    }
                }
                Save(links);
            }
        }

        /// <summary>The installed version of the device's menu app (by its software name), or 0.</summary>
        public int GetMenuVersionByProduct(string serialNumber, string deviceId)
        {
            int version = 0;
            foreach (DataRow r in GetAppAndVersionByProduct(serialNumber, deviceId).Tables[0].Rows)
            {
                if (r["Application_SW_Name"].ToString().ToLower().Contains("menu"))
                {
                    version = Convert.ToInt32(r["VersionNumber"]);
                }
            }
            return version;
        }

        public string GetAppS19Data(int avid)
        {
            string s19 = string.Empty;
            foreach (DataRow r in Where(Table("AppVersions"), "avid", avid))
            {
                s19 = r["S19Data"].ToString();
            }
            return s19;
        }

        #endregion

        #region Data tables

        public DataSet GetTextS19Data(string type, string language)
        {
            return Get("TextS19", "Type", type, "Language", language);
        }

        public DataSet GetPlatformXMLData()
        {
            return Get("PlatformXML");
        }

        public DataSet GetPDIPlusData()
        {
            return Get("PDIPlus");
        }

        public DataSet GetACRDataData()
        {
            return Get("ACRData");
        }

        public DataSet GetAllBannerData(string language)
        {
            return Get("Banners", "Language", language);
        }

        #endregion

        #region Dealer lists

        public DataSet GetPAGCountryList()
        {
            return Wrap(Table("PAGCodes").DefaultView.ToTable(true, "Country"));
        }

        public DataSet GetPAGCodesTownsList(string country)
        {
            return Wrap(Get("PAGCodes", "Country", country).Tables[0].DefaultView.ToTable(true, "Town"));
        }

        public DataSet GetPAGCodesDealerList(string town)
        {
            return Get("PAGCodes", "Town", town);
        }

        #endregion
    }
}
