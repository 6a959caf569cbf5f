// Stand-in for the Kinect v2 SDK (Microsoft.Kinect), which this machine cannot have: a device.
// The sensor is connected when SENSOR_STUB=kinect and serves the frames of SENSOR_STUB_FRAMES.
using System;
using System.Threading;
using SensorStubs;

namespace Microsoft.Kinect
{
    public sealed class KinectSensor
    {
        internal const int DepthWidth = 512, DepthHeight = 424, ColourWidth = 1920, ColourHeight = 1080;

        private static KinectSensor _Default;
        private StubFrames _Frames;

        public static KinectSensor GetDefault()
        {
            return _Default ?? (_Default = new KinectSensor());
        }

        public bool IsAvailable
        {
            get { return StubFrames.Connected("kinect"); }
        }

        public DepthFrameSource DepthFrameSource
        {
            get { return new DepthFrameSource(this); }
        }

        public ColorFrameSource ColorFrameSource
        {
            get { return new ColorFrameSource(this); }
        }

        public CoordinateMapper CoordinateMapper
        {
            get { return new CoordinateMapper(); }
        }

        internal StubFrames Frames
        {
            get { return _Frames; }
        }

        public void Open()
        {
            if (IsAvailable && _Frames == null) _Frames = new StubFrames(DepthWidth, DepthHeight, ColourWidth, ColourHeight);
        }

        public void Close()
        {
            _Frames = null;
        }
    }

    public sealed class DepthFrameSource
    {
        private readonly KinectSensor _Sensor;

        internal DepthFrameSource(KinectSensor sensor)
        {
            _Sensor = sensor;
        }

        public DepthFrameReader OpenReader()
        {
            return new DepthFrameReader(_Sensor);
        }
    }

    public sealed class ColorFrameSource
    {
        private readonly KinectSensor _Sensor;

        internal ColorFrameSource(KinectSensor sensor)
        {
            _Sensor = sensor;
        }

        public ColorFrameReader OpenReader()
        {
            return new ColorFrameReader(_Sensor);
        }
    }

    /// <summary>
    /// Raises FrameArrived about every StubFrames.Interval ms once subscribed, posted to the
    /// SynchronizationContext of the subscribing thread; a frame still waiting there is not posted
    /// twice.
    /// </summary>
    public abstract class FrameReader<TArgs> : IDisposable where TArgs : EventArgs
    {
        internal readonly KinectSensor Sensor;
        private SynchronizationContext _Context;
        private Timer _Timer;
        private EventHandler<TArgs> _FrameArrived;
        private int _Pending;
        private volatile bool _Disposed;

        internal FrameReader(KinectSensor sensor)
        {
            Sensor = sensor;
        }

        public event EventHandler<TArgs> FrameArrived
        {
            add
            {
                _FrameArrived += value;
                if (_Timer != null) return;
                _Context = SynchronizationContext.Current;
                _Timer = new Timer(Post, null, StubFrames.Interval, StubFrames.Interval);
            }
            remove { _FrameArrived -= value; }
        }

        internal abstract TArgs NextFrame();

        private void Post(object state)
        {
            if (Interlocked.Exchange(ref _Pending, 1) == 1) return;
            SendOrPostCallback raise = s =>
            {
                _Pending = 0;
                if (!_Disposed) _FrameArrived?.Invoke(this, NextFrame());
            };
            if (_Context == null) raise(null);
            else _Context.Post(raise, null);
        }

        public void Dispose()
        {
            _Disposed = true;
            _Timer?.Dispose();
        }
    }

    public sealed class DepthFrameReader : FrameReader<DepthFrameArrivedEventArgs>
    {
        internal DepthFrameReader(KinectSensor sensor) : base(sensor)
        {
        }

        internal override DepthFrameArrivedEventArgs NextFrame()
        {
            return new DepthFrameArrivedEventArgs(AcquireLatestFrame());
        }

        /// <summary>
        /// Every call here makes a new frame while the sensor is open, whereas the SDK gives null
        /// when no frame has arrived since the last one taken.
        /// </summary>
        public DepthFrame AcquireLatestFrame()
        {
            StubFrames frames = Sensor.Frames;
            return frames == null ? null : new DepthFrame(frames.NextDepth());
        }
    }

    public sealed class ColorFrameReader : FrameReader<ColorFrameArrivedEventArgs>
    {
        internal ColorFrameReader(KinectSensor sensor) : base(sensor)
        {
        }

        internal override ColorFrameArrivedEventArgs NextFrame()
        {
            return new ColorFrameArrivedEventArgs(AcquireLatestFrame());
        }

        public ColorFrame AcquireLatestFrame()
        {
            StubFrames frames = Sensor.Frames;
            return frames == null ? null : new ColorFrame(frames.NextColour());
        }
    }

    public sealed class DepthFrameArrivedEventArgs : EventArgs
    {
        internal DepthFrameArrivedEventArgs(DepthFrame frame)
        {
            FrameReference = new DepthFrameReference(frame);
        }

        public DepthFrameReference FrameReference { get; }
    }

    public sealed class ColorFrameArrivedEventArgs : EventArgs
    {
        internal ColorFrameArrivedEventArgs(ColorFrame frame)
        {
            FrameReference = new ColorFrameReference(frame);
        }

        public ColorFrameReference FrameReference { get; }
    }

    public sealed class DepthFrameReference
    {
        private readonly DepthFrame _Frame;

        internal DepthFrameReference(DepthFrame frame)
        {
            _Frame = frame;
        }

        public DepthFrame AcquireFrame()
        {
            return _Frame;
        }
    }

    public sealed class ColorFrameReference
    {
        private readonly ColorFrame _Frame;

        internal ColorFrameReference(ColorFrame frame)
        {
            _Frame = frame;
        }

        public ColorFrame AcquireFrame()
        {
            return _Frame;
        }
    }

    public sealed class DepthFrame : IDisposable
    {
        private readonly ushort[] _Data;

        internal DepthFrame(ushort[] data)
        {
            _Data = data;
        }

        public void CopyFrameDataToArray(ushort[] frameData)
        {
            Array.Copy(_Data, frameData, Math.Min(_Data.Length, frameData.Length));
        }

        public void Dispose()
        {
        }
    }

    public enum ColorImageFormat
    {
        Rgba, Bgra
    }

    public sealed class ColorFrame : IDisposable
    {
        private readonly byte[] _Bgra;

        internal ColorFrame(byte[] bgra)
        {
            _Bgra = bgra;
        }

        /// <summary>
        /// Rgba gives red, green, blue, alpha in memory; Bgra gives blue, green, red, alpha.
        /// </summary>
        public void CopyConvertedFrameDataToArray(byte[] frameData, ColorImageFormat colorFormat)
        {
            int length = Math.Min(_Bgra.Length, frameData.Length);
            Array.Copy(_Bgra, frameData, length);
            if (colorFormat != ColorImageFormat.Rgba) return;
            for (int i = 0; i + 2 < length; i += 4)
            {
                frameData[i] = _Bgra[i + 2];
                frameData[i + 2] = _Bgra[i];
            }
        }

        public void Dispose()
        {
        }
    }

    public struct DepthSpacePoint
    {
        public float X;
        public float Y;
    }

    public sealed class CoordinateMapper
    {
        /// <summary>
        /// Maps every colour pixel, row-major, proportionally onto the depth frame.
        /// </summary>
        public void MapColorFrameToDepthSpace(ushort[] depthFrameData, DepthSpacePoint[] depthSpacePoints)
        {
            // This stub ignores depthFrameData. The SDK maps each colour pixel through the depth
            // values and the sensor's calibration, and gives negative infinity where a pixel has
            // no depth.
            for (int i = 0; i < depthSpacePoints.Length; i++)
            {
                depthSpacePoints[i].X = (float)(i % KinectSensor.ColourWidth) * KinectSensor.DepthWidth / KinectSensor.ColourWidth;
                depthSpacePoints[i].Y = (float)(i / KinectSensor.ColourWidth) * KinectSensor.DepthHeight / KinectSensor.ColourHeight;
            }
        }
    }
}
