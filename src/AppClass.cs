using System;
using System.Collections.Generic;

namespace SelteRio
{
    /// <summary>
    /// The program's shared state: the connected device, its applications and versions, the fault
    /// code slots, the connection flags and the links to the unit and the update service. There is
    /// one instance, reached through Instance; the Window1 constructor resets its collections and
    /// flags.
    /// </summary>
    public class AppClass
    {
        public static readonly AppClass Instance = new AppClass();

        #region Types

        public enum DADeviceType
        {
            DOIP_VCI,
            DOIP_DONGLE,
            ST512,
            DAVINA
        }

        public enum InternetConnectionState
        {
            INTERNET_CONNECTION_ONLINE,
            INTERNET_CONNECTION_OFFLINE
        }

        /// <summary>An application offered for or installed on the device, with its versions.</summary>
        public class App
        {
            public class AppVers
            {
                public int avid;
                public string VersionNumber;
                public string Comment;
                public string ReleaseDate;
            }

            public int id;
            // The loops that group the service rows by id store an app only once its name is no
            // longer empty, so a new app starts with an empty name.
            public string Name = string.Empty;
            public string Description;
            public string LongDescription;
            public string AppSwName;
            public int appNumber;
            // -1 means the app is not on trial; the service leaves Trial empty for those.
            public int trial = -1;
            public string pName;
            public string pNum;
            public bool isSelectedForUpdate;
            public bool isSelectedForDelete;
            public string selectedVersionNumber;
            // Keyed by VersionNumber.
            public Dictionary<string, AppVers> appver = new Dictionary<string, AppVers>();
        }

        /// <summary>An entry of the assigned and available application lists.</summary>
        public class STApps : IComparable<STApps>
        {
            public string Name;
            public string Description;
            public string AppSwName;
            public int appNumber;
            public int trial;
            public int sortOrder;
            // Version numbers as "V12", with the version ids at the same index.
            public string[] Version;
            public int[] avid;
            // The version on the device (assigned list) and the version picked for the update
            // (available list).
            public string Version512;
            public string SelectedVersion;

            /// <summary>
            /// The list boxes show this text: the name, then the version picked for the update, or
            /// else the version on the device, e.g. "Menu App V12".
            /// </summary>
            public override string ToString()
            {
                string version = !String.IsNullOrEmpty(SelectedVersion) ? SelectedVersion : Version512;
                return String.IsNullOrEmpty(version) ? Name : Name + " " + version;
            }

            /// <summary>
            /// The assigned list's order: by sortOrder, the menu app first and J2534 last.
            /// </summary>
            public int CompareTo(STApps other)
            {
                return sortOrder.CompareTo(other.sortOrder);
            }
        }

        /// <summary>An advert banner of the Home tab.</summary>
        public class Adverts
        {
            public byte[] image;
            public string text;
            public string title;
        }

        /// <summary>A fault code slot read from the device.</summary>
        public class DTCInfo
        {
            public byte[] data;
            public int block_end;
            public string date;
            public string time;
            public string vin;
            public Dictionary<int, DTCData> dtcData = new Dictionary<int, DTCData>();
        }

        /// <summary>One fault code of a slot.</summary>
        public class DTCData
        {
            public string dtcNumber;
            public string dtcDescription;
            public string dtcStatus;
            public string ecuName;
            public string distance;
        }

        /// <summary>The text tables still to be sent to the device.</summary>
        public class TextFlags
        {
            public bool isMenuTextUpdateReq;
            public bool isAppTextUpdateReq;
            public bool isDTCTextUpdateReq;
            public bool isLiveDataTextUpdateReq;
        }

        /// <summary>The WiFi settings of a DoIP unit.</summary>
        public class WifiConfig
        {
            public string Name;
            public string Security;
            public string Passphrase;
        }

        #endregion

        #region Links

        public WinSCPWrapper winSCP = new WinSCPWrapper();
        public WebReference1.DA daService = new WebReference1.DA();
        public DAWebServiceAWS.DA_AWS daServiceAWS = new DAWebServiceAWS.DA_AWS();
        public InternetConnectionState InternetStatus;
        public string domain;
        public string hostname;

        #endregion

        #region Device

        // The device values start as the disconnect reset (UpdateFormDeviceDisconnected) leaves
        // them.
        public DADeviceType DADevice = DADeviceType.DAVINA;
        public bool isConnected;
        public bool isRNDIS;
        public bool is512Disconnected;
        // Lower-cased by the ST512 update even when the service gave no device name.
        public string currentDevice = string.Empty;
        public string previousDevice;
        public string PartNumber = string.Empty;
        public string SerialNumber = string.Empty;
        public string DeviceID;
        // Goes through DecodeApp, which does not take null.
        public string Application = string.Empty;
        public int Version;
        public string VersionString;
        public int currentVersion;
        public int MenuAppVersion;
        public string manufacturer;
        public string Language = string.Empty;
        public int ptbid;
        public bool ftdiInstalled;
        public bool isReadOnlyFS;
        public bool isDAVINAHostConfigureOK;
        public bool isListDevicesOK;
        public bool isRTCSupported;
        public bool isRTCSet;
        public bool isInactive;
        public bool isInActiveDevice;
        public bool isFranchised;
        public bool isAWSDatabase;
        public bool isValidationBuild;
        public bool isWebserviceAvailable;
        public bool isServerFirewallIssue;
        public bool isSendingFeedback;
        public bool isFeedback;
        public bool isFeedbackSent;
        public bool isSubscriptionReq;
        public string SubscriptionExpiryDate;
        public string DATime;
        public WifiConfig wifiConfig = new WifiConfig();

        #endregion

        #region Device features

        public bool isBRATAVIK;
        public bool isJLRSST;
        public bool isChinese;
        public bool isTurkish;
        public bool isMultiLanguage;
        public bool isDTCPrintout;
        public bool isPDIPlus;
        public bool isAirCompRep;
        public bool isServiceMenuApp;

        #endregion

        #region Applications

        public Dictionary<string, App> apps;
        public Dictionary<string, App> apps512;
        public Dictionary<string, App> apps512Existing;
        public Dictionary<string, App> apps512Added;
        public Dictionary<string, App> apps512Deleted;
        public Dictionary<string, App> apps512ForDeletion;
        public Dictionary<string, App> apps512Selected;
        public bool isTrialSelected;
        public bool isAutoUpdateTrial;
        public bool isAdvanced512Form;

        #endregion

        #region Update

        // The application being sent or removed, shown in the messages while it runs.
        public string currentApplication = string.Empty;
        public string S19File;
        public bool isMenuApplication;
        public bool isErase512Required;
        public bool isEraseSPI;
        public bool isReflashing;
        public bool isDeviceUpdating;
        public bool isDeviceUpdated;
        public TextFlags text = new TextFlags();
        // The DoIP package and its two scripts.
        public byte[] Package;
        public string InstallScript;
        public string UninstallScript;

        #endregion

        #region Fault codes, adverts and messages

        public Dictionary<int, DTCInfo> dtcInfo;
        public Dictionary<int, Adverts> adverts = new Dictionary<int, Adverts>();
        public int iImage;
        public string InfoWindowBuffer;

        #endregion
    }
}
