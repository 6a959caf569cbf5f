using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Kinect;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// One controller per process. Sensor events, the view and the remote control socket all reach
    /// it through Instance, so it is built on first use rather than on load.
    /// </summary>
    class InteractiveSurfaceController
    {
        private static readonly object _InstanceLock = new object();
        private static InteractiveSurfaceController _Instance;
        private ApplicationState _AppState { get; set; }

        //Application Variables
        MainView _View; //Main View Class that displays the GUI
        SensorManager _Sensor; //Sensor Class that handles the kinect sensor
        PlayAreaManager _PlayArea; //Play Area Object that represents the play area mapping depth to the colour image and displays it to the user
        BlobDetector _BDetect; //Blob Detect Object for finding touches and hands
        DataOutput _DataOut; //Data Out Object that sends out the blob detection data
        RemoteController _RemoteCont; //Remote Controller Object that controls the Unity based GUI
        ViewOutput _ViewOutput; //View Output Object that sends frames to the GUI and other Programs
        public static System.Windows.Threading.Dispatcher MainThread;

        //Static Getter for the current instance
        public static InteractiveSurfaceController Instance
        {
            get
            {
                // The lock stops two threads that first touch Instance at once from building two
                // controllers. Each one would subscribe to the sensor and open its own TCP
                // connection.
                lock (_InstanceLock)
                {
                    if(_Instance == null)
                    {
                        _Instance = new InteractiveSurfaceController();
                    }

                    return _Instance;
                }
            }
        }

        public ApplicationState AppState
        {
            get
            {
                return _AppState;
            }
        }

        //Creates the Application by making all objects and setting up dedicated private variables
        private InteractiveSurfaceController()
        {
            // The app starts in MAIN. After this the state changes only through the toggle and set
            // methods below.
            _AppState = ApplicationState.MAIN;
            _ViewOutput = new ViewOutput();
            _ProcessingFrame = false;
            _FrameSendCooldown = false;

            _Sensor = new SensorManager();
            // The handlers are attached here, before Start calls _Sensor.Start, so no processed
            // frame is raised without a subscriber.
            _Sensor.NewProcessedDepthFrame += RecieveDepthFrame;
            _Sensor.NewColouredDepthFrame += RecieveRawDepthFrame;
            _Sensor.NewProccessedColourFrame += RecieveColourFrame;

            _PlayArea = new PlayAreaManager();
            _BDetect = new BlobDetector();
            _DataOut = new DataOutput();
            _RemoteCont = new RemoteController();

            // On process exit the sensor and the data output are released, however the form was
            // closed.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnApplicationClose);
        }

        //Start Application Function, creates view and starts sensor and begin main thread
        public void Start()
        {
            // This captures the dispatcher of the thread that calls Start. RemoteController
            // invokes mode changes on it from socket callbacks, so it is null until Start has run.
            MainThread = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // _View is assigned before the sensor starts because every frame handler dereferences
            // it.
            _View = new MainView();
            _Sensor.Start();
            // Application.Run blocks until the main form closes, so Start returns only at
            // shutdown.
            System.Windows.Forms.Application.Run(_View);
        }

        /// <summary>
        /// This is a plain busy flag, not a lock. A depth frame that arrives while another is still
        /// being handled is dropped, not queued.
        /// </summary>
        bool _ProcessingFrame = false;
        bool _FrameSendCooldown = false;

        public bool IsProcessingFrame()
        {
            return _ProcessingFrame;
        }

        //Getter functions for the play area points and bounds
        public Point[] GetPlayAreaBounds()
        {
            return _PlayArea.GetBounds();
        }

        public Point[] GetPlayAreaCorners()
        {
            return _PlayArea.GetCorners();
        }

        //Getter Function for the depth camera sensor type connected
        public SensorTypes GetSernsorType()
        {
            return _Sensor.SensorType;
        }

        //Getter function for the Kinect mapper object
        public Mapper GetMapper()
        {
            return _Sensor.GetMapper();
        }

        //Function that calls the play area object to map a point from the depth and rgb camera views
        public Point MapToPlayArea(Point p)
        {
            return _PlayArea.MapToPlayArea(p);
        }

        //Function to clean the saved play area
        public void CleanPlayArea()
        {
            _PlayArea.ClearPlayArea();
        }

        //Function that tells the Sensor object to reset the base depth the base depth level to be remeasured
        public void ClearBaseDepth()
        {
            _Sensor.ClearBaseDepth();
        }

        //Function to send a frame to the base depth calculation function
        public void CreateCallibrationFrame()
        {
            _Sensor.CreateCallibrationFrame();
        }

        //Function to allow the play area to send it's corners and bounds to the Unity based GUI
        public void SendPlayAreaToGui()
        {
            _RemoteCont.SendPlayArea(GetPlayAreaCorners());
        }

        //Function to send the play area corners to the UI to say they have been recieved and the play area is callibrated
        public void SendCallibrated()
        {
            _RemoteCont.SendCallibrated();
        }

        //Function to send a feedback message to the UI the feedback message to be shown there
        public void SendFeedback(string msg, MessageTypes type)
        {
            _RemoteCont.SendFeedback(msg, type);
        }

        //Function to tell the GUI if the play area is callibrated or not
        public void PlayAreaCallibrationStatus()
        {
            // The status goes to the GUI as a single byte: 0x01 when calibrated, 0x00 when not.
            byte Callibrated;

            if (PlayAreaManager.IsCallibrated())
            {
                Callibrated = 0x01;
            }
            else
            {
                Callibrated = 0x00;
            }

            _RemoteCont.PlayAreaCallibrationStatus(Callibrated);
        }

        //Function to handle a new raw depth frame recieved from the sensor object event
        public void RecieveRawDepthFrame(Bitmap data)
        {
            // Raw frames share the busy flag with processed depth frames, so a slow view update
            // here also drops processed frames.
            if (!_ProcessingFrame)
            {
                _ProcessingFrame = true;
                _View.UpdateFrameCounter();

                _ViewOutput.SendFrame(data, true);

                _View.NewFrameImage(data);

                _ProcessingFrame = false;
            }
        }

        //Function to handle a new depth frame recieved from the sensor object event
        public void RecieveDepthFrame(bool[,] data)
        {
            // In DEBUG_DETECT the flag is cleared within this method. In every other mode it stays
            // set until DepthFrameProcessed runs, so blob detection must always end in that call
            // or no further depth frame is ever handled.
            if (!_ProcessingFrame)
            {
                _ProcessingFrame = true;
                _View.UpdateFrameCounter();

                if(_AppState == ApplicationState.DEBUG_DETECT)
                {
                    Bitmap image = ImageCreationUtil.CreateRawDetectionImage(data);

                    _ViewOutput.SendFrame(image, true);

                    _View.NewFrameImage(image);

                    _ProcessingFrame = false;
                }
                else
                    _BDetect.DetectBlobs(data);
            }
        }

        //Funtion to handle a new depth frame data that has already been processed into blobs
        public void DepthFrameProcessed(List<Blob> blobs)
        {
            // Blob data is sent in every mode; the debug image is built only in DEBUG_BLOB. The
            // busy flag is cleared last, after the data has gone out.
            if (_AppState == ApplicationState.DEBUG_BLOB)
            {
                Bitmap image = ImageCreationUtil.CreateBlobImage(blobs);

                _ViewOutput.SendFrame(image, false);

                _View.NewFrameImage(image);
            }

            _DataOut.SendBlobData(blobs);

            _ProcessingFrame = false;
        }

        //Functions to handle a new colour frame callibrated and undistorted by the sensor object
        public void RecieveColourFrame(Bitmap image)
        {
            // Colour frames ignore the busy flag; they only arrive while the sensor reads colour
            // during calibration.
            _ViewOutput.SendFrame(image, false);

            _View.NewFrameImage(ImageCreationUtil.AddPlayAreaToImage(image));
            _View.UpdateFrameCounter();
        }

        //Function to respond to the mouse click when in callibration mode
        public void OnImageClick(Point p)
        {
            if(_AppState == ApplicationState.CALLIBRATE)
            {
                NewCallibrationPoint(p);
            }
        }

        //Function to respond to recieving a new callibration point from the UI
        public void NewCallibrationPoint(Point p)
        {
            _PlayArea.NewCallibrationPoint(p);
        }

        //Function to toggle between the callibration mode and the normal application mode, setting various variables
        public void ToggleCallibrationMode()
        {
            // The single & evaluates HasBaseDepth even when the state is not MAIN. Calibration can
            // only be entered from MAIN with a base depth; from a debug mode this toggle does
            // nothing.
            if (_AppState == ApplicationState.MAIN & _Sensor.HasBaseDepth())
            {
                //If theres a base depth toggle to Callibration ON
                _View.CallibrationMode(true, true);

                _AppState = ApplicationState.CALLIBRATE;

                // Calibration switches the sensor to the colour stream, so corners are picked on
                // the colour image. Leaving it switches back to depth.
                _Sensor.StartReading(ReadableDataTypes.COLOUR);
            }
            else if (_AppState == ApplicationState.CALLIBRATE)
            {
                _View.CallibrationMode(false, true);

                _AppState = ApplicationState.MAIN;

                _Sensor.StartReading(ReadableDataTypes.DEPTH);
            }
        }

        //Function to force Callibration mode ON by making a new base depth, to be used by remote programs
        public bool ForceCallibrationMode()
        {
            //If theres a base depth to defualt to


            if (!_Sensor.HasBaseDepth())
            {
                // Returning false tells the remote caller that calibration could not start. If
                // calibration is already active, the method returns true and changes nothing.
                return false;
            }


            if (_AppState != ApplicationState.CALLIBRATE)
            {
                // showGUI is false because the remote GUI, not the local form, drives this mode.
                _View.CallibrationMode(true, false);

                _AppState = ApplicationState.CALLIBRATE;

                _Sensor.StartReading(ReadableDataTypes.COLOUR);
            }

            return true;
        }

        //Function to cycle through the debug modes, MAIN -> DEBUG_DETECT -> DEBUG_DEPTH -> DEBUG_BLOB
        public void ToggleDebugMode()
        {
            // CALLIBRATE is not part of the cycle, so this toggle has no effect while calibrating.
            if (_AppState == ApplicationState.MAIN)
            {
                SetDebugDetect(true);
            }
            else if (_AppState == ApplicationState.DEBUG_DETECT)
            {
                SetDebugDepth(true);
            }
            else if (_AppState == ApplicationState.DEBUG_DEPTH)
            {
                SetDebugBlob(true);
            }
            else if(_AppState == ApplicationState.DEBUG_BLOB)
            {
                ReturnToNormalMode(true);
            }
        }

        //Functions to force a the application to drop into particular modes without looping through other modes
        public void SetDebugDetect()
        {
            // The parameterless overloads exist so they can be wrapped in an Action and invoked on
            // MainThread from the socket handler. They pass showGUI false.
            SetDebugDetect(false);
        }

        public void SetDebugDetect(bool showGUI)
        {
            // Leaving calibration for a debug mode restores the depth stream first; otherwise no
            // depth frames would reach the debug view.
            if (_AppState == ApplicationState.CALLIBRATE)
            {
                _Sensor.StartReading(ReadableDataTypes.DEPTH);
            }

            _View.DebugMode(true, showGUI);
            _AppState = ApplicationState.DEBUG_DETECT;
        }

        public void SetDebugDepth()
        {
            SetDebugDepth(false);
        }

        public void SetDebugDepth(bool showGUI)
        {
            if (_AppState == ApplicationState.CALLIBRATE)
            {
                _Sensor.StartReading(ReadableDataTypes.DEPTH);
            }

            _View.DebugMode(true, showGUI);
            _AppState = ApplicationState.DEBUG_DEPTH;
        }

        public void SetDebugBlob()
        {
            SetDebugBlob(false);
        }

        public void SetDebugBlob(bool showGUI)
        {
            if (_AppState == ApplicationState.CALLIBRATE)
            {
                _Sensor.StartReading(ReadableDataTypes.DEPTH);
            }

            _View.DebugMode(true, showGUI);
            _AppState = ApplicationState.DEBUG_BLOB;
        }

        public void ReturnToNormalMode()
        {
            ReturnToNormalMode(false);
        }

        public void ReturnToNormalMode(bool showGUI)
        {
            // Leaving calibration needs both the view and the sensor stream reset. Leaving a debug
            // mode only touches the view, because the sensor already reads depth.
            if (_AppState == ApplicationState.CALLIBRATE)
            {
                _View.CallibrationMode(false, showGUI);

                _AppState = ApplicationState.MAIN;

                _Sensor.StartReading(ReadableDataTypes.DEPTH);
            }
            else if (_AppState != ApplicationState.MAIN)
            {
                _View.DebugMode(false, showGUI);

                _AppState = ApplicationState.MAIN;
            }
        }

        //Function to respond to the application closing to close any objects with dedicated threads or active handles
        public void OnApplicationClose(object sender, EventArgs e)
        {
            // The sensor is disposed first so no new frames are pushed to the output while it
            // closes.
            _Sensor.Dispose();
            _DataOut.Close();
        }

    }
}
