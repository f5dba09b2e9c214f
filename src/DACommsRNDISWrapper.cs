using System;

using System.Runtime.InteropServices;

namespace SelteRio
{
    // Calls of the comms DLL for the DoIP units on the RNDIS link, the counterpart of DACommsWrapper.
    // The code names no file for it: "DACommsRNDISWin32.dll" is chosen after DACommsWin32.dll.
    class DACommsRNDISWrapper
    {
        #region I/O
		/* Functions for Device Access */

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _ListDevices(Boolean bFlag);		// Number of devices found; the update needs exactly 1

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _ResetDevice();			// RESETS THE DEVICE

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _HostConfigure(uint iSpecialBaud);		// Used for download firmware - 0 on success

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _GetHostDetails(ushort* pIPPort, byte* pIP0, byte* pIP1, byte* pIP2, byte* pIP3);	// Unit's port and IP address octets - 0 on success
        #endregion

		#region Flashing

		/* Functions to download Firmware */

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _FlashFullErase();		// Erases the flash for firmware download

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _S19FlashReview();		// Judgement function to pass S19 file checksum

		[DllImport("DACommsRNDISWin32.dll")]
		public static extern int _S19ReFlash();			/* Loads in the S19 files ready for dumping into the device */

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _FlashLinearWrite(byte* pBuffer, int iNoBytes, bool bS19Data);	/* Sends data to the Flash Memory */
		#endregion

		#region FTDI EEPROM
		/* Functions to write and read back the FTDI chip's strings and user area - 0 on success */

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _WriteFTDISerialNo(byte* pSerialNo);			// Zero-terminated ASCII

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _ReadFTDISerialNo(byte* pBuffer, uint iBufferSize, uint* pBytesRead);	// Bytes read count the terminator

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _WriteFTDIDescription(byte* pDescription);		// Zero-terminated ASCII

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _ReadFTDIDescription(byte* pBuffer, uint iBufferSize, uint* pBytesRead);	// Bytes read count the terminator

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _WriteFTDIUserArea(byte* pUserArea, uint iNoBytes);

		[DllImport("DACommsRNDISWin32.dll")]
		public unsafe static extern int _ReadFTDIUserArea(byte* pBuffer, uint iBufferSize, uint* pBytesRead);
		#endregion
    }
}
