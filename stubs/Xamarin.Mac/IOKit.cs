// Stand-in for macOS IOKit's USB serial device list: reads the USB registry file that the device stand-in
// writes ($USB_REGISTRY, else /tmp/usb-registry; lines "0xVVVV;0xPPPP;0xLLLLLLLL;/dev/path").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MonoMac.IOKit
{
    public class USBCommunicationDevice
    {
        public int VendorID { get; set; }
        public int ProductID { get; set; }
        public string ComName { get; set; }
    }

    public static class SerialPortIOKit
    {
        public static string RegistryPath => Environment.GetEnvironmentVariable("USB_REGISTRY") ?? "/tmp/usb-registry";

        public static List<USBCommunicationDevice> GetUSBCommunicationDevices()
        {
            var list = new List<USBCommunicationDevice>();
            if (!File.Exists(RegistryPath))
                return list;
            foreach (var line in File.ReadAllLines(RegistryPath))
            {
                var f = line.Trim().Split(';');
                if (f.Length < 4 || !File.Exists(f[3]))
                    continue;
                list.Add(new USBCommunicationDevice
                {
                    VendorID = (int)Hex(f[0]),
                    ProductID = (int)Hex(f[1]),
                    ComName = f[3],
                });
            }
            return list;
        }

        static uint Hex(string s)
        {
            return uint.Parse(s.Trim().Substring(2), NumberStyles.HexNumber);
        }
    }
}
