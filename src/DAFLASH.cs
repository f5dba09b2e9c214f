/*
 * XML-serializable firmware record with a name and an S19 application address string defaulting to
 * 0x780000.
 */
using System;
using System.Xml.Serialization;
using System.Web.Services.Description;

namespace SelteRio
{
    [Serializable]
    public class DAFLASH
    {
        [XmlElement("FirmwareName")]
        public string FirmwareName;

        [XmlElement("S19AppSwAddress")]
        public string S19AppSwAddress = "0x780000";
    }
}
