/*
 * Reads depth and colour frames from an Astra stream set on a background thread and posts them to
 * the controller's main-thread dispatcher. The constructor picks a 640×480 mode for each stream,
 * sizes the buffers and the bitmap, and writes the frame sizes into Settings. Start then starts
 * the depth stream and the loop thread. `_ReadingType` decides what HandleFrame does with each
 * frame: depth, colour preview, or a single calibration colour frame, after which depth reading
 * resumes. StartReadingColour, StartReadingDepth and CreateCallibrationFrame switch the active
 * stream and set that mode, and Dispose stops everything and waits for the loop to end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using System.Timers;
using System.Windows;

using Astra;

namespace InteractiveSurfaceDetectionSoftware
{
    class AstraReader : SensorReader, IDisposable
    {

        /// <summary>
        /// Both events are raised through `InteractiveSurfaceController.MainThread.BeginInvoke`, so
        /// handlers run on that dispatcher's thread and not on the reading thread.
        /// </summary>
        public event NewDepthFrameHandler OnNewDepthFrame;
        public event NewColourFrameHandler OnNewColourFrame;

        private StreamSet _StreamSet;

        private StreamReader _Reader;

        private DepthStream _DepthReader;
        private ColorStream _ColorReader;


        /// <summary>
        /// Holds one frame of depth values, Width × Height entries, and is reused for every depth
        /// frame. It is allocated only when a 640×480 mode at 30 fps is found.
        /// </summary>
        private short[] _DepthBuffer;
        /// <summary>
        /// Three bytes per pixel, so a 640×480 frame needs 921,600 bytes. The buffer is reused for
        /// every colour frame.
        /// </summary>
        private byte[] _ColourBuffer;

        /// <summary>
        /// Reused for every colour frame. `rect` covers the whole bitmap so that LockBits exposes
        /// all of it.
        /// </summary>
        private System.Drawing.Bitmap image;
        private System.Drawing.Rectangle rect;

        private Thread _ReaderThread;

        /// <summary>
        /// Holds the index of the last handled frame for each stream. A frame whose index equals it
        /// is skipped, so a frame returned twice is not sent twice.
        /// </summary>
        private long _PreviousDepthFrameID = -1;
        private long _PreviousColourFrameID = -1;
        /// <summary>
        /// Is 0 until Start runs, and HandleFrame ignores frames in that state. 1 means depth, 2
        /// means colour preview, and 3 means one calibration colour frame.
        /// </summary>
        private byte _ReadingType = 0;

        public AstraReader(StreamSet streamSet)
        {
            _StreamSet = streamSet;
            _Reader = streamSet.CreateReader();
            _DepthReader = _Reader.GetStream<DepthStream>();

            ImageMode[] depthImageModes = _DepthReader.AvailableModes;
            foreach (ImageMode imageMode in depthImageModes)
            {
                // Only a 640×480 depth mode at 30 fps is accepted. If none matches, no mode is
                // set, the buffer stays unallocated and Settings keep their earlier depth size.
                if (imageMode.Width == 640 && imageMode.Height == 480 && imageMode.FramesPerSecond == 30)
                {
                    _DepthReader.SetMode(imageMode);
                    _DepthReader.IsMirroring = false;
                    // Depth registration is turned on here, which AstraMapper relies on when it
                    // returns points unchanged.
                    AstraSdkInterop.SetDepthRegistration(_DepthReader, true);
                    _DepthBuffer = new short[imageMode.Height * imageMode.Width];
                    // BlobDetector, Blob and DataOutput read these sizes through Settings.
                    Settings.DEPTHFRAMEHEIGHT = imageMode.Height;
                    Settings.DEPTHFRAMEWIDTH = imageMode.Width;
                    break;
                }
            }
            _ColorReader = _Reader.GetStream<ColorStream>();

            ImageMode[] colorImageModes = _ColorReader.AvailableModes;


            foreach (ImageMode imageMode in colorImageModes)
            {
                // The colour mode is matched on size only, at any frame rate.
                if (imageMode.Width == 640 && imageMode.Height == 480)
                {
                    _ColorReader.SetMode(imageMode);
                    _ColorReader.IsMirroring = false;
                    _ColourBuffer = new byte[imageMode.Width * imageMode.Height * 3];
                    Settings.COLOURFRAMEHEIGHT = imageMode.Height;
                    Settings.COLOURFRAMEWIDTH = imageMode.Width;
                    break;
                }
            }
            // A 24-bit-per-pixel bitmap matches the three-byte-per-pixel colour buffer.
            image = new System.Drawing.Bitmap(Settings.COLOURFRAMEWIDTH, Settings.COLOURFRAMEHEIGHT, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            rect = new Rectangle(0, 0, Settings.COLOURFRAMEWIDTH, Settings.COLOURFRAMEHEIGHT);


            // The thread is created here but started only by Start. As a background thread it does
            // not keep the process alive.
            _ReaderThread = new Thread(BackgroundReadingLoop);
            _ReaderThread.IsBackground = true;
        }

        /// <summary>
        /// `baseDepth` is not used. Every call returns a new AstraMapper.
        /// </summary>
        public Mapper GenerateMapper(ushort[] baseDepth)
        {
            return new AstraMapper();
        }

        /// <summary>
        /// Switches to the colour stream in mode 3. The next colour frame becomes the calibration
        /// image, and then reading switches back to depth.
        /// </summary>
        public void CreateCallibrationFrame()
        {
            _DepthReader.Stop();
            _ColorReader.Start();
            _ReadingType = 3;
        }

        /// <summary>
        /// Runs on the dispatcher thread. It writes the frame to `Call.jpeg` in the working
        /// directory before asking the controller to send the play area to the GUI.
        /// </summary>
        private void CreatedCallibrationFrame(Bitmap frame)
        {
            frame.Save("Call.jpeg", System.Drawing.Imaging.ImageFormat.Jpeg);
            InteractiveSurfaceController.Instance.SendPlayAreaToGui();
        }

        /// <summary>
        /// May be called only once, since a Thread cannot be started twice. Frames read before
        /// `_ReadingType` is set to 1 are ignored, because the mode is still 0.
        /// </summary>
        public void Start()
        {
            _DepthReader.Start();

            _ReaderThread.Start();
            _ReadingType = 1;
        }

        /// <summary>
        /// The depth stream is stopped before the colour stream starts, so only one stream is
        /// active.
        /// </summary>
        public void StartReadingColour()
        {
            _DepthReader.Stop();
            _ColorReader.Start();
            _ReadingType = 2;
        }

        public void StartReadingDepth()
        {
            _ColorReader.Stop();
            _DepthReader.Start();
            _ReadingType = 1;
        }

        /// <summary>
        /// Polls the reader with a 10 ms timeout and then sleeps 5 ms. The loop has no exit
        /// condition and ends only when an AstraException is thrown.
        /// </summary>
        private void BackgroundReadingLoop()
        {
            try
            {
                while (true)
                {
                    ReaderFrame frame;
                    Boolean gotFrame = _Reader.TryOpenFrame(10, out frame);

                    if (gotFrame)
                    {
                        // The frame is disposed after HandleFrame returns, so HandleFrame copies
                        // out any data it keeps.
                        using (frame)
                        {
                            HandleFrame(frame);
                        }
                    }
                    Thread.Sleep(5);
                }
            }
            catch (AstraException EX)
            {
                Debug.WriteLine($"Reading stopped: {EX.Message}");
            }
        }

        private void OnFrameArrive(object sender, FrameReadyEventArgs args)
        {
            HandleFrame(args.Frame);
        }

        private void HandleFrame(ReaderFrame frame)
        {
            if (frame == null)
            {

            }
            else if(_ReadingType == 1)
            { 

                DepthFrame depthFrame = frame.GetFrame<DepthFrame>();

                // Frames whose size differs from the configured depth size are ignored.
                if (depthFrame != null && depthFrame.Width == Settings.DEPTHFRAMEWIDTH && depthFrame.Height == Settings.DEPTHFRAMEHEIGHT)
                {
                    if (depthFrame.FrameIndex != _PreviousDepthFrameID)
                    {
                        _PreviousDepthFrameID = depthFrame.FrameIndex;

                        // The cast reinterprets the `short[]` as `ushort[]`. The handler gets a
                        // copy, because the next depth frame overwrites this buffer in place.
                        depthFrame.CopyData(ref _DepthBuffer);
                        ushort[] depth = (ushort[])_DepthBuffer.Clone();
                        // If the controller is still processing an earlier frame, this frame is
                        // dropped rather than queued. Its index is already recorded, so it is not
                        // retried.
                        if(!InteractiveSurfaceController.Instance.IsProcessingFrame())
                            InteractiveSurfaceController.MainThread.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => OnNewDepthFrame(depth)));
                    }
                }
            }
            else if (_ReadingType == 2) {
                // In colour preview mode, every new colour frame is converted and posted as a
                // separate bitmap.
                ColorFrame colorFrame = frame.GetFrame<ColorFrame>();

                if (colorFrame != null)
                {
                    if (colorFrame.FrameIndex != _PreviousColourFrameID)
                    {
                        _PreviousColourFrameID = colorFrame.FrameIndex;

                        colorFrame.CopyData(ref _ColourBuffer);
                        // An RGB frame into a BGR bitmap in memory: each pixel's bytes are reversed.
                        for (int i = 0; i < _ColourBuffer.Length; i += 3) Array.Reverse(_ColourBuffer, i, 3);

                        // LockBits gives direct access to the bitmap memory, which must be
                        // unlocked before the bitmap is cloned.
                        BitmapData bitmapData = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, image.PixelFormat);
                        // A single block copy fills the bitmap because, at 640 pixels wide, a row
                        // is 1,920 bytes. That is a multiple of 4, so the bitmap's stride has no
                        // padding.
                        System.Runtime.InteropServices.Marshal.Copy(_ColourBuffer, 0, bitmapData.Scan0, _ColourBuffer.Length);
                        image.UnlockBits(bitmapData);
                        // If cloning or posting throws InvalidOperationException, this frame is
                        // not sent and a warning goes to the controller.
                        try
                        {
                            Bitmap clone = (Bitmap)image.Clone();
                            InteractiveSurfaceController.MainThread.BeginInvoke(
                                System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => OnNewColourFrame(clone)));
                        }
                        catch (InvalidOperationException)
                        {
                            InteractiveSurfaceController.Instance.SendFeedback("Img frame was in use, did you resize the window?", MessageTypes.WARNING);
                        }
                    }
                }
            }
            else if (_ReadingType == 3) {
                ColorFrame colorFrame = frame.GetFrame<ColorFrame>();

                if(colorFrame != null)
                {
                    // There is no `FrameIndex` check here. Reading returns to depth after this one
                    // frame.
                    _PreviousColourFrameID = colorFrame.FrameIndex;

                    colorFrame.CopyData(ref _ColourBuffer);
                    // An RGB frame into a BGR bitmap in memory: each pixel's bytes are reversed.
                    for (int i = 0; i < _ColourBuffer.Length; i += 3) Array.Reverse(_ColourBuffer, i, 3);

                    BitmapData bitmapData = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, image.PixelFormat);
                    System.Runtime.InteropServices.Marshal.Copy(_ColourBuffer, 0, bitmapData.Scan0, _ColourBuffer.Length);
                    image.UnlockBits(bitmapData);
                    // A clone is passed, because the next colour frame rewrites `image`.
                    Bitmap clone = (Bitmap)image.Clone();
                    InteractiveSurfaceController.MainThread.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => CreatedCallibrationFrame(clone)));
                    // Runs on the reading thread. It stops the colour stream and sets mode 1, so
                    // frames after this one are handled as depth.
                    StartReadingDepth();
                }
            }
        }
            
        public void Dispose()
        {
            // Teardown order: stop the streams, dispose the reader, which ends the loop thread, wait
            // for that thread, then dispose the stream set, and terminate the context last.
            StopStreamNoThrow(_ColorReader, "_ColorReader");
            StopStreamNoThrow(_DepthReader, "_DepthReader");

            SafeDispose(_Reader, "_Reader");
            _ReaderThread.Join();
            SafeDispose(_StreamSet, "_StreamSet");
            Context.Terminate();
        }
        /// <summary>
        /// A null stream is ignored. Only an AstraException is caught and logged, and any other
        /// exception propagates out of Dispose.
        /// </summary>
        private static void StopStreamNoThrow(DataStream stream, string streamName)
        {
            try
            {
                stream?.Stop();
            }
            catch (AstraException ex)
            {
                Debug.WriteLine($"Cannot stop stream {streamName}: {ex.Message}");
            }
        }
        /// <summary>
        /// A null object is ignored. Only an AstraException is caught and logged, so teardown can
        /// go on past a failing Astra object.
        /// </summary>
        private static void SafeDispose(IDisposable astraObject, string objName)
        {
            try
            {
                astraObject?.Dispose();
            }
            catch (AstraException ex)
            {
                Debug.WriteLine($"Cannot dispose object {objName}: {ex.Message}");
            }
        }
    }
}
