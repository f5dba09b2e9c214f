// Stand-in for the outside firmware-file reader library (ZENBERA.Utility.HexFile) that reads the
// S19 (Motorola S-record) firmware files the program flashes. A small working reader: it gives
// the file's records in order, the S0 header record first, until the end of the file.
using System;
using System.Globalization;
using System.IO;

namespace ZENBERA.Utility
{
    public class HexFile
    {
        // Address field size in bytes for record types S0..S9 (0 = S4, which is reserved).
        private static readonly int[] AddressSize = { 2, 2, 3, 4, 0, 2, 3, 4, 3, 2 };

        private StreamReader reader = null;

        /// <summary>
        /// Returns a reader when the file can be opened for reading, otherwise null.
        /// </summary>
        public static HexFile Create(string path)
        {
            try
            {
                using (File.OpenRead(path)) { }
                return new HexFile();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool OpenHexFile(string path)
        {
            CloseHexFile();
            try
            {
                reader = new StreamReader(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the next record: type is its S digit (0-9), address its address field and data the
        /// bytes between address and checksum. Blank lines are skipped. Returns false at the end of
        /// the file, or at a line that is not a valid record (bad type, length or checksum).
        /// </summary>
        public bool GetHexData(out uint address, out byte[] data, out byte type)
        {
            address = 0;
            data = null;
            type = 0;

            string line = null;
            while (reader != null && (line = reader.ReadLine()) != null && line.Trim().Length == 0) { }
            if (line == null)
                return false;

            line = line.Trim();
            if (line.Length < 4 || line[0] != 'S' || line[1] < '0' || line[1] > '9' || (line.Length % 2) != 0)
                return false;
            int addressSize = AddressSize[line[1] - '0'];

            // Byte count, address, data and checksum; the count covers all but itself.
            byte[] record = new byte[(line.Length - 2) / 2];
            int sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.Substring(2 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record[i]))
                    return false;
                sum += record[i];
            }
            if (addressSize == 0 || record[0] != record.Length - 1 || record[0] < addressSize + 1 || (sum & 0xFF) != 0xFF)
                return false;

            for (int i = 1; i <= addressSize; i++)
                address = (address << 8) | record[i];
            data = new byte[record.Length - addressSize - 2];
            Array.Copy(record, 1 + addressSize, data, 0, data.Length);
            type = (byte)(line[1] - '0');
            return true;
        }

        public void CloseHexFile()
        {
            if (reader != null)
                reader.Dispose();
            reader = null;
        }
    }
}
