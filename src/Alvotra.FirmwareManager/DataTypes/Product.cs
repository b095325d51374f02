using System;
using System.Collections.Generic;
using System.Linq;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    /// Product FD/CCR/FD3/... with firmware versions
    /// </summary>
    [Serializable]
    public class Product
    {
        /// <summary>
        /// Product ID
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("id")]
        public string Id;

        /// <summary>
        /// String value of product type. Acceptable values are:
        /// FD/CCR/FD3/Force.
        /// For the ProductType see property ProductType instead
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("type")]
        public string ProductTypeStr;

        /// <summary>
        /// Licence flag
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("licence")]
        public bool Licence;

        /// <summary>
        /// Name of the product
        /// </summary>
        [System.Xml.Serialization.XmlElement("name")]
        public string Name;

        /// <summary>
        /// Description of the product
        /// </summary>
        [System.Xml.Serialization.XmlElement("description")]
        public string Description;

        /// <summary>
        /// Comma separated list of the supported communication methods
        /// </summary>
        [System.Xml.Serialization.XmlElement("communicationMethods", IsNullable = true)]
        public string CommunicationMethodsStr;

        /// <summary>
        /// latest firmware according to the current version of the firmware manager
        /// </summary>
        /// <param name="fwManagerMode">
        /// fwManagerMode: string
        /// ["test"]: test mode of the firmware manager
        /// [!"test"]: product mode of the firmware manager
        /// </param>
        public Firmware LatestFirmware(string fwManagerMode)
        {
            // Returns null when no entry qualifies. Firmware must be non-null, because ToList
            // throws on a null array.
            Firmware result = null;
            // Newest Released comes first. OrderByDescending is stable, so entries with an equal
            // Released keep their array order.
            foreach (Firmware fw in Firmware.ToList().OrderByDescending(item => item.Released))
            {
                // Non-test firmware always qualifies, and test firmware qualifies only when
                // fwManagerMode is "test" in any case. fw.Mode is checked first, so fwManagerMode
                // is lowered only for test entries, and a null mode throws only once a test entry
                // is reached.
                if ((fw.Mode == FirmwareMode.Test) && ((fwManagerMode.ToLower() == "test")) ||
                     (fw.Mode != FirmwareMode.Test))
                {
                    result = fw;
                    break;
                }
            }
            return result;
        }

        [System.Xml.Serialization.XmlIgnore]
        public ProductType ProductType
        {
            get
            {
                // Exact, case-sensitive match. Null or any other text gives Unknown.
                switch (ProductTypeStr)
                {
                    case "FD":
                        return ProductType.FD;
                    case "FD3":
                        return ProductType.FD3;
                    case "CCR":
                        return ProductType.CCR;
                    case "Force":
                        return ProductType.Force;
                    default:
                        return ProductType.Unknown;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public List<CommunicationMethod> CommunicationMethodList
        {
            get
            {
                // A new list is built on every read, so changes made to it are not kept.
                var retList = new List<CommunicationMethod>();

                //Old method - all products supports basic only
                if (string.IsNullOrEmpty(CommunicationMethodsStr))
                {
                    retList.Add(CommunicationMethod.Basic);
                    return retList;
                }

                //New - parse from the ProductList.xml property
                foreach (var comMethodStr in CommunicationMethodsStr.Split(',').ToList())
                {
                    // Only the exact text "1" means Basic. Anything else, including " 1" with a
                    // space or the empty entry from ",,", maps to Unknown. Each method appears
                    // once, in first-seen order: "1,2,1" gives [Basic, Unknown].
                    if (comMethodStr == "1")
                    {
                        if (!retList.Contains(CommunicationMethod.Basic))
                            retList.Add(CommunicationMethod.Basic);
                    }
                    else
                    {
                        if (!retList.Contains(CommunicationMethod.Unknown))
                            retList.Add(CommunicationMethod.Unknown);
                    }
                }

                return retList;
            }
        }

        /// <summary>
        /// List of the firmware files
        /// </summary>
        [System.Xml.Serialization.XmlElement("firmware")]
        public Firmware[] Firmware;

        /// <summary>
        /// Properties of the bootloader update
        /// </summary>
        [System.Xml.Serialization.XmlElement("bootloader-update")]
        public BootloaderUpdate BootloaderUpdate;

    }

    [Serializable]
    public class BootloaderUpdate
    {
        /// <summary>
        /// Version of the bootloader.
        /// (BPROT like version 1.0.0)
        /// Updating to this version changes behavior of the firmware manager to
        /// BPROT mode.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion Version;

        /// <summary>
        /// Version of the bootloader.
        /// (BPROT like version 1.0.0)
        /// Updating to this version changes behavior of the firmware manager to
        /// BPROT mode.
        /// </summary>
        [System.Xml.Serialization.XmlElement("version")]
        public string VersionString
        {
            get
            {
                if (Version != null)
                {
                    return $"{Version.Major}.{Version.Minor}.{Version.Build}";
                }

                return null;
            }

            set
            {
                Version = value.Parse();
            }
        }

        /// <summary>
        /// Url of the firmware file
        /// </summary>
        [System.Xml.Serialization.XmlElement("url")]
        public string Url;
    }
}
