// Stand-in for the USB serial line of an Alvotra device: a Linux pseudo-terminal through libc.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Alvotra.Stubs.Device
{
    internal static class Pty
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const int TCSANOW = 0;
        const short POLLIN = 1;
        const int TermiosSize = 256;

        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc")] static extern uint cfgetospeed(byte[] termios);

        /// <summary>Opens a pseudo-terminal; the slave is kept open in raw mode so bytes pass unchanged.</summary>
        public static int Open(out int slave, out string path)
        {
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("Could not open a pseudo-terminal, errno " + Marshal.GetLastWin32Error());
            path = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(path, O_RDWR | O_NOCTTY);
            var termios = new byte[TermiosSize];
            if (slave < 0 || tcgetattr(slave, termios) != 0)
                throw new IOException("Could not open " + path + ", errno " + Marshal.GetLastWin32Error());
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
            return master;
        }

        /// <summary>Whether the line is set to this baud rate (on a master, the slave's settings are read).</summary>
        public static bool SpeedIs(int fd, int baud)
        {
            var actual = new byte[TermiosSize];
            var wanted = new byte[TermiosSize];
            return tcgetattr(fd, actual) == 0 && cfsetspeed(wanted, (uint)baud) == 0 &&
                   cfgetospeed(actual) == cfgetospeed(wanted);
        }

        /// <summary>Reads what has come, waiting at most timeout ms; 0 when nothing came.</summary>
        public static int Read(int fd, byte[] buffer, int timeout)
        {
            var pfd = new PollFd { fd = fd, events = POLLIN };
            if (poll(ref pfd, 1, timeout) <= 0)
                return 0;
            return (int)read(fd, buffer, buffer.Length);
        }

        public static void Write(int fd, byte[] data)
        {
            write(fd, data, data.Length);
        }

        public static void Close(int fd)
        {
            close(fd);
        }
    }
}
