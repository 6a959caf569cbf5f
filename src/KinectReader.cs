/*
 * Wraps one Kinect sensor as a frame source. The constructor fixes the colour and depth sizes in
 * Settings, Start allocates buffers from those sizes and opens the depth reader, and the
 * StartReading methods swap between a single depth reader and a single colour reader. Each
 * arriving frame is copied into a buffer reused for every frame and handed to the matching event,
 * so subscribers hold data that the next frame overwrites. A calibration request captures one
 * colour frame, saves it to disk and returns to depth reading.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Kinect;

namespace InteractiveSurfaceDetectionSoftware
{
    internal class KinectReader : SensorReader, IDisposable
    {
        private KinectSensor _ActiveKinect = null;

        private ColorFrameReader _ColourReader = null;
        private DepthFrameReader _DepthReader = null;

        /// <summary>
        /// Allocated in Start and reused for every frame of their kind.
        /// </summary>
        private ushort[] _DepthBuffer = null;
        private byte[] _ColourBuffer = null;

        public event NewDepthFrameHandler OnNewDepthFrame = null;
        public event NewColourFrameHandler OnNewColourFrame = null;
        /// <summary>
        /// One bitmap is reused for every colour frame; its default 32-bit ARGB format holds 4
        /// bytes per pixel, matching the 1920 × 1080 × 4 byte BGRA buffer.
        /// </summary>
        private Bitmap image = new Bitmap(1920, 1080);
        private Rectangle rect = new Rectangle(0, 0, 1920, 1080);
        public KinectReader(KinectSensor sensor)
        {
            this._ActiveKinect = sensor;
            // Sizes are written into Settings here, so the reader must exist before Start or
            // GenerateMapper sizes its buffers from them.
            Settings.COLOURFRAMEHEIGHT = 1080;
            Settings.COLOURFRAMEWIDTH = 1920;
            Settings.DEPTHFRAMEHEIGHT = 424;
            Settings.DEPTHFRAMEWIDTH = 512;
        }

        public void Start()
        {
            if (this._ActiveKinect != null)
            {
                // 512 × 424 = 217,088 depth values, one per depth pixel.
                _DepthBuffer = new ushort[Settings.DEPTHFRAMEWIDTH * Settings.DEPTHFRAMEHEIGHT];
                // The colour buffer holds 4 bytes per pixel, as needed for BGRA conversion.
                _ColourBuffer = new byte[Settings.COLOURFRAMEWIDTH * Settings.COLOURFRAMEHEIGHT * 4];
                StartReadingDepth();
            }
        }

        public void StartReadingColour()
        {
            StopReading();
            _DepthReader = null;
            _ColourReader = _ActiveKinect.ColorFrameSource.OpenReader();
            _ColourReader.FrameArrived += OnColourFrameArrived;
        }

        public void StartReadingDepth()
        {
            // StopReading disposes whichever reader is set, and clearing the other field keeps at
            // most one reader non-null, which the else-if in StopReading relies on.
            StopReading();
            _ColourReader = null;
            _DepthReader = _ActiveKinect.DepthFrameSource.OpenReader();
            _DepthReader.FrameArrived += OnDepthFrameArrived;

        }

        private void ReadCallibrationFrame()
        {
            StopReading();
            _DepthReader = null;
            _ColourReader = _ActiveKinect.ColorFrameSource.OpenReader();
            _ColourReader.FrameArrived += OnCallibrationFrameArrived;
        }

        private void StopReading()
        {



            if (_DepthReader != null)
            {
                _DepthReader.Dispose();
            }
            else if (_ColourReader != null)
            {
                _ColourReader.Dispose();
            }
        }

        private void OnDepthFrameArrived(Object sender, DepthFrameArrivedEventArgs args)
        {
            // AcquireFrame can return null, so the latest frame is tried next; if that is also
            // null, the frame is dropped without raising the event.
            DepthFrame frame = args.FrameReference.AcquireFrame();

            if (frame == null)
            {
                frame = _DepthReader.AcquireLatestFrame();
            }

            if (frame == null)
            {

                return;
            }

            using (frame)
            {
                frame.CopyFrameDataToArray(_DepthBuffer);
            }
            OnNewDepthFrame(_DepthBuffer);
        }

        private void OnColourFrameArrived(Object sender, ColorFrameArrivedEventArgs args)
        {
            ColorFrame frame = args.FrameReference.AcquireFrame();

            if (frame == null)
            {
                frame = _ColourReader.AcquireLatestFrame();
            }

            if (frame == null)
            {
                return;
            }


            using (frame)
            {
                frame.CopyConvertedFrameDataToArray(_ColourBuffer, ColorImageFormat.Bgra);
            }

            // The BGRA byte order matches the bitmap's in-memory layout, so one block copy into
            // the locked pixels fills the whole image.
            BitmapData bmpData = image.LockBits(rect, ImageLockMode.ReadWrite, image.PixelFormat);
            System.Runtime.InteropServices.Marshal.Copy(_ColourBuffer, 0, bmpData.Scan0, _ColourBuffer.Length);
            image.UnlockBits(bmpData);

            OnNewColourFrame(image);
        }
        private void OnCallibrationFrameArrived(Object sender, ColorFrameArrivedEventArgs args)
        {
            ColorFrame frame = args.FrameReference.AcquireFrame();

            if (frame == null)
            {
                frame = _ColourReader.AcquireLatestFrame();
            }

            if (frame == null)
            {
                return;
            }


            using (frame)
            {
                frame.CopyConvertedFrameDataToArray(_ColourBuffer, ColorImageFormat.Bgra);
            }

            BitmapData bmpData = image.LockBits(rect, ImageLockMode.ReadWrite, image.PixelFormat);
            System.Runtime.InteropServices.Marshal.Copy(_ColourBuffer, 0, bmpData.Scan0, _ColourBuffer.Length);
            image.UnlockBits(bmpData);
            // Overwrites Call.jpeg in the working directory on each calibration.
            image.Save("Call.jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);

            // Switching back to depth disposes the colour reader, which ends colour reading after
            // this frame.
            StartReadingDepth();
            InteractiveSurfaceController.Instance.SendPlayAreaToGui();
        }

        public Mapper GenerateMapper(ushort[] baseDepth)
        {
            // Holds one depth-space point per colour pixel (1920 × 1080 entries), laid out row by
            // row as KinectMapper indexes it; baseDepth supplies the depth values for the mapping.
            DepthSpacePoint[] colorpoints = new DepthSpacePoint[Settings.COLOURFRAMEWIDTH * Settings.COLOURFRAMEHEIGHT];
            _ActiveKinect.CoordinateMapper.MapColorFrameToDepthSpace(baseDepth, colorpoints);
            return new KinectMapper(colorpoints);
        }

        public void Dispose()
        {
            _DepthReader?.Dispose();
            _ColourReader?.Dispose();

            _ActiveKinect.Close();
        }

        public void CreateCallibrationFrame()
        {
            this.ReadCallibrationFrame();
        }
    }
}
