// Stand-in for the Alvotra device bootloader (development only, not the vendor's code): a pseudo-terminal,
// registered in the USB registry, answering P1/BPROT as the devices on the cable and behind it would.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Alvotra.FirmwareManager;

namespace Alvotra.Stubs.Device
{
    public class DeviceStandIn
    {
        const int VendorId = 0xa600;
        const int ProductId = 0xe210;
        const int LabelAndHeaderSize = 12;
        const uint RouteValidBit = 0x8;

        static readonly object RegistryLock = new object();

        readonly Node root;
        readonly int baud;
        readonly int master;
        readonly int slave;
        readonly string registryLine;
        readonly Thread thread;
        readonly byte[] rx = new byte[4096];
        int rxCount;
        DateTime lastRx;
        volatile bool stopping;

        public string PtyPath { get; }

        public uint LocationId { get; }

        public static string RegistryPath => Environment.GetEnvironmentVariable("USB_REGISTRY") ?? "/tmp/usb-registry";

        /// <summary>Starts the device with the command line's options; it answers on a background thread until Stop.</summary>
        public static DeviceStandIn Start(params string[] args)
        {
            return new DeviceStandIn(args);
        }

        DeviceStandIn(string[] args)
        {
            string Option(string name, string value)
            {
                int i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : value;
            }

            string fw = Option("--fw", "1.0"), boot = Option("--boot", "1.0");
            Node Make(string type) => type == null ? null : new Node(Enum.Parse<DeviceType>(type, true), Version(fw), Version(boot));

            root = Make(Option("--type", "FREEDOM"));
            root.Ports[0] = Make(Option("--hs", null));
            root.Ports[1] = Make(Option("--cu2", null));
            if (root.Ports[1] != null)
                root.Ports[1].Ports[0] = Make(Option("--hs2", null));
            baud = int.Parse(Option("--baud", "115200"));

            master = Pty.Open(out slave, out string path);
            PtyPath = path;
            LocationId = 0x14200000u + uint.Parse(path.Substring(path.LastIndexOf('/') + 1));
            registryLine = string.Format("0x{0:x4};0x{1:x4};0x{2:x8};{3}", VendorId, ProductId, LocationId, path);
            lock (RegistryLock)
                File.AppendAllText(RegistryPath, registryLine + "\n");

            thread = new Thread(Run) { IsBackground = true, Name = "Device stand-in" };
            thread.Start();
        }

        static ushort Version(string majorMinor)
        {
            var parts = majorMinor.Split('.');
            return (ushort)(byte.Parse(parts[0]) << 8 | (parts.Length > 1 ? byte.Parse(parts[1]) : 0));
        }

        public void Stop()
        {
            if (stopping)
                return;
            stopping = true;
            thread.Join();
            Pty.Close(slave);
            Pty.Close(master);
            lock (RegistryLock)
                if (File.Exists(RegistryPath))
                    File.WriteAllLines(RegistryPath, File.ReadAllLines(RegistryPath).Where(l => l != registryLine));
        }

        void Run()
        {
            var buffer = new byte[1024];
            while (!stopping)
            {
                int n = Pty.Read(master, buffer, 100);
                if (n <= 0)
                    continue;
                // At another baud rate the bytes are noise to the device; a frame broken off is dropped.
                bool sameSpeed = Pty.SpeedIs(master, baud);
                if (!sameSpeed || (DateTime.UtcNow - lastRx).TotalMilliseconds > 1000 || rxCount + n > rx.Length)
                    rxCount = 0;
                lastRx = DateTime.UtcNow;
                if (!sameSpeed)
                    continue;
                Array.Copy(buffer, 0, rx, rxCount, n);
                rxCount += n;
                ReadFrames();
            }
        }

        void ReadFrames()
        {
            int start = 0;
            while (true)
            {
                while (start + 1 < rxCount && (rx[start] != p1.P1_MAGIC1 || rx[start + 1] != p1.P1_MAGIC2))
                    start++;
                if (rxCount - start < LabelAndHeaderSize)
                    break;
                int datalen = BitConverter.ToUInt16(rx, start + 6);
                if (datalen < bprot.sizeof_BPROT_HEADER || datalen > bprot.sizeof_BPROT_HEADER + p1.P1_DATA_SIZE)
                {
                    start++;
                    continue;
                }
                if (rxCount - start < LabelAndHeaderSize + datalen)
                    break;
                Answer(Utils.SubArray(rx, start, LabelAndHeaderSize + datalen));
                start += LabelAndHeaderSize + datalen;
            }
            Array.Copy(rx, start, rx, 0, rxCount - start);
            rxCount -= start;
        }

        void Answer(byte[] frame)
        {
            p1.Marshal(frame, out p1.P1_LABEL label);
            p1.Marshal(Utils.SubArray(frame, p1.sizeof_P1_LABEL, p1.sizeof_P1_HEADER), out p1.P1_HEADER header);
            bprot.Marshal(Utils.SubArray(frame, LabelAndHeaderSize, bprot.sizeof_BPROT_HEADER), out BPROT_HEADER request);
            if (header.cat != bprot.P1_BROT_CAT || header.msg != bprot.P1_BROT_MSG)
                return;

            byte[] checkedBytes = Utils.SubArray(frame, p1.sizeof_P1_LABEL, frame.Length - p1.sizeof_P1_LABEL);
            if (Fletcher.compute_FCS(checkedBytes, (ushort)checkedBytes.Length) != label.FCS)
            {
                if (root.Answers)
                    Reply(request, BProtocolState.BPROT_MSG_CRCERROR, new byte[0]);
                return;
            }

            Node node = Route(request.dstAddr);
            if (node == null)
                return;
            int offset = LabelAndHeaderSize + bprot.sizeof_BPROT_HEADER;
            byte[] data = Utils.SubArray(frame, offset, Math.Min(request.datalen, frame.Length - offset));
            BProtocolState state;
            byte[] reply;
            try
            {
                reply = node.Handle(request.msg, data, out state);
            }
            catch (Exception)
            {
                reply = new byte[0];
                state = BProtocolState.BPROT_MSG_ERROR;
            }
            Reply(request, state, reply);
        }

        /// <summary>dstAddr 0 is the device on the cable; each hop is a nibble with bit 3 set, first hop lowest.</summary>
        Node Route(uint dstAddr)
        {
            Node node = root;
            for (uint addr = dstAddr; node != null && node.Answers && addr != 0; addr >>= 4)
                node = (addr & RouteValidBit) != 0 ? node.Ports[addr & 0x7] : null;
            return node != null && node.Answers ? node : null;
        }

        void Reply(BPROT_HEADER request, BProtocolState state, byte[] data)
        {
            byte[] bprotHeader = bprot.Marshal(new BPROT_HEADER
            {
                srcAddr = request.dstAddr, dstAddr = request.srcAddr,
                msg = (BProtocolCommandType)state, datalen = (ushort)data.Length
            });
            byte[] p1Header = p1.Marshal(new p1.P1_HEADER
            {
                datalen = (ushort)(bprotHeader.Length + data.Length),
                ver = p1.P1_VERSION, cat = bprot.P1_BROT_CAT, msg = bprot.P1_BROT_MSG
            });
            byte[] checkedBytes = Utils.Combine(p1Header, bprotHeader, data);
            byte[] label = p1.Marshal(new p1.P1_LABEL
            {
                magic1 = p1.P1_MAGIC1, magic2 = p1.P1_MAGIC2,
                FCS = Fletcher.compute_FCS(checkedBytes, (ushort)checkedBytes.Length)
            });
            Pty.Write(master, Utils.Combine(label, checkedBytes));
        }
    }
}
