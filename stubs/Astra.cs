// Stand-in for the Orbbec Astra SDK (Astra), which this machine cannot have: a device.
// A stream set opens when SENSOR_STUB=astra and serves the frames of SENSOR_STUB_FRAMES.
using System;
using System.Diagnostics;
using System.Threading;
using SensorStubs;

namespace Astra
{
    public class AstraException : Exception
    {
        public AstraException(string message) : base(message)
        {
        }
    }

    public static class Context
    {
        /// <summary>
        /// This does nothing in the stub, whereas the Astra SDK's Initialize starts the SDK, which
        /// it needs before a stream set opens.
        /// </summary>
        public static void Initialize()
        {
        }

        public static void Terminate()
        {
        }
    }

    public static class AstraSdkInterop
    {
        public static void SetDepthRegistration(DepthStream stream, bool registered)
        {
        }
    }

    public class StreamSet : IDisposable
    {
        internal const int Width = 640, Height = 480;

        public static StreamSet Open()
        {
            return StubFrames.Connected("astra") ? new StreamSet() : null;
        }

        public StreamReader CreateReader()
        {
            return new StreamReader(new StubFrames(Width, Height, Width, Height));
        }

        public void Dispose()
        {
        }
    }

    public class ImageMode
    {
        internal ImageMode(int width, int height, int framesPerSecond)
        {
            Width = width;
            Height = height;
            FramesPerSecond = framesPerSecond;
        }

        public int Width { get; }
        public int Height { get; }
        public int FramesPerSecond { get; }
    }

    public abstract class DataStream
    {
        internal volatile bool Started;

        public void Start()
        {
            Started = true;
        }

        public void Stop()
        {
            Started = false;
        }
    }

    public abstract class ImageStream : DataStream
    {
        public ImageMode[] AvailableModes { get; } =
        {
            new ImageMode(320, 240, 30), new ImageMode(StreamSet.Width, StreamSet.Height, 30)
        };

        /// <summary>
        /// Setting IsMirroring changes no frame in this stub, unlike the SDK, which then mirrors
        /// the stream's image.
        /// </summary>
        public bool IsMirroring { get; set; }

        /// <summary>
        /// The mode is ignored here, and frames stay 640 by 480, whereas the SDK switches the
        /// stream to the chosen mode.
        /// </summary>
        public void SetMode(ImageMode mode)
        {
        }
    }

    public class DepthStream : ImageStream
    {
    }

    public class ColorStream : ImageStream
    {
    }

    /// <summary>
    /// Hands out a frame about every StubFrames.Interval ms, holding a frame of each stream that
    /// is started.
    /// </summary>
    public class StreamReader : IDisposable
    {
        private readonly StubFrames _Frames;
        private readonly DepthStream _Depth = new DepthStream();
        private readonly ColorStream _Colour = new ColorStream();
        private readonly Stopwatch _Clock = Stopwatch.StartNew();
        private long _NextFrameDue;
        private long _FrameIndex;
        private volatile bool _Disposed;

        internal StreamReader(StubFrames frames)
        {
            _Frames = frames;
        }

        public T GetStream<T>() where T : DataStream
        {
            return (T)(typeof(T) == typeof(DepthStream) ? (DataStream)_Depth : _Colour);
        }

        public bool TryOpenFrame(int timeoutMillis, out ReaderFrame frame)
        {
            if (_Disposed) throw new AstraException("The reader has been disposed.");
            frame = null;
            long wait = _NextFrameDue - _Clock.ElapsedMilliseconds;
            if (wait > timeoutMillis)
            {
                Thread.Sleep(timeoutMillis);
                return false;
            }
            if (wait > 0) Thread.Sleep((int)wait);
            _NextFrameDue = Math.Max(_NextFrameDue, _Clock.ElapsedMilliseconds) + StubFrames.Interval;
            _FrameIndex++;
            frame = new ReaderFrame(
                _Depth.Started ? new DepthFrame(_Frames.NextDepth(), _FrameIndex) : null,
                _Colour.Started ? new ColorFrame(_Frames.NextColour(), _FrameIndex) : null);
            return true;
        }

        public void Dispose()
        {
            _Disposed = true;
        }
    }

    public class FrameReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Frame is never set and is always null in this stub, unlike the SDK, whose event carries
        /// the frame that arrived.
        /// </summary>
        public ReaderFrame Frame { get; }
    }

    public class ReaderFrame : IDisposable
    {
        private readonly DepthFrame _Depth;
        private readonly ColorFrame _Colour;

        internal ReaderFrame(DepthFrame depth, ColorFrame colour)
        {
            _Depth = depth;
            _Colour = colour;
        }

        public T GetFrame<T>() where T : class
        {
            return (_Depth as T) ?? (_Colour as T);
        }

        public void Dispose()
        {
        }
    }

    public class DepthFrame
    {
        private readonly ushort[] _Data;

        internal DepthFrame(ushort[] data, long frameIndex)
        {
            _Data = data;
            FrameIndex = frameIndex;
        }

        public int Width
        {
            get { return StreamSet.Width; }
        }

        public int Height
        {
            get { return StreamSet.Height; }
        }

        public long FrameIndex { get; }

        public void CopyData(ref short[] data)
        {
            Buffer.BlockCopy(_Data, 0, data, 0, Math.Min(_Data.Length, data.Length) * 2);
        }
    }

    /// <summary>
    /// RGB, three bytes a pixel.
    /// </summary>
    public class ColorFrame
    {
        private readonly byte[] _Bgra;

        internal ColorFrame(byte[] bgra, long frameIndex)
        {
            _Bgra = bgra;
            FrameIndex = frameIndex;
        }

        public long FrameIndex { get; }

        public void CopyData(ref byte[] data)
        {
            for (int pixel = 0; pixel * 3 + 2 < data.Length && pixel * 4 + 2 < _Bgra.Length; pixel++)
            {
                data[pixel * 3] = _Bgra[pixel * 4 + 2];
                data[pixel * 3 + 1] = _Bgra[pixel * 4 + 1];
                data[pixel * 3 + 2] = _Bgra[pixel * 4];
            }
        }
    }
}
