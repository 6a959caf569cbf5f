using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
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
        /// Connects to a server of the program's, waiting for it to listen.
        /// </summary>
        public static TcpClient Connect(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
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

        public int ExitCode
        {
            get { return _Process.ExitCode; }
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
