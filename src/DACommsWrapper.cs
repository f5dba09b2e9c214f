using System;
using System.Linq;
using System.Windows.Forms;

using System.Security.Cryptography;

using System.Timers;

using System.Runtime.InteropServices;

namespace SelteRio
{
    class DACommsWrapper
    {
        #region I/O
		/* Functions for Device Access --> Used to select the DA Basic and send/ receive data on CAN */

        [DllImport("DACommsWin32.dll")]
        public static extern uint _ListDevices();        // Selects a device > NOT USED GENERALLY UPDATES MAIN COMMAND WINDOW USED FOR DEBUG

		[DllImport("DACommsWin32.dll")]
		public static extern int _ConfigureCan(int RxCanId, Boolean tx125k);	// Configures the CAN interface > NOT USED FOR DM1MULTI or DM1UPDATE

		[DllImport("DACommsWin32.dll")]
        public unsafe static extern int _SetCanFilter(int RxCanId, Boolean tx125k, int* pFilterId);		/* for emissions*/

		[DllImport("DACommsWin32.dll")]
		public static extern int _ClearCanFilter(int filterId, Boolean tx125k);		/* for Emissions*/

		[DllImport("DACommsWin32.dll")]
		public static extern int _CANSend(int TxCanId, ushort iTxLen, [MarshalAs(UnmanagedType.LPArray)]byte[] TxBufferToSend, Boolean tx125k);	// Sends CAN packet -->

		[DllImport("DACommsWin32.dll")]
		public static extern int _InitDevice();		// Sends the reset command to DA - part of _Initialisation

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern uint _ReadData([MarshalAs(UnmanagedType.LPArray)]byte[] pRxBuffer, byte* pBufferSize, byte Flag);		// not used just internal

		[DllImport("DACommsWin32.dll")]
		public static extern void _TxAwake();		// Sends an awake data string to wake up the DA USB

		[DllImport("DACommsWin32.dll")]
		public static extern int _ResetDevice();			// RESETS THE DA BASIC

        [DllImport("DACommsWin32.dll")]
        public static extern int _GetDavinaHardwareNo();	// Reads HS from USB

        [DllImport("DACommsWin32.dll")]
        public static extern int _GetDavinaFirmwareNo();	// Reads Firmware No from the USB

        [DllImport("DACommsWin32.dll")]
        public static extern int _GetDavinaSerialNo();		// Get USB Serial No from DA

 
        [DllImport("DACommsWin32.dll")]
        public static extern int _HostConfigure(uint iSpecialBaud);		// Used for download firmware on DA - configures for download rate
 
        [DllImport("DACommsWin32.dll")]
        public static extern int _ConfigureISO(uint iBaudRate);			// Not used - configures in ISO10 bit mode
        #endregion

		#region Flashing

		/* Functions to download Firmware */

		[DllImport("DACommsWin32.dll")]
		public static extern int _FlashFullErase();		// Erases the DA flash for firmware download

		[DllImport("DACommsWin32.dll")]
		public static extern int _S19FlashReview();		// Judgement function to pass S19 file checksum

		[DllImport("DACommsWin32.dll")]
		public static extern int _S19ReFlash();			/* Loads in the S19 files ready for dumping into the DA */

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashLinearWrite(byte* pBuffer, int iNoBytes, bool bS19Data);	/* Sends data to the Flash Memory */

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashLinearRead(byte* pBuffer, int iNoBytes);		// Debug read flash code

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashDisableEnable(byte* pBuffer, int iNoBytes);	// Disables Enables the flash memory when download complete
		
		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashDeleteApp(byte* pBuffer, int iNoBytes, int AppToDelete);		// Deletes applications from the DA

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashSetRTC(byte* pBuffer, int iNoBytes);				// Sets the RTC on the DA

		// Used for testing firmware
		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _FlashTest(byte* pBuffer, int iNoBytes);
		#endregion

		#region Writing Data
		/* Functions to write data */

		[DllImport("DACommsWin32.dll")]
		public static extern int _WriteSerialNumber(uint iSerialNumber);		/* Writes the serial number to the DA - obsolete */

		[DllImport("DACommsWin32.dll")]
		public unsafe static extern int _WriteEcuSoftwarePartNumber(byte* pEcuSwPartnumber, int iNoBytesToWrite, byte EcuType);
        
        [DllImport("DACommsWin32.dll")]
		public static extern int _WriteEcuCanCfg(uint CanTxId, uint CanRxId, uint BaudRate, uint SecurityConstants, uint CalibParamAddress, uint CalibFileAddress, uint SecurityLevel, uint RequestDownloadDataFormatIdentifier, uint RequestDownloadAddressAndLengthFormatIdentifier, uint CommsFlags, uint iNoBytesToWrite);	// Write the ECUInformation to the DA, this is required for calibration procedures

		#endregion

		/* Functions to recover application data */
		[DllImport("DACommsWin32.dll")]
        public unsafe static extern int _GetDavinaAppSw(byte* pRxBuffer, byte* pBufferSize);
    }
}
