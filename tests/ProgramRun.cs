using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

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
            };
            start.EnvironmentVariables["SENSOR_STUB"] = sensor;
            start.EnvironmentVariables["SENSOR_STUB_FRAMES"] = Frames;
            _Process = Process.Start(start);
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
