using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Softpad.Stubs {
    // Stand-in for the Softpad pad, the USB serial device that the companion drives. It opens a
    // pseudo-terminal, links it where the pad's port would appear (/dev/ttyACM0, or the port named
    // on the command line) and registers it as Windows' Plug and Play would. It answers INFO with
    // "SOFTPAD 1 os=<os> layer=<layer>", takes OS and LAYER lines, and prints each line it
    // receives. With --uart it is the board's CH343 UART port instead (/dev/ttyUSB0 unless named),
    // which answers nothing. Ctrl-C or the end of standard input unplugs it.
    static class Pad {
        const int ReadWrite = 2, NoControllingTerminal = 0x100, NonBlocking = 0x800;
        const short PollIn = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int Fd; public short Events; public short Revents; }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int poll(PollFd[] fds, uint count, int timeout);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        static volatile bool unplugged;

        static int Main(string[] args) {
            bool uart = args.Contains("--uart");
            string port = args.FirstOrDefault(a => !a.StartsWith("--")) ?? (uart ? "/dev/ttyUSB0" : "/dev/ttyACM0");
            // Non-blocking, so a reply that doesn't fit the terminal's buffer is dropped, as a USB
            // device drops what the host doesn't read.
            int master = posix_openpt(ReadWrite | NoControllingTerminal | NonBlocking);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
                Console.Error.WriteLine("pad: no pseudo-terminal");
                return 1;
            }
            string terminal = Marshal.PtrToStringAnsi(ptsname(master));
            // The pad keeps its own end open and raw, so the line stays up and unchanged between
            // the companion's opens.
            int own = open(terminal, ReadWrite | NoControllingTerminal);
            var termios = new byte[256];
            tcgetattr(own, termios);
            cfmakeraw(termios);
            tcsetattr(own, 0, termios);
            if (symlink(terminal, port) != 0) {
                Console.Error.WriteLine("pad: can't create " + port + " (taken, or not root)");
                return 1;
            }
            Register(port, uart);
            Console.WriteLine("plugged in as " + port + (uart ? " (CH343 UART)" : "") + " on " + terminal);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; unplugged = true; };
            new Thread(() => {
                while (Console.In.ReadLine() != null) { }
                unplugged = true;
            }) { IsBackground = true }.Start();

            string os = "mac", layer = "general";
            var line = new StringBuilder();
            var buffer = new byte[256];
            var fds = new[] { new PollFd { Fd = master, Events = PollIn } };
            while (!unplugged) {
                if (poll(fds, 1, 200) <= 0) continue;
                int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                for (int i = 0; i < count; i++) {
                    if (buffer[i] != '\n') { line.Append((char)buffer[i]); continue; }
                    string received = line.ToString().Trim();
                    line.Length = 0;
                    Console.WriteLine(received);
                    if (uart) continue;
                    if (received.StartsWith("OS ")) os = received.Substring(3);
                    else if (received.StartsWith("LAYER ")) layer = received.Substring(6);
                    else if (received == "INFO") {
                        byte[] reply = Encoding.ASCII.GetBytes("SOFTPAD 1 os=" + os + " layer=" + layer + "\r\n");
                        write(master, reply, (IntPtr)reply.Length);
                    }
                }
            }
            File.Delete(port);
            Console.WriteLine("unplugged " + port);
            return 0;
        }

        // Each port gets an instance key of its own under its device's key, with the port's name
        // in Device Parameters. Windows keeps the key after the device is unplugged, and so does
        // this; a port that served the other device before is taken off that device's key.
        static void Register(string port, bool uart) {
            const string usb = @"SYSTEM\CurrentControlSet\Enum\USB\";
            string[] devices = { "VID_303A&PID_1001&MI_01", "VID_1A86&PID_55D3" };
            string instance = @"\" + Path.GetFileName(port);
            Registry.LocalMachine.DeleteSubKeyTree(usb + devices[uart ? 0 : 1] + instance, false);
            using (RegistryKey parameters = Registry.LocalMachine.CreateSubKey(usb + devices[uart ? 1 : 0] + instance + @"\Device Parameters"))
                parameters.SetValue("PortName", port);
        }
    }
}
