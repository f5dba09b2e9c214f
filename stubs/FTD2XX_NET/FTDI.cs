// Stand-in for FTDI's managed FTD2XX_NET wrapper (FTD2XX_NET.dll over the FTD2XX.DLL driver),
// with only the members this program calls. It has no USB access and answers as the driver does
// when no device is attached: no devices, opening by serial number finds none, and every call on
// the never-opened handle reports it is not opened. The real FTD2XX_NET.dll replaces it on a
// Windows install.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        #region Types

        /// <summary>Status returned by every call; numbered as the driver's status codes.</summary>
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_232R
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string Description;
            public string SerialNumber;
        }

        public class FT_EXCEPTION : Exception
        {
        }

        #endregion

        #region Device list

        /// <summary>No device is attached, so the count is 0.</summary>
        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>There is no device to list, so the array is left as it is.</summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList)
        {
            return FT_STATUS.FT_OK;
        }

        /// <summary>No device carries any serial number, so none is opened.</summary>
        public FT_STATUS OpenBySerialNumber(string serialNumber)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        #endregion

        #region Calls on the handle (never opened)

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS CyclePort()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE eeprom)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE eeprom)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS EEUserAreaSize(ref uint size)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS EEReadUserArea(byte[] buffer, ref uint bytesRead)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS EEWriteUserArea(byte[] buffer)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        #endregion
    }
}
