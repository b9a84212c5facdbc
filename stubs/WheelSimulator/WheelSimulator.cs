// Stands in for the filter wheel device, which cannot be had here: a simulated wheel on a pseudo-terminal,
// published as the serial port /dev/NAME, that answers the commands of src/Commands.cs from its own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Jalrobex.FilterWheels.IFW.Simulator
{
    public sealed class WheelSimulator : IDisposable
    {
        private const string WheelLetters = "ABCDEFGHIJK";

        private readonly int master;
        private readonly int slave;
        private readonly string name;
        private readonly Thread reader;
        private readonly StringBuilder input = new StringBuilder();
        private readonly Dictionary<char, string[]> names = new Dictionary<char, string[]>();
        private volatile bool disposed;

        /// <summary>The serial port that the wheel is published as: /dev/NAME.</summary>
        public string Port => "/dev/" + name;
        public IFW_Model Model { get; }
        public string Firmware { get; }
        public string SerialNumber { get; } = "1001";
        /// <summary>The letter of the wheel fitted now; fitting another is done by setting it.</summary>
        public char WheelID { get; set; }
        /// <summary>Set from outside to turn the wheel by hand.</summary>
        public int CurrentFilter { get; set; } = 1;
        public int CWOffset { get; set; } = 12;
        public int CCWOffset { get; set; } = 12;
        /// <summary>Moves answer ER=4 and homing ER=1.</summary>
        public bool Jammed { get; set; }
        /// <summary>Nothing is answered and what comes in is lost.</summary>
        public bool CablePulled { get; set; }
        /// <summary>Set by the enter command, cleared by the exit command.</summary>
        public bool InSerialMode { get; private set; }

        public WheelSimulator(string name, IFW_Model model, char wheelID, string firmware)
        {
            this.name = name;
            Model = model;
            WheelID = wheelID;
            Firmware = firmware;
            foreach (char letter in WheelLetters)
            {
                names[letter] = Enumerable.Range(1, IFW.FilterCount(letter, model)).Select(i => letter + "-" + i).ToArray();
            }

            if (openpty(out master, out slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastPInvokeError());
            }
            // Raw mode, so that the terminal neither echoes nor translates what passes through it.
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            File.Delete(Port);
            File.CreateSymbolicLink(Port, new FileInfo("/proc/self/fd/" + slave).LinkTarget);
            Directory.CreateDirectory("/sys/class/tty/" + name + "/device/tty");

            reader = new Thread(Run) { IsBackground = true };
            reader.Start();
        }

        public string[] NamesOf(char wheelID)
        {
            lock (names)
            {
                return names[wheelID];
            }
        }

        private void Run()
        {
            byte[] buffer = new byte[1024];
            PollFd poll = new PollFd { fd = master, events = 1 };
            while (!disposed)
            {
                if (Poll(ref poll, 1, 50) <= 0)
                {
                    continue;
                }
                int count = read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0 || CablePulled)
                {
                    input.Clear();
                    continue;
                }
                input.Append(Encoding.ASCII.GetString(buffer, 0, count));

                string command;
                while ((command = NextCommand()) != null)
                {
                    string reply = Answer(command);
                    if (reply != null)
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(reply + "\n");
                        write(master, bytes, (IntPtr)bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Every command is 6 characters, but the names command: 7, then 8 per slot of the wheel it names.
        /// </summary>
        private string NextCommand()
        {
            int length = 6;
            if (input.Length >= 6 && input.ToString(0, 5) == "WLxxx")
            {
                length = 7 + 8 * IFW.FilterCount(input[5], Model);
            }
            if (input.Length < length)
            {
                return null;
            }
            string command = input.ToString(0, length);
            input.Remove(0, length);
            return command;
        }

        private string Answer(string command)
        {
            switch (command)
            {
                case "WSxxxx":
                    InSerialMode = true;
                    return "!";
                case "WExxxx":
                    InSerialMode = false;
                    return "END";
                case "WIxxxx":
                    return WheelID.ToString();
                case "WVxxxx":
                    return "V " + Firmware;
                case "WNxxxx":
                    return SerialNumber;
                case "WFxxxx":
                    return CurrentFilter.ToString();
                case "WRxxxx":
                    return string.Concat(NamesOf(WheelID).Select(n => n.PadRight(8)));
                case "WHxxxx":
                    if (Jammed)
                    {
                        return "ER=1";
                    }
                    CurrentFilter = 1;
                    return WheelID.ToString();
            }

            if (command.StartsWith("WGxxx"))
            {
                int position = command[5] - '0';
                if (Jammed)
                {
                    return "ER=4";
                }
                if (position < 1 || position > IFW.FilterCount(WheelID, Model))
                {
                    return "ER=5";
                }
                CurrentFilter = position;
                return "*";
            }
            if (command.StartsWith("WC"))
            {
                if (command != "WC0000")
                {
                    CWOffset = int.Parse(command.Substring(2, 2));
                    CCWOffset = int.Parse(command.Substring(4, 2));
                }
                return "CW=" + CWOffset + "  CCW=" + CCWOffset;
            }
            if (command.StartsWith("WLxxx") && command[6] == '*')
            {
                int count = IFW.FilterCount(command[5], Model);
                if (count == 0)
                {
                    return "ER=3";
                }
                lock (names)
                {
                    names[command[5]] = Enumerable.Range(0, count).Select(i => command.Substring(7 + 8 * i, 8).TrimEnd()).ToArray();
                }
                return "!";
            }
            return null;
        }

        public void Dispose()
        {
            disposed = true;
            reader.Join();
            File.Delete(Port);
            Directory.Delete("/sys/class/tty/" + name, true);
            close(master);
            close(slave);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr winsize);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int when, byte[] termios);

        [DllImport("libc", EntryPoint = "poll")]
        private static extern int Poll(ref PollFd fds, uint count, int timeout);

        [DllImport("libc")]
        private static extern int read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
