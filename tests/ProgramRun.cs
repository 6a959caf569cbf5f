using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// Runs the program as the README's start command does, from a copy in a folder of its own
    /// (where it writes Settings.xml, BaseDepth.xml and PlayArea.xml), fed from Frames, with this
    /// test playing the control GUI on 127.0.0.1:2236.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "isds-" + Guid.NewGuid().ToString("N"));
        private readonly TcpListener _GuiListener = new TcpListener(IPAddress.Loopback, 2236);
        private Socket _Gui;
        private readonly List<byte> _GuiBytes = new List<byte>();
        private int _GuiRead;
        private Process _Process;

        public ProgramRun()
        {
            Directory.CreateDirectory(Frames);
            foreach (string file in new[] { "InteractiveSurfaceDetectionSoftware.exe", "SensorStubs.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
            }
        }

        /// <summary>
        /// What the program wrote to its standard error.
        /// </summary>
        public string Errors { get; private set; } = "";

        public string Frames
        {
            get { return Path.Combine(Folder, "frames"); }
        }

        public bool HasExited
        {
            get { return _Process.HasExited; }
        }

        /// <summary>
        /// Starts the program with SENSOR_STUB set to sensor (null: no sensor) and waits for its
        /// connection to the control GUI.
        /// </summary>
        public void Start(string sensor)
        {
            Stop();
            _GuiListener.Start();
            ProcessStartInfo start = new ProcessStartInfo("mono", "InteractiveSurfaceDetectionSoftware.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["SENSOR_STUB"] = sensor;
            start.EnvironmentVariables["SENSOR_STUB_FRAMES"] = Frames;
            _Process = Process.Start(start);
            _Process.ErrorDataReceived += (sender, e) => Errors += e.Data + "\n";
            _Process.BeginErrorReadLine();
            var accept = _GuiListener.AcceptSocketAsync();
            if (!accept.Wait(20000)) throw new TimeoutException("The program did not connect to the control GUI.");
            _Gui = accept.Result;
            _GuiListener.Stop();
            _GuiBytes.Clear();
            _GuiRead = 0;
        }

        public void SendGui(params byte[] message)
        {
            _Gui.Send(message);
        }

        /// <summary>
        /// Closes the control GUI's end of the connection, with a reset where reset is set.
        /// </summary>
        public void CloseGui(bool reset)
        {
            if (reset) _Gui.LingerState = new LingerOption(true, 0);
            _Gui.Close();
        }

        /// <summary>
        /// The processor time the program has used so far, from Linux's /proc (Mono gives none for
        /// another process): its user and system time, in hundredths of a second.
        /// </summary>
        public TimeSpan ProcessorTime
        {
            get
            {
                string[] fields = File.ReadAllText("/proc/" + _Process.Id + "/stat").Split(')').Last().Split(' ');
                return TimeSpan.FromMilliseconds((long.Parse(fields[12]) + long.Parse(fields[13])) * 10);
            }
        }

        /// <summary>
        /// Waits for the control GUI to receive these bytes after what earlier waits found.
        /// </summary>
        public bool WaitForGui(params byte[] expected)
        {
            return ReceiveGui(expected, 15000) != null;
        }

        /// <summary>
        /// Returns the bytes from the start of the expected ones to the end of what has arrived,
        /// or null when they do not come within timeout ms.
        /// </summary>
        public byte[] ReceiveGui(byte[] expected, int timeout)
        {
            Stopwatch clock = Stopwatch.StartNew();
            byte[] buffer = new byte[4096];
            while (true)
            {
                for (int i = _GuiRead; i + expected.Length <= _GuiBytes.Count; i++)
                {
                    if (_GuiBytes.Skip(i).Take(expected.Length).SequenceEqual(expected))
                    {
                        _GuiRead = i + expected.Length;
                        return _GuiBytes.Skip(i).ToArray();
                    }
                }
                int left = timeout - (int)clock.ElapsedMilliseconds;
                if (left <= 0 || !_Gui.Poll(left * 1000, SelectMode.SelectRead)) return null;
                int read = _Gui.Receive(buffer);
                if (read == 0) return null;
                _GuiBytes.AddRange(buffer.Take(read));
            }
        }

        /// <summary>
        /// Connects to a server of the program's, waiting for it to listen; a read waits 10 s.
        /// </summary>
        public static TcpClient Connect(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static Size DepthSize(string sensor)
        {
            return sensor == "astra" ? new Size(640, 480) : new Size(512, 424);
        }

        public static Size ColourSize(string sensor)
        {
            return sensor == "astra" ? new Size(640, 480) : new Size(1920, 1080);
        }

        /// <summary>
        /// Starts the program on the frames of WriteWallAndTouches and waits for the control GUI
        /// to hear that the base depth is captured.
        /// </summary>
        public void StartOnWall(string sensor)
        {
            WriteWallAndTouches(sensor);
            Start(sensor);
            if (!WaitForGui(0x03, 0x03)) throw new TimeoutException("No base depth was captured.");
        }

        /// <summary>
        /// Frames of a flat wall at 2000 mm (a), then a 30x30 touch at 1880 mm in the middle (b),
        /// then a 4x4 one, smaller than MinimalObjectSize, at a quarter of the width and height
        /// (c); and one red colour frame.
        /// </summary>
        public void WriteWallAndTouches(string sensor)
        {
            Size size = DepthSize(sensor);
            WriteDepthFrames("a", 35, size.Width, size.Height, (x, y) => 2000);
            WriteDepthFrames("b", 35, size.Width, size.Height, (x, y) => Math.Abs(x - size.Width / 2) < 15 && Math.Abs(y - size.Height / 2) < 15 ? (ushort)1880 : (ushort)2000);
            WriteDepthFrames("c", 35, size.Width, size.Height, (x, y) => Math.Abs(x - size.Width / 4) < 2 && Math.Abs(y - size.Height / 4) < 2 ? (ushort)1880 : (ushort)2000);
            using (Bitmap red = new Bitmap(64, 48))
            {
                using (Graphics graphics = Graphics.FromImage(red)) graphics.Clear(Color.Red);
                red.Save(Path.Combine(Frames, "colour.png"));
            }
        }

        /// <summary>
        /// Reads one message of the blob output: per blob, its ID, x, y, width and height.
        /// </summary>
        public static List<float[]> ReadBlobs(Stream output)
        {
            byte[] head = ReadExactly(output, 4);
            byte[] records = ReadExactly(output, head[3] * 20);
            return Enumerable.Range(0, head[3]).Select(i => new float[]
            {
                BitConverter.ToInt32(records, i * 20), BitConverter.ToSingle(records, i * 20 + 4), BitConverter.ToSingle(records, i * 20 + 8),
                BitConverter.ToSingle(records, i * 20 + 12), BitConverter.ToSingle(records, i * 20 + 16),
            }).ToList();
        }

        /// <summary>
        /// Reads one frame of the frame viewer output: an 8-byte length and a PNG.
        /// </summary>
        public static Bitmap ReadFrame(Stream viewer)
        {
            long length = BitConverter.ToInt64(ReadExactly(viewer, 8), 0);
            return new Bitmap(new MemoryStream(ReadExactly(viewer, (int)length)));
        }

        /// <summary>
        /// Whether any pixel of the frame has a colour that fits.
        /// </summary>
        public static bool Shows(Bitmap frame, Func<Color, bool> fits)
        {
            using (Bitmap argb = new Bitmap(frame))
            {
                BitmapData data = argb.LockBits(new Rectangle(Point.Empty, argb.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] bytes = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                argb.UnlockBits(data);
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    if (fits(Color.FromArgb(bytes[i + 2], bytes[i + 1], bytes[i]))) return true;
                }
                return false;
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                int got = stream.Read(bytes, read, count - read);
                if (got == 0) throw new EndOfStreamException();
                read += got;
            }
            return bytes;
        }

        /// <summary>
        /// Waits for the file of that name beside the program to hold the content.
        /// </summary>
        public bool WaitForFile(string name, string content)
        {
            string file = Path.Combine(Folder, name);
            for (int attempt = 0; attempt < 200; attempt++)
            {
                if (File.Exists(file) && File.ReadAllText(file).Contains(content)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void WriteDepthFrames(string name, int count, int width, int height, Func<int, int, ushort> depth)
        {
            byte[] bytes = new byte[width * height * 2];
            for (int i = 0; i < width * height; i++)
            {
                ushort value = depth(i % width, i / width);
                bytes[i * 2] = (byte)value;
                bytes[i * 2 + 1] = (byte)(value >> 8);
            }
            for (int i = 0; i < count; i++)
            {
                File.WriteAllBytes(Path.Combine(Frames, name + i.ToString("000") + ".raw"), bytes);
            }
        }

        /// <summary>
        /// The window of the program's form: the one top-level window shown beside the root.
        /// </summary>
        public string Window
        {
            get
            {
                Stopwatch clock = Stopwatch.StartNew();
                string[] windows;
                while ((windows = Xdotool("search --maxdepth 1 --onlyvisible --name .*").Split('\n')).Length < 2)
                {
                    if (clock.ElapsedMilliseconds > 15000) throw new TimeoutException("The window did not open.");
                }
                return windows.Last();
            }
        }

        /// <summary>
        /// Presses a key with the pointer over the window, which gives it the keyboard.
        /// </summary>
        public void Key(string key)
        {
            Xdotool("mousemove --window " + Window + " 20 60");
            Xdotool("key " + key);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Clicks at x, y in the window.
        /// </summary>
        public void Click(int x, int y)
        {
            Xdotool("mousemove --window " + Window + " " + x + " " + y);
            Thread.Sleep(200);
            Xdotool("click 1");
            Thread.Sleep(300);
        }

        /// <summary>
        /// Clicks on the control that shows this text, then presses key when one is given. Of
        /// several, the first made: the settings panel's come before the frame counters.
        /// </summary>
        public void Use(string text, string key = null)
        {
            string control = Xdotool("search --onlyvisible --name ^" + text + "$").Split('\n').OrderBy(long.Parse).First();
            Xdotool("mousemove --window " + control + " 5 5");
            Thread.Sleep(200);
            Xdotool("click 1");
            if (key != null) Xdotool("key " + key);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Closes the window as a window manager does: a WM_DELETE_WINDOW message.
        /// </summary>
        public void CloseWindow()
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            XClientMessageEvent close = new XClientMessageEvent
            {
                type = 33,
                window = new IntPtr(long.Parse(Window)),
                message_type = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                data0 = XInternAtom(display, "WM_DELETE_WINDOW", false),
            };
            XSendEvent(display, close.window, false, IntPtr.Zero, ref close);
            XCloseDisplay(display);
        }

        public bool WaitForExit(int timeout)
        {
            return _Process.WaitForExit(timeout);
        }

        private static string Xdotool(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xdotool = Process.Start(start))
            {
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display;
            public IntPtr window;
            public IntPtr message_type;
            public int format;
            public IntPtr data0, data1, data2, data3, data4;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        public void Stop()
        {
            if (_Process == null) return;
            if (!_Process.HasExited) _Process.Kill();
            _Process.WaitForExit();
            _Gui.Close();
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Folder, true);
        }
    }
}
