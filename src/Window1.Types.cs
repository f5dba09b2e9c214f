/*
 * Declares small nested types that Window1 shares across its partial files: a record of string
 * fields, a flags enum of connection states, a delegate that takes one text argument, and an enum
 * of four kinds. They hold no logic and no shared state; each only describes a shape of data or of
 * a call.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Resources;
using DAWebServiceAWS;
using PdfSharp.Charting;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using WinSCP;

using System.IO.Compression;

using FTD2XX_NET;
using System.Windows.Threading;
using System.Management;
using System.Web.Services.Protocols;

using System.Security.Principal;
using System.Web.Services;

using Microsoft.Win32;

using System.Security.Cryptography;

using System.Linq;

namespace SelteRio
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : System.Windows.Window, IProgressContext
    {

        #region ##### PAGCodes class #####
        /// <summary>
        /// Each field starts as an empty string rather than null, so code can compare or
        /// concatenate any field before it has been filled in.
        /// </summary>
        public class PAGCodes
        {
            public string Addr_1 = string.Empty;
            public string Addr_2 = string.Empty;
            public string Addr_3 = string.Empty;
            public string Brand_Code = string.Empty;
            public string Brand_Number = string.Empty;
            public string Country_Code = string.Empty;
            public string Dealership_Number = string.Empty;
            public string District = string.Empty;
            public string Email = string.Empty;
            public string Fax = string.Empty;
            public string Latitude = string.Empty;
            public string Longitude = string.Empty;
            public string NSC_Number = string.Empty;
            public string PostCode = string.Empty;
            public string Status_Short_Name = string.Empty;
            public string Telecom_Number = string.Empty;
            public string Town = string.Empty;
            public string Trading_Title = string.Empty;
            public string URL = string.Empty;
        }
        #endregion

        #region ##### Connection state flags #####
        /// <summary>
        /// The Flags attribute and power-of-two values let several states combine with bitwise OR
        /// and be tested with a mask; for example LAN plus PROXY gives 6.
        /// </summary>
        [Flags]
        private enum ConnectionState : int
        {
            INTERNET_CONNECTION_MODEM = 1,
            INTERNET_CONNECTION_LAN = 2,
            INTERNET_CONNECTION_PROXY = 4,
            INTERNET_RAS_INSTALLED = 16,
            INTERNET_CONNECTION_OFFLINE = 32,
            INTERNET_CONNECTION_CONFIGURED = 64,
        }
        #endregion

        /// <summary>
        /// Any method that takes one string and returns void matches this delegate.
        /// </summary>
        public delegate void UpdateInfoWindowDelegate(string Text);

        #region ##### s19Type enum #####
        /// <summary>
        /// Values are explicit and run from 0 to 3, so casting an int in that range gives a named
        /// member; other ints still cast without error but match no name.
        /// </summary>
        public enum s19Type : int
        {
            s19 = 0,
            Lookup = 1,
            Text = 2,
            Package = 3,
        }
        #endregion
    }
}
