// Stand-in support, not an SDK: the device that SENSOR_STUB names and the frames that
// SENSOR_STUB_FRAMES holds, shared by the Kinect and Astra stand-ins.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SensorStubs
{
    /// <summary>
    /// Depth frames are *.raw files (little-endian 16-bit millimetres, row-major); colour frames
    /// are *.png files scaled to the device's colour size, kept as BGRA bytes. Both are served in
    /// file-name order, looping, one every Interval ms.
    /// </summary>
    internal class StubFrames
    {
        public const int Interval = 33;

        private readonly List<ushort[]> _Depth = new List<ushort[]>();
        private readonly List<byte[]> _Colour = new List<byte[]>();
        private int _DepthIndex;
        private int _ColourIndex;

        public static bool Connected(string device)
        {
            return string.Equals(Environment.GetEnvironmentVariable("SENSOR_STUB"), device, StringComparison.OrdinalIgnoreCase);
        }

        public StubFrames(int depthWidth, int depthHeight, int colourWidth, int colourHeight)
        {
            foreach (string file in Files("*.raw"))
            {
                byte[] bytes = File.ReadAllBytes(file);
                ushort[] frame = new ushort[depthWidth * depthHeight];
                Buffer.BlockCopy(bytes, 0, frame, 0, Math.Min(bytes.Length, frame.Length * 2));
                _Depth.Add(frame);
            }
            if (_Depth.Count == 0) _Depth.Add(new ushort[depthWidth * depthHeight]);

            foreach (string file in Files("*.png"))
            {
                using (Bitmap source = new Bitmap(file))
                {
                    _Colour.Add(Scale(source, colourWidth, colourHeight));
                }
            }
            if (_Colour.Count == 0) _Colour.Add(Scale(null, colourWidth, colourHeight));
        }

        public ushort[] NextDepth()
        {
            lock (_Depth) return _Depth[_DepthIndex++ % _Depth.Count];
        }

        public byte[] NextColour()
        {
            lock (_Colour) return _Colour[_ColourIndex++ % _Colour.Count];
        }

        private static IEnumerable<string> Files(string pattern)
        {
            string folder = Environment.GetEnvironmentVariable("SENSOR_STUB_FRAMES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return new string[0];
            return Directory.GetFiles(folder, pattern).OrderBy(f => f, StringComparer.Ordinal);
        }

        /// <summary>
        /// Draws the source (black when null) at the given size and returns its BGRA bytes.
        /// </summary>
        private static byte[] Scale(Image source, int width, int height)
        {
            using (Bitmap scaled = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.Clear(Color.Black);
                    if (source != null) graphics.DrawImage(source, 0, 0, width, height);
                }
                byte[] bytes = new byte[width * height * 4];
                BitmapData data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                scaled.UnlockBits(data);
                return bytes;
            }
        }
    }
}
