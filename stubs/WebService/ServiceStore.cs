// Stand-in for the maker's update web service, which the real program reaches through two
// generated web reference proxies (WebReference1.DA and DAWebServiceAWS.DA_AWS). This is the work
// both proxies share: the service's tables are kept as DataSet XML files (one file per table,
// written with its schema) in the folder named by the ServiceStoreFolder setting, beside the exe
// when empty, and uploaded files are written there too. A table with no file is empty.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;

namespace SelteRio.WebReference1
{
    public abstract class ServiceStore
    {
        #region Store

        // Columns of each table, "name" (text) or "name:type"; a table read from its file gets any
        // of these it lacks.
        private static readonly Dictionary<string, string> Layout = new Dictionary<string, string>
        {
            { "Devices", "id:int SerialNumber DeviceID PartNumber Name Distributor Customer Manufacturer IsTurkish:bool Feedback:int IPAddress Active:int RegistrationDate:date Language CustomerName CompanyName Email Telephone TelephoneMobile Line1 Line2 Town County Postcode Country" },
            { "Apps", "id:int Name pName pNum Description LongDescription AppNumber:int Application_SW_Name" },
            { "AppVersions", "avid:int AppId:int VersionNumber:int Comment ReleaseDate:date S19Data Data:bytes InstallScript UninstallScript" },
            { "DeviceApps", "RegistrationId:int AppId:int Trial:int SubscriptionReq:bool SubscriptionExpiryDate:date InstalledAvid:int" },
            { "AppTranslations", "AppId:int Culture LongDescriptionTranslated" },
            { "TextS19", "Type Language S19Text S19Lookup" },
            { "PlatformXML", "Data" },
            { "PDIPlus", "Data" },
            { "ACRData", "Data" },
            { "Banners", "Language Title Text Image:bytes" },
            { "Countries", "Country" },
            { "PAGCodes", "Country " + Dealer },
            { "DeviceDealers", "RegistrationId:int SerialNumber " + Dealer },
        };

        private const string Dealer = "Addr_1 Addr_2 Addr_3 FK_BrandCode:int Brand_Number FK_Country_Code:int Dealership_Number District Email Fax Latitude Longitude NSC_Number PostCode Status_Short_Name Telecom_Number Town Trading_Title URL";

        // An app list row: the app, the device's terms for it, the version, and the device's own
        // fields; DATime is the service's time, against which the subscription expiry is checked.
        private const string AppListLayout = "id:int Name pName pNum Description LongDescription AppNumber:int Application_SW_Name Trial:int SubscriptionReq:bool SubscriptionExpiryDate:date avid:int VersionNumber:int Comment ReleaseDate:date Manufacturer IsTurkish:bool Feedback:int DATime:date";

        protected static string StorePath(string file)
        {
            string folder = ConfigurationManager.AppSettings["ServiceStoreFolder"];
            return Path.Combine(string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder, file);
        }

        private static DataTable AddColumns(DataTable t, string layout)
        {
            foreach (string column in layout.Split(' '))
            {
                string[] p = column.Split(':');
                if (!t.Columns.Contains(p[0]))
                {
                    t.Columns.Add(p[0], p.Length == 1 ? typeof(string) : p[1] == "int" ? typeof(int) : p[1] == "bool" ? typeof(bool) : p[1] == "date" ? typeof(DateTime) : typeof(byte[]));
                }
            }
            return t;
        }

        protected static DataTable Table(string name)
        {
            DataSet ds = new DataSet("Store");
            string file = StorePath(name + ".xml");
            if (File.Exists(file))
            {
                ds.ReadXml(file);
            }
            return AddColumns(ds.Tables.Contains(name) ? ds.Tables[name] : ds.Tables.Add(name), Layout[name]);
        }

        protected static void Save(DataTable t)
        {
            t.DataSet.WriteXml(StorePath(t.TableName + ".xml"), XmlWriteMode.WriteSchema);
        }

        /// <summary>Rows whose columns equal the values (compared as text, ignoring case); args are column, value pairs.</summary>
        protected static List<DataRow> Where(DataTable t, params object[] match)
        {
            List<DataRow> rows = new List<DataRow>();
            foreach (DataRow r in t.Rows)
            {
                bool ok = true;
                for (int i = 0; i < match.Length && ok; i += 2)
                {
                    ok = string.Equals(Convert.ToString(r[(string)match[i]]), Convert.ToString(match[i + 1]), StringComparison.OrdinalIgnoreCase);
                }
                if (ok)
                {
                    rows.Add(r);
                }
            }
            return rows;
        }

        /// <summary>Sets the row's columns from column, value pairs.</summary>
        protected static void Set(DataRow r, params object[] values)
        {
            for (int i = 0; i < values.Length; i += 2)
            {
                r[(string)values[i]] = values[i + 1] ?? DBNull.Value;
            }
        }

        /// <summary>A DataSet holding a copy of the rows, with the table's columns.</summary>
        protected static DataSet Result(DataTable t, IEnumerable<DataRow> rows)
        {
            DataTable copy = t.Clone();
            foreach (DataRow r in rows)
            {
                copy.ImportRow(r);
            }
            return Wrap(copy);
        }

        protected static DataSet Wrap(DataTable t)
        {
            DataSet ds = new DataSet();
            ds.Tables.Add(t);
            return ds;
        }

        /// <summary>The rows of a store table matching column, value pairs.</summary>
        protected static DataSet Get(string name, params object[] match)
        {
            DataTable t = Table(name);
            return Result(t, Where(t, match));
        }

        protected static DataRow Device(string serialNumber, string deviceId)
        {
            List<DataRow> rows = Where(Table("Devices"), "SerialNumber", serialNumber, "DeviceID", deviceId);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>
        /// The device's apps, one row per version (or per installed version), grouped by app.
        /// </summary>
        protected static DataSet AppList(string serialNumber, string deviceId, bool installedOnly)
        {
            DataTable list = AddColumns(new DataTable("Apps"), AppListLayout);
            DataRow device = Device(serialNumber, deviceId);
            if (device != null)
            {
                DataTable apps = Table("Apps");
                DataTable versions = Table("AppVersions");
                foreach (DataRow link in Where(Table("DeviceApps"), "RegistrationId", device["id"]))
                {
                    foreach (DataRow app in Where(apps, "id", link["AppId"]))
                    {
                        foreach (DataRow version in installedOnly ? Where(versions, "AppId", app["id"], "avid", link["InstalledAvid"]) : Where(versions, "AppId", app["id"]))
                        {
                            DataRow r = list.NewRow();
                            foreach (DataColumn c in list.Columns)
                            {
                                foreach (DataRow source in new[] { app, link, version, device })
                                {
                                    if (source.Table.Columns.Contains(c.ColumnName))
                                    {
                                        r[c] = source[c.ColumnName];
                                        break;
                                    }
                                }
                            }
                            r["DATime"] = DateTime.Now;
                            list.Rows.Add(r);
                        }
                    }
                }
            }
            return Wrap(list);
        }

        /// <summary>Records the customer's details on the registration and marks it active.</summary>
        protected static DataSet SetActive(int id, string customerName, string email, string companyName, string language, string telephone, string telephoneMobile, string line1, string line2, string town, string county, string postcode, string country)
        {
            DataTable t = Table("Devices");
            foreach (DataRow r in Where(t, "id", id))
            {
                Set(r, "CustomerName", customerName, "Email", email, "CompanyName", companyName, "Language", language, "Telephone", telephone, "TelephoneMobile", telephoneMobile,
                    "Line1", line1, "Line2", line2, "Town", town, "County", county, "Postcode", postcode, "Country", country, "Active", 1, "RegistrationDate", DateTime.Now);
            }
            Save(t);
            return Result(t, Where(t, "id", id));
        }

        #endregion

        #region Calls of both services

        public int GetValidDeviceDoIP(string serialNumber, string deviceId, string application)
        {
            DataRow device = Device(serialNumber, deviceId);
            return device == null ? 0 : Convert.ToInt32(device["id"]);
        }

        public DataSet GetActiveDeviceStatus(int id)
        {
            return Get("Devices", "id", id);
        }

        public int GetActiveDevice(int id)
        {
            return Where(Table("Devices"), "id", id, "Active", 1).Count > 0 ? id : 0;
        }

        public string GetCustomerFromMenuApp(int id)
        {
            string customer = string.Empty;
            foreach (DataRow r in Where(Table("Devices"), "id", id))
            {
                customer = r["Customer"].ToString();
            }
            return customer;
        }

        public DataSet GetAppByProductDoIP(string serialNumber, string deviceId, string application)
        {
            return AppList(serialNumber, deviceId, false);
        }

        public DataSet GetAppAndVersionByProductDoIP(string serialNumber, string deviceId, string application)
        {
            return AppList(serialNumber, deviceId, true);
        }

        public DataSet GetAppName(string application)
        {
            return Get("Apps", "Application_SW_Name", application);
        }

        public DataSet GetAppLongDescriptionTranslation(int appId, string culture)
        {
            return Get("AppTranslations", "AppId", appId, "Culture", culture);
        }

        public DataSet GetAppPackageData(int avid)
        {
            return Get("AppVersions", "avid", avid);
        }

        public DataSet GetCountryList()
        {
            return Get("Countries");
        }

        /// <summary>The pass-through licence key: this stand-in holds no keys, so there is none.</summary>
        public byte[] J2534DoIP(string serialNumber, string deviceId, string currentApplication, string application)
        {
            return null;
        }

        #endregion
    }
}
