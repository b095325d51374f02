using System;
using Alvotra.FirmwareManager.Core.Communication;

namespace Alvotra.FirmwareManager
{
    /// <summary>
    ///     Firmware in version repository
    /// </summary>
    [Serializable]
    public class Firmware
    {
        /// <summary>
        /// Version of the firmware
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion Version;

        /// <summary>
        /// version of firmware as string x.y.z
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "version", Order = 1)]
        public string VersionString
        {
            get
            {
                if (Version != null)
                {
                    // Written as Major.Minor.Build.
                    return $"{Version.Major}.{Version.Minor}.{Version.Build}";
                }

                // A null string leaves the element out of the XmlSerializer output.
                return null;
            }

            set
            {
                Version = value.Parse();
            }
        }

        /// <summary>
        /// Release date and time of the firmware
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public DateTime Released;

        /// <summary>
        /// Release date and time of the firmware as string
        /// yyyy-MM-dd HH:mm
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "released", Order = 2)]
        public string ReleasedString
        {
            get
            {
                // A release time of exactly midnight is written as a date only, and the setter
                // reads it back through the 10-character branch.
                if (Released.TimeOfDay.Ticks == 0)
                {
                    return Released.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Seconds and smaller units are dropped. A time with only seconds set is
                    // written as 00:00 and reads back as midnight.
                    return Released.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            set
            {
                // "yyyy-MM-dd" is exactly 10 characters. Any other length must match "yyyy-MM-dd
                // HH:mm", or ParseExact throws FormatException. A null value throws on Length.
                if (value.Length == 10)
                {
                    Released = DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }
                Released = DateTime.ParseExact(value, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// link to the bin file of the firmware
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "url", Order = 3)]
        public string Url;

        /// <summary>
        ///     Mode of the firmware
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public FirmwareMode Mode;

        /// <summary>
        /// Mode of the firmware as string
        /// world/test
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "mode", Order = 4)]
        public string ModeString
        {
            get
            {
                // Names are written capitalised, and the setter compares them lower-cased, so each
                // one reads back to the same Mode.
                switch (Mode)
                {
                    case FirmwareMode.Test:
                        return "Test";
                    case FirmwareMode.World:
                        return "World";
                    case FirmwareMode.Unknown:
                    default:
                        return "Unknown";
                }
            }

            set
            {
                // The match is case-insensitive, and any unrecognised text becomes Unknown. A null
                // value throws.
                switch (value.ToLower())
                {
                    case "test":
                        Mode = FirmwareMode.Test;
                        break;
                    case "world":
                        Mode = FirmwareMode.World;
                        break;
                    default:
                        Mode = FirmwareMode.Unknown;
                        break;
                }
            }
        }

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT).
        /// You need to update to this version to write this firmware
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion MinBootloaderVersion;

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT).
        /// You need to update to this version to write this firmware as string
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "min_bootloader_version", Order = 5)]
        public string MinBootloaderVersionString
        {
            get
            {
                if (MinBootloaderVersion != null)
                {
                    return $"{MinBootloaderVersion.Major}.{MinBootloaderVersion.Minor}.{MinBootloaderVersion.Build}";
                }

                return null;
            }

            set
            {
                MinBootloaderVersion = value.Parse();
            }
        }

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT).
        /// You need to update to this version to write this firmware using USB->CAN adapter
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion MinBootloaderVersionCu;

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT).
        /// You need to update to this version to write this firmware using specialized
        /// USB->CAN 1.5MB/sec adapter
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion MinBootloaderVersionCu15;

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT).
        /// You need to update to this version to write this firmware using high speed (5 Mbit/sec CAN)
        /// adapter.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion MinBootloaderVersionHs;

        /// <summary>
        /// Minimal bootloader version.
        /// (BPROT)
        /// You need to update to this version to write this firmware using
        /// recorded high speed adapter (with and with no logger) (5 Mbit/sec CAN).
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public BprotVersion MinBootloaderVersionHst;
    }

}
