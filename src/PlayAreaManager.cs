using System.Linq;
using System.Drawing;
using System;

namespace InteractiveSurfaceDetectionSoftware
{
    class PlayAreaManager
    {
        /// <summary>
        /// This is static so IsCallibrated can be read without an instance. It is shared by every
        /// PlayAreaManager.
        /// </summary>
        private static bool _Callibrated = false;
        /// <summary>
        /// This counts the corners collected so far, from 0 to 3. It is reset to 0 once the fourth
        /// arrives.
        /// </summary>
        private int CallibrationTracker = 0;
        private Point[] _CornersInImage;
        private Point[] _CornersInDepth;
        private Point[] _OuterBounds;
        private float _SideFactor;
        private float _BaseYFactor;
        private float _YfactorToAdd;
        private Mapper _Map;


        /* Funnction to get called to convert the depth corners on the camera to the corners saved in the image
         * (Just a getter method for the corners saved)
         */
        public Point[] GetCorners()
        {
            return _CornersInImage;
        }

        /* Function to return the outer Bounds of the Play area
         * 
         */
        public Point[] GetBounds()
        {
            return _OuterBounds;
        }

        //Function to determine whether the play area has been callibrated to fetch the point convertion outside of callibration mode
        public static bool IsCallibrated()
        {
            return _Callibrated;
        }

        public PlayAreaManager()
        {

            PlayAreaDataContainer data = new PlayAreaDataContainer();

            // If the saved file fails to load, it is deleted, and this start runs uncalibrated as
            // when no file exists.
            try
            {
                XmlPersister.Load(string.Empty, "PlayArea", ref data);
            }
            catch(Exception)
            {
                System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "PlayArea.xml");
                data = null;
            }

            // If nothing was loaded, the arrays start empty and Callibrate is not run, so
            // _Callibrated stays false.
            if (data == null)
            {
                _CornersInImage = new Point[4];
                _CornersInDepth = new Point[4];
                _OuterBounds = new Point[2];
            }
            else
            {
                _CornersInImage = data.ImageCorners;
                _CornersInDepth = data.DepthCorners;
                _OuterBounds = data.Bounds;

                Callibrate();
            }
            
        }

        /* Function to callibrate the play areas values for quicker pixel convertion
         * 
         */
        private void Callibrate()
        {
            // This is the horizontal drift per row along the side from corner 0 to corner 2 in
            // depth space. Example: corners (100,50) and (130,250) give 30 / 200 = 0.15.
            _SideFactor = (float)(_CornersInDepth[2].X - _CornersInDepth[0].X) / (_CornersInDepth[2].Y - _CornersInDepth[0].Y);

            float yLow = _OuterBounds[0].Y;
            float yHigh = _OuterBounds[1].Y;

            // This scales the bounds height to the full frame height. With a frame height of 400
            // and bounds Y of 100..300, xFactor = 2.
            float xFactor = (float)Settings.DEPTHFRAMEHEIGHT / (yHigh - yLow);

            float phi;

            //Side Factor is positive when in order to get to the top corner in the depth frame you travel to the right on the camera 
            if (_SideFactor > 0)
            {
                // Example for SideFactor 0.15: atan(6.67) is about 81.5 degrees, so theta is about
                // 98.5 and phi is about 101.5.
                float theta = 180 - (float)Math.Atan(1 / _SideFactor) * (180 / (float)Math.PI);

                phi = 200 - theta * 1;
            }
            //Side factor is negative when you have to travel left to get to the top corner in the depth frame
            else if (_SideFactor < 0)
            {
                float theta = (float)Math.Atan(1 / (_SideFactor * -1)) * (180 / (float)Math.PI);

                phi = 200 - theta * 1;
            }
            else
            {
                phi = 100;
            }

            // Rows at the top bound are scaled by _BaseYFactor. _YfactorToAdd grows the factor
            // linearly so that rows at the bottom bound are scaled by exactly xFactor.
            _BaseYFactor = phi/100*xFactor;

            _YfactorToAdd = (xFactor - _BaseYFactor) / (yHigh - yLow);


            _Callibrated = true;
        }

        /*Function to recieve a callibration point through 
         * 
         */
        public void NewCallibrationPoint(Point p)
        {
            if (CallibrationTracker > 0)
            {
                // A point within CALLIBRATORMARGEN of the previous corner replaces that corner
                // instead of adding one, so repeated clicks do not use up corner slots.
                if ((_CornersInImage[CallibrationTracker-1].X - p.X) < Settings.CALLIBRATORMARGEN && (_CornersInImage[CallibrationTracker - 1].X - p.X) > -Settings.CALLIBRATORMARGEN &&
                        (_CornersInImage[CallibrationTracker - 1].Y - p.Y) < Settings.CALLIBRATORMARGEN && (_CornersInImage[CallibrationTracker - 1].Y - p.Y) > -Settings.CALLIBRATORMARGEN)
                {
                    _CornersInImage[CallibrationTracker - 1] = p;
                }
                else
                {
                    _CornersInImage[CallibrationTracker] = p;

                    CallibrationTracker++;
                }
            }
            else
            {
                // The first point of a new set drops calibration and notifies the GUI before the
                // old corners are discarded.
                _Callibrated = false;
                InteractiveSurfaceController.Instance.PlayAreaCallibrationStatus();

                _CornersInImage = new Point[4];

                _CornersInImage[CallibrationTracker] = p;

                CallibrationTracker++;
            }

            if (CallibrationTracker == 4)
            {
                // The tracker is reset after CallibrateNewPlayArea, so it stays at 4 while the
                // mapping runs.
                CallibrateNewPlayArea();
                CallibrationTracker = 0;
            }
        }

        private void CallibrateNewPlayArea()
        {
            _CornersInDepth = new Point[4];
            _OuterBounds = new Point[2];


            if(_Map == null)
            {
                _Map = InteractiveSurfaceController.Instance.GetMapper();
            }

            //Map each of the recieved corner points to the depth camera corner points
            for (int x = 0; x < 4; x++)
            {
                Point MappedPoint = _Map.MapToDepth(_CornersInImage[x]);

                // A (0,0) minimum is treated as unset. The array is new here, so the first mapped
                // corner seeds both the minimum and the maximum.
                if(_OuterBounds[0].X == 0 && _OuterBounds[0].Y == 0)
                {
                    _OuterBounds[0] = _OuterBounds[1] = MappedPoint;
                }
                else
                {
                    if(_OuterBounds[0].X > MappedPoint.X)
                    {
                        _OuterBounds[0].X = MappedPoint.X;
                    }
                    else if(_OuterBounds[1].X < MappedPoint.X)
                    {
                        _OuterBounds[1].X = MappedPoint.X;
                    }


                    if (_OuterBounds[0].Y > MappedPoint.Y)
                    {
                        _OuterBounds[0].Y = MappedPoint.Y;
                    }
                    else if (_OuterBounds[1].Y < MappedPoint.Y)
                    {
                        _OuterBounds[1].Y = MappedPoint.Y;
                    }
                }

                _CornersInDepth[x] = MappedPoint;
            }

            // Callibrate needs the corners and bounds filled in first. The status is sent after it
            // so the GUI sees the calibrated state, and the area is then saved for the next start.
            Callibrate();

            InteractiveSurfaceController.Instance.PlayAreaCallibrationStatus();

            var saving = new PlayAreaDataContainer(_CornersInImage, _CornersInDepth, _OuterBounds);

            XmlPersister.Save(string.Empty, "PlayArea", ref saving);
        }

        public void ClearPlayArea()
        {

            _Callibrated = false;
            InteractiveSurfaceController.Instance.PlayAreaCallibrationStatus();

            // The next point begins a new set of corners.
            CallibrationTracker = 0;
            _CornersInImage = new Point[4];
            _CornersInDepth = new Point[4];
            _OuterBounds = new Point[2];

            System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "PlayArea.xml");
        }

        /* Function to map a point from the depth camera space to the RGB camera space utilising the callibrated playarea, converting from the play area itself to the general image size
        * 
        */
        public Point MapToPlayArea(Point location)
        {
            // Before calibration, points pass through unchanged.
            if (!_Callibrated)
            {
                return location;
            }


            Point newPos = new Point(0, 0);

            // The width is 4:3 of the height, and the integer division runs first: 480 / 3 * 4 =
            // 640.
            int frameWidth = Settings.DEPTHFRAMEHEIGHT / 3 * 4;

            int centerX = (_OuterBounds[1].X - _OuterBounds[0].X) / 2 + _OuterBounds[0].X;
            int origionX = centerX - frameWidth / 2;
            int origionY = _OuterBounds[0].Y;

            // This is how far the slanted side has drifted on this row, so the X range shrinks or
            // grows with depth row.
            int yDisp = (int)(_SideFactor * (location.Y - _OuterBounds[0].Y));

            //On the X axis see how much of each side of the frame each point is in to estimate the size of the play area on each side
            //(Side with the larger amount of pixels visible should have the larger play area to compress the extra pixels
            //A factor is then created to expand on each side to bring it back to the size of the frame in the callibration (4:3 3. width x height)
            if (location.X > centerX)
            {
                int xRange = _CornersInDepth[1].X - centerX - yDisp;

                float leftPixels = ((float)frameWidth / 2) / xRange;
                newPos.X = (int)((location.X - centerX) * leftPixels + (centerX - origionX));
            }
            else
            {
                int xRange = _CornersInDepth[0].X - origionX + yDisp;

                float rightPixels = ((float)frameWidth / 2) / ((float)frameWidth/2 - (float)xRange);

                newPos.X = (int)((location.X - (xRange + origionX)) * rightPixels);
            }

            // The Y factor grows down the rows, from _BaseYFactor at the top bound to Callibrate's
            // xFactor at the bottom bound.
            float yFactor = _BaseYFactor + _YfactorToAdd * (location.Y - _OuterBounds[0].Y);

            newPos.Y = ((int)Math.Round(((float)(location.Y) - _OuterBounds[0].Y) * yFactor));

            //just raises the point by something in the real world like 28cm to make the detection better
            if (Settings.FLIPHORIZONTALLY)
            {
                float percentage = (float)newPos.Y / (float)Settings.DEPTHFRAMEHEIGHT;

                newPos.Y += (int)(percentage * Settings.HIGHTOFFSET);
            }
            else
            {
                float percentage = 1 - ((float)newPos.Y / (float)Settings.DEPTHFRAMEHEIGHT);

                newPos.Y -= (int)(percentage * Settings.HIGHTOFFSET);
            }

            return newPos;
        }
    }
}
