using System;
using System.Drawing;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// Chooses one depth sensor at construction, builds the baseline depth of the empty surface,
    /// then turns each depth frame into a hit map or a debug image. If no sensor is found, _Reader
    /// stays null and only Start and HasBaseDepth are usable.
    /// </summary>
    class SensorManager : IDisposable
    {
        public SensorTypes SensorType;

        #region Readers

        public event NewDepthFrameProcessedHandler NewProcessedDepthFrame;
        public event NewColourFrameProcessedHandler NewProccessedColourFrame;
        public event NewColouredDepthFrameHandler NewColouredDepthFrame;

        private SensorReader _Reader;

        #endregion

        #region CallibrationData
        /// <summary>
        /// Baseline depth per pixel, row-major with DEPTHFRAMEWIDTH columns. Null means calibration
        /// is running and incoming frames are collected into the temporal buffer.
        /// </summary>
        private ushort[] _BaseDepth;
        /// <summary>
        /// Holds _FramesToBuffer copied frames; the baseline is averaged from them once the buffer
        /// is full.
        /// </summary>
        private ushort[][] _BaseDepthTemporalBuffer;
        private byte _TemporalBufferIndex = 0;
        /// <summary>
        /// Number of frames averaged into the baseline. It has to stay within byte range because
        /// the index and the per-pixel counter are bytes.
        /// </summary>
        private byte _FramesToBuffer = 30;
        #endregion

        public SensorManager()
        {
            //tries to load the sensors, the MANAGER does not care what sesnor is connected.
            #region Kinect
            if (Microsoft.Kinect.KinectSensor.GetDefault() != null)
            {
                Microsoft.Kinect.KinectSensor sensor = Microsoft.Kinect.KinectSensor.GetDefault();
                sensor.Open();

                //wait incase the sensors first test is faulty
                System.Threading.Thread.Sleep(1000);
                // The sensor is only kept if it reports available after the wait. Otherwise it is
                // closed so the next sensor type can be probed.
                if (sensor.IsAvailable)
                {
                    _Reader = new KinectReader(sensor);
                    SetSensorType(SensorTypes.KINECTv2);
                }
                else
                {
                    sensor.Close();
                }
            }
            #endregion
            #region Realsense
            // Each probe runs only while no reader has been created, so the first sensor that
            // works wins, in the order Kinect, RealSense, Astra.
            if (_Reader == null)
            {
                using (var ctx = new Intel.RealSense.Context())
                {
                    Intel.RealSense.DeviceList devices = ctx.QueryDevices();
                    if (devices.Count > 0)
                    {
                        try
                        {
                            // Only the type is recorded here and _Reader is left null, so the
                            // Astra probe below still runs and can overwrite SensorType.
                            SetSensorType(SensorTypes.REALSENSE_D415);
                        }
                        catch
                        {
                            _Reader = null;
                        }
                    }
                }
            }
            #endregion
            #region Astra
            if (_Reader == null)
            {
                Astra.Context.Initialize();
                Astra.StreamSet sensor = Astra.StreamSet.Open();
                //check if a sensor was found
                if (sensor != null)
                {
                    try
                    {
                        _Reader = new AstraReader(sensor); // a new reader reader gets instantiated
                        SetSensorType(SensorTypes.ASTRA_PRO);
                        
                    }
                    catch (Astra.AstraException)
                    {
                        _Reader = null;
                    }
                }
            }
            #endregion

            #region Init
            //returns if no sensor is found
            if (_Reader == null) return;
            
            //setup for base depth & usage prep
            _BaseDepth = new ushort[Settings.DEPTHFRAMEWIDTH * Settings.DEPTHFRAMEHEIGHT];
            // Only the outer array is allocated; the slots are filled with frame copies during
            // calibration.
            _BaseDepthTemporalBuffer = new ushort[_FramesToBuffer][];

            //tries to load the base depth from storage
            try
            {
                // Load sets _BaseDepth to null when the file does not exist, which starts
                // calibration on the first frames.
                XmlPersister.Load(String.Empty, "BaseDepth", ref _BaseDepth);
            }
            catch(Exception)
            {
                //deletes basedepth file if currupted
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "BaseDepth.xml");
                _BaseDepth = null;
            }

            //checks if the base depth is the correct length if not invalidates it
            if (_BaseDepth?.Length != (Settings.DEPTHFRAMEWIDTH * Settings.DEPTHFRAMEHEIGHT))
            {
                // A baseline saved at another resolution cannot be indexed per pixel, so it is
                // discarded and calibration runs again.
                _BaseDepth = null;
            }

            //genarate events
            _Reader.OnNewColourFrame += NewColourFrame;
            _Reader.OnNewDepthFrame += NewDepthFrame;
            #endregion

        }
        /// <summary>
        /// Starts the reader
        /// </summary>
        public void Start()
        {
            if (_Reader == null) InteractiveSurfaceController.Instance.SendFeedback("No Sensor Found, please reboot the system.",MessageTypes.ERROR);
            else _Reader.Start();
        }
        /// <summary>
        /// Not thread save!
        /// </summary>
        public void ClearBaseDepth()
        {
            if(_BaseDepth != null)
            {
                // Resetting the index means the next calibration refills the buffer from slot 0.
                _TemporalBufferIndex = 0;
                lock (_BaseDepth)
                {
                    _BaseDepth = null;
                }
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "BaseDepth.xml");
            }
        }
        public void CreateCallibrationFrame()
        {
            _Reader.CreateCallibrationFrame();
        }
        public Mapper GetMapper()
        {
            // When no baseline has been captured yet, the reader receives null.
            return _Reader.GenerateMapper(_BaseDepth);
        }
        /// <summary>
        /// If false the callibration phase is active
        /// </summary>
        /// <returns></returns>
        public bool HasBaseDepth()
        {
            return _BaseDepth != null;
        }
        private void SetSensorType(SensorTypes type)
        {
            SensorType = type;
        }
        public void StartReading(ReadableDataTypes type)
        {
            switch (type)
            {
                case ReadableDataTypes.DEPTH:
                    _Reader.StartReadingDepth();
                    break;
                case ReadableDataTypes.COLOUR:
                    _Reader.StartReadingColour();
                    break;
            }
        }
        private void NewColourFrame(Bitmap frame)
        {
            // Throws if there is no subscriber, because the event is invoked without a null check.
            NewProccessedColourFrame(frame);
        }
        private void NewDepthFrame(ushort[] depth)
        {
            //temp buffer for base depth if the base depth is null
            if (_BaseDepth == null)
            {
                //copies the cleared frame so it is not deconstructed by live
                ushort[] tempBase = new ushort[depth.Length];
                // The frame is copied because the reader may reuse the array it passes in.
                for (int i = 0; i < depth.Length; i++)
                {
                    tempBase[i] = depth[i];
                }

                //adds buffer to temporal buffer
                _BaseDepthTemporalBuffer[_TemporalBufferIndex] = tempBase;
                _TemporalBufferIndex++;

                //checks is the buffer is full
                if (_TemporalBufferIndex > _FramesToBuffer - 1)
                {
                    // The buffer is full after 30 frames. Indexes 0 to 29 have been written and
                    // the index is now 30.
                    _BaseDepth = new ushort[_BaseDepthTemporalBuffer[0].Length]; //inits the base depth

                    //goes through the bufffered list
                    for (int W = 0; W < _BaseDepthTemporalBuffer[0].Length; W++)
                    {
                        //check every other pixel if it contains a valid distance value
                        int source = 0;
                        byte number = 0;
                        // Only readings above 1000 count, so invalid zeros and very near values do
                        // not pull the average down. For example, 30 readings of 2000 with 5 of
                        // them at 0 give 25 valid values and an average of 2000.
                        for (int F = 0; F < _FramesToBuffer; F++)
                        {
                            ushort val = _BaseDepthTemporalBuffer[F][W];
                            // The int sum holds at most 30 × 65535, so it cannot overflow.
                            if(val > 1000)
                            {
                                source += val; //adds it to the source value
                                number++; //increments the divident value
                            }
                        }

                        //for dividing by 0 prevention
                        if (number == 0) number = 1;

                        //devides the source by the number of items and sets it in the basedepth.
                        _BaseDepth[W] = (ushort)(source / number);
                    }

                    //tell's the callibrator it can move on.
                    InteractiveSurfaceController.Instance.SendCallibrated();

                    //puts the base depth on disk for storage reload after startup issues.
                    XmlPersister.Save(String.Empty, "BaseDepth", ref _BaseDepth);
                }
            }
            else
            {
                //continues to generate images of the debug state is active
                if(InteractiveSurfaceController.Instance.AppState == ApplicationState.DEBUG_DEPTH)
                {
                    // In debug mode the coloured image path also does bleeding and can trigger
                    // recalibration, and no hit map is produced.
                    NewColouredDepthFrame(CreateColourVersion(depth));
                }
                else
                {
                    //else it just processes the depth frame.
                    NewProcessedDepthFrame(ProcessDepthFrame(depth));
                }
                    
            }
            
        }
        /// <summary>
        /// A bool map shows the detected objects.
        /// </summary>
        /// <param name="depth"></param>
        private bool[,] ProcessDepthFrame(ushort[] depth)
        {
            // Indexed [x, y]. A pixel stays false unless it counts as a contact.
            bool[,] processedBuffer = new bool[Settings.DEPTHFRAMEWIDTH, Settings.DEPTHFRAMEHEIGHT];

            // ClearBaseDepth can set _BaseDepth to null while it is locked, so the locked array is
            // the one read below.
            ushort[] baseDepth = _BaseDepth;
            try
            {
                lock (baseDepth)
                {
                    bool callibrated = PlayAreaManager.IsCallibrated();
                    System.Drawing.Point[] bounds = InteractiveSurfaceController.Instance.GetPlayAreaBounds();
                    //set a few values locally for extra execution speed.
                    int depthWidth = Settings.DEPTHFRAMEWIDTH;
                    int depthMax = Settings.DETECTIONRANGEFROMWALL;
                    int bleedSteps = Settings.DETECTIONBLEED ? 1 : 0;
                    float thresshold = Settings.NOISETHRESHOLD * 100;
                    float adaptiveBrush;
                    int diff;

                    int totalPixels = 0;
                    uint potentialHit = 0;
                    for (int I = 0; I < depth.Length; I++)
                    {
                        //check if the value is CONCRATE 0!=0!
                        if (depth[I] > 0)
                        {
                            diff = baseDepth[I] - depth[I];
                            // The tolerance grows with the square of the baseline distance. With
                            // NoiseThreshold 27, the divisor is 2700. A baseline of 2000 gives
                            // (2000/2700/100)×2000+1 ≈ 15.8 mm.
                            adaptiveBrush =
                                ((baseDepth[I] / thresshold) / 100) * baseDepth[I] + 1; //adaptive sponge!

                            //only bleed if the difference is inside logical bounds.
                            if (bleedSteps != 0 && diff < 350)
                            {
                                if (diff > 0)
                                {
                                    baseDepth[I]--;
                                }
                                else if (diff < 0)
                                {
                                    baseDepth[I]++;
                                }
                            }

                            if (callibrated) //callibration bounds check
                            {
                                // bounds[0] is the top-left corner and bounds[1] the bottom-right,
                                // inclusive, in depth pixels.
                                if (I % depthWidth >= bounds[0].X && I % depthWidth <= bounds[1].X &&
                                    (I / depthWidth) >= bounds[0].Y && (I / depthWidth) <= bounds[1].Y)
                                {
                                    //check if in difference bounding box
                                    if (diff > adaptiveBrush || diff < -adaptiveBrush)
                                    {
                                        if (diff < 350) potentialHit++;
                                    }

                                    totalPixels++; //counts how many pixels are within the bounding box

                                    // Only pixels closer than the baseline by more than the
                                    // tolerance and by less than DetectionRangeFromWall count as
                                    // hits. Pixels farther than the baseline never count.
                                    if (!(diff > adaptiveBrush && diff < depthMax)) diff = 0;
                                }
                                else diff = 0;
                            }
                            else
                            {
                                //check if in difference bounding box
                                if (diff > adaptiveBrush || diff < -adaptiveBrush)
                                {
                                    if (diff < 350) potentialHit++;
                                }

                                if (!(diff > adaptiveBrush && diff < depthMax)) diff = 0;
                            }

                            if (diff != 0)
                            {
                                processedBuffer[I % depthWidth, I / depthWidth] = true;
                            }
                        }
                    }

                    if (totalPixels == 0) totalPixels = depth.Length;
                }
            }
            catch (ArgumentNullException) { }
            
            return processedBuffer;
        }
        private Bitmap CreateColourVersion(ushort[] depth)
        {
            // Signed so the image can show both closer and farther pixels. The short cast wraps
            // differences beyond ±32767.
            short[] basedDepthBuffer = new short[depth.Length];
            
            short diff;
            bool callibrated = PlayAreaManager.IsCallibrated();
            Point[] bounds = InteractiveSurfaceController.Instance.GetPlayAreaBounds();
            int depthWidth = Settings.DEPTHFRAMEWIDTH;

            bool bleed = Settings.DETECTIONBLEED;
            float thresshold = Settings.NOISETHRESHOLD * 100;
            float adaptiveBrush;
            uint potentialHit = 0;
            // Read once, as in ProcessDepthFrame, so that a clear from another thread does not
            // reach the loop.
            ushort[] baseDepth = _BaseDepth;

            for (int I = 0; I < depth.Length; I++)
            {
                diff = (short)(baseDepth[I] - depth[I]);

                //to create a much clearer image we remove some noise.
                adaptiveBrush =
                                ((baseDepth[I] / thresshold) / 100) * baseDepth[I] + 1; //adaptive sponge!

                //bleed
                if (bleed && diff < 350)
                {
                    if (diff < 0)
                    {
                        baseDepth[I]++;
                    }
                    else if (diff > 0)
                    {
                        baseDepth[I]--;
                    }
                }

                //check if the value is bellow the min size, black for no movement
                if (diff < adaptiveBrush && diff > -adaptiveBrush)
                {
                    diff = 0;
                }
                else if (callibrated && (I % depthWidth >= bounds[0].X && I % depthWidth <= bounds[1].X &&
                                                (I / depthWidth) >= bounds[0].Y && (I / depthWidth) <= bounds[1].Y))
                {
                    potentialHit++;
                }

                //set the value
                basedDepthBuffer[I] = diff;
            }

            //LOGIC RECALIBRATION
            if (potentialHit > depth.Length*Settings.RECALLTHRESHOLD)
            {
                ClearBaseDepth();
            }

            //generate the image
            return ImageCreationUtil.CreateRawDepthImage(basedDepthBuffer);
        }

        public void Dispose()
        {
            _Reader?.Dispose();
        }
    }
}
