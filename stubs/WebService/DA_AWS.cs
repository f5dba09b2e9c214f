// Stand-in for the maker's update web service as the real program reaches it through the
// generated web reference proxy DAWebServiceAWS.DA_AWS, the service's second address. It works on
// the same local store as WebReference1.DA (ServiceStore.cs), with only the calls this program
// makes on it. Licence keys are refused: J2534DoIP always answers no key.
using System.Data;
using System.IO;
using SelteRio.WebReference1;

namespace DAWebServiceAWS
{
    public class DA_AWS : ServiceStore
    {
        /// <summary>
        /// As DA.SetActiveDeviceStatus. The fifth and last arguments are empty or null from the
        /// callers and nothing is known of them, so they are not kept.
        /// </summary>
        public DataSet SetActiveDeviceStatus(int id, string customerName, string email, string companyName, string language, string spare, string telephone, string telephoneMobile, string line1, string line2, string town, string county, string postcode, string country, object spare2)
        {
            return SetActive(id, customerName, email, companyName, language, telephone, telephoneMobile, line1, line2, town, county, postcode, country);
        }

        /// <summary>The unit's network address as recorded on its registration.</summary>
        public string GetUnitIPAddress(string partNumber, string serialNumber)
        {
            string address = string.Empty;
            foreach (DataRow r in Where(Table("Devices"), "PartNumber", partNumber, "SerialNumber", serialNumber))
            {
                address = r["IPAddress"].ToString();
            }
            return address;
        }

        /// <summary>Copies the feedback file into the store folder.</summary>
        public bool UploadFeedbackFile(string path, object spare)
        {
            File.Copy(path, StorePath(Path.GetFileName(path)), true);
            return true;
        }
    }
}
