// Stand-in for the Alvotra device bootloader (development only, not the vendor's code): the console program.
// dotnet run --project stubs/Device -- --type CCR_CU --hs CCR_HS3 [--cu2 CCR_CU --hs2 CCR_HS3] [--fw 1.2] [--boot 1.0] [--baud 115200]
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Alvotra.FirmwareManager;

namespace Alvotra.Stubs.Device
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Engine.LogPath = Engine.LogPath ?? Path.GetTempPath();
            var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> handler = context =>
            {
                context.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, handler))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler))
            {
                var device = DeviceStandIn.Start(args);
                Console.WriteLine(device.PtyPath);
                stop.Wait();
                device.Stop();
            }
        }
    }
}
