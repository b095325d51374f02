/*
 * Turns raw device status records into display-ready values: versions split from packed integers,
 * an optional load time and a firmware size. LibertyDeviceInfo groups up to four such records, two
 * required and two optional, and checks whether any bootloader is below a minimum. Parse reads
 * configured version strings into the same BprotVersion type that IsOld compares, so configured
 * minimums and device versions are ordered by Major, then Minor, then Build.
 */
using System;
using Alvotra.FirmwareManager;

namespace Alvotra.FirmwareManager.Core.Communication
{
    public class DeviceInfo
    {
        public DeviceInfo(BPROT_STATUSINFO statusInfo)
        {
            DeviceType = statusInfo.devtype;

            // GetBytes follows the machine's byte order; on a little-endian machine a value of
            // 0x0203 gives byte 0 = 3 and byte 1 = 2, read below as major 2, minor 3.
            var fwVer = BitConverter.GetBytes(statusInfo.fver);
            var bootVer = BitConverter.GetBytes(statusInfo.bver);
            // The device gives no build number, so these versions print as Major.Minor and compare
            // by those two fields only.
            FwVersion = new BprotVersion(fwVer[1], fwVer[0], null);
            BootVersion = new BprotVersion(bootVer[1], bootVer[0], null);

            Updated = new UpdatedType(statusInfo.floadtime);
            Size = new FwSize(statusInfo.flen);

            Scpu = statusInfo.scpu;
        }

        public DeviceType DeviceType { get; set; }

        public BprotVersion FwVersion { get; set; }

        public BprotVersion BootVersion { get; set; }

        public UpdatedType Updated { get; set; }

        public FwSize Size { get; set; }

        public Int32 Scpu { get; set; }
    }

    public class UpdatedType
    {
        public UpdatedType(Int64 floadTime)
        {
            // A positive value is taken as seconds after the Unix epoch. Zero or a negative value
            // leaves Updated null, which ToString shows as the dash placeholder.
            Updated = floadTime > 0
                ? new DateTime?(DateTime.Parse("1970-01-01 00:00:00.000").AddSeconds(floadTime))
                : null;
        }

        public DateTime? Updated { get; set; }

        public override String ToString()
        {
            // Besides null, one fixed sentinel value is also shown as the placeholder instead of a
            // real time.
            if (Updated != null && Updated != new DateTime(2000, 1, 1))
            {
                return Updated.Value.ToString("dd.MM.yyyy HH:mm:ss");
            }

            return "--.--.---- --:--:--";
        }
    }

    public class FwSize
    {
        public UInt32 Size;

        public FwSize(UInt32 size)
        {
            Size = size;
        }

        public override String ToString()
        {
            // N0 adds the current culture's group separators and no decimals; for example, 123456
            // gives "123,456 B" under an English culture.
            return $"{Size:N0} B";
        }
    }

    public class LibertyDeviceInfo
    {
        public DeviceInfo Cu;

        public DeviceInfo Hs;

        public DeviceInfo Cu2;

        public DeviceInfo Hs2;

        public LibertyDeviceInfo(BPROT_STATUSINFO statusinfoCu, BPROT_STATUSINFO statusinfoHs, BPROT_STATUSINFO statusinfoCu2, BPROT_STATUSINFO statusinfoHs2)
        {
            Cu = new DeviceInfo(statusinfoCu);
            Hs = new DeviceInfo(statusinfoHs);

            // Cu and Hs are always built, while Cu2 and Hs2 stay null when their status record is
            // null.
            if (statusinfoCu2 != null)
            {
                Cu2 = new DeviceInfo(statusinfoCu2);
            }

            if (statusinfoHs2 != null)
            {
                Hs2 = new DeviceInfo(statusinfoHs2);
            }
        }

        public Boolean IsAnyBootloaderOld(BprotVersion minBootVer)
        {
            // For a null unit the ?. chain yields null, and null == true is false, so a missing
            // unit never counts as old.
            return Cu?.BootVersion.IsOld(minBootVer) == true
                   || Hs?.BootVersion.IsOld(minBootVer) == true
                   || Cu2?.BootVersion.IsOld(minBootVer) == true
                   || Hs2?.BootVersion.IsOld(minBootVer) == true;
        }
    }

    public class BprotVersion
    {
        public BprotVersion(UInt16 major, UInt16 minor, UInt16? build = null)
        {
            Major = major;
            Minor = minor;
            Build = build;
        }

        public UInt16 Major { get; set; }

        public UInt16 Minor { get; set; }

        public UInt16? Build { get; set; }

        public override String ToString()
        {
            // When both parts are zero this prints "-". For example, 1.2 with Build 7 gives
            // "1.2.7", and 0.0 with no Build gives "-".
            var major = Major > 0 || Minor > 0 ? $"{Major}.{Minor}" : "-";
            if (Build != null)
            {
                return $"{major}.{Build}";
            }

            return major;
        }
    }

    public static class CfgVersionExtensions
    {
        public static BprotVersion Parse(this String value)
        {
            var result = new BprotVersion(0, 0, null);
            try
            {
                // Only the first three dot-separated parts are read, and the third is cut at its
                // first space, so "1.2.3 beta" gives 1, 2, 3. An empty or non-numeric part makes
                // UInt16.Parse throw, and a null string throws on Split; both are logged and
                // rethrown.
                var parts = value.Split('.');
                if (parts.Length > 0)
                {
                    result.Major = UInt16.Parse(parts[0]);
                }

                if (parts.Length > 1)
                {
                    result.Minor = UInt16.Parse(parts[1]);
                }

                if (parts.Length > 2)
                {
                    var subparts = parts[2].Split(' ');
                    if (subparts.Length > 0)
                    {
                        result.Build = UInt16.Parse(subparts[0]);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(83008, e);
                throw;
            }

            return result;
        }

        public static Boolean IsOld(this BprotVersion deviceVersion, BprotVersion minVersion)
        {
            if (deviceVersion == null || minVersion == null)
            {
                return false;
            }

            if (deviceVersion.Major < minVersion.Major)
            {
                return true;
            }

            if (deviceVersion.Major > minVersion.Major)
            {
                return false;
            }

            if (deviceVersion.Minor < minVersion.Minor)
            {
                return true;
            }

            if (deviceVersion.Minor > minVersion.Minor)
            {
                return false;
            }

            // Ties on Major and Minor are settled by Build, which counts only when both sides have
            // one. For example, 1.5.2 against 1.5.3 is old, 1.5.2 against 1.5 is not, and equal
            // versions are never old.
            var deviceBuildVer = deviceVersion.Build;
            var minBuildVer = minVersion.Build;
            if (deviceBuildVer < minBuildVer && deviceBuildVer != null && minBuildVer != null)
            {
                return true;
            }

            return false;
        }
    }
}
