/*
 * Models a group of detected pixels together with a bounding box in play-area coordinates.
 * BlobDetector adds pixels to it, calls Validate to keep blobs from one frame to the next, and
 * calls UpdateBlobData to recompute the box. X and Y are the box centre. UpdateBlobData maps the
 * pixel extremes through the controller, applies the flip settings, and stores in DeltaX and
 * DetalY the old centre minus the new one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace InteractiveSurfaceDetectionSoftware
{
    class Blob
    {
        private int _Id;
        public int ID { get { return _Id; } }
        /// <summary>
        /// Integer centre of the box: a box at X 10 with width 5 gives 10 + 2 = 12.
        /// </summary>
        public int X { get { return _BoundingBox.X + _BoundingBox.Width / 2; } }
        public int Y { get { return _BoundingBox.Y + _BoundingBox.Height / 2; } }
        public int Width { get { return _BoundingBox.Width; } }
        public int Height { get { return _BoundingBox.Height; } }
        private Rectangle _BoundingBox;
        public Rectangle BoundingBox { get { return _BoundingBox; } }

        /// <summary>
        /// The Pixel objects belong to BlobDetector's detection grid. Each one points back to its
        /// blob through `blobImIn`.
        /// </summary>
        public HashSet<Pixel> Pixels = new HashSet<Pixel>();

        public int DeltaX = 0;
        public int DetalY = 0;

        public bool InsidePlayArea = true;
        public Blob(int id)
        {
            _Id = id;
        }

        /// <summary>
        /// Trim first drops pixels that are no longer detected. The result is true only when the
        /// set of distinct X values and the set of distinct Y values each form an unbroken run. For
        /// example, X {3,4,5} gives 5−3+1 = 3 = count and passes, while X {3,5} gives 3 ≠ 2 and
        /// fails.
        /// </summary>
        public bool Validate()
        {
            Trim();
            if (Pixels.Count < 1)
            {
                return false;
            }
            else {
                SortedSet<int> xVals = new SortedSet<int>();
                SortedSet<int> yVals = new SortedSet<int>();

                foreach (Pixel p in Pixels)
                {
                    xVals.Add(p.X);
                    yVals.Add(p.Y);
                }

                if ((xVals.Last() - xVals.First()) + 1 == xVals.Count & (yVals.Last() - yVals.First()) + 1 == yVals.Count)
                {
                    return true;
                }
                else
                {
                    return false;
                }
                    
            }
        }
        private void Trim()
        {
            Pixels.RemoveWhere((Pixel p) =>
            {
                return !p.Detection;
            });
        }
        /// <summary>
        /// Pixels must not be empty, because First() throws on an empty set.
        /// </summary>
        public void UpdateBlobData()
        {
            InsidePlayArea = true;

            SortedSet<int> x_vals = new SortedSet<int>();
            SortedSet<int> y_vals = new SortedSet<int>();

            foreach (Pixel p in Pixels)
            {
                x_vals.Add(p.X);
                y_vals.Add(p.Y);
            }

            Point topLeft = new System.Drawing.Point(x_vals.First(), y_vals.First());
            Point bottomRight = new System.Drawing.Point(x_vals.Last(), y_vals.Last());
            
            // The two corners are mapped separately, so the box is built from the mapped extremes.
            topLeft = InteractiveSurfaceController.Instance.MapToPlayArea(topLeft);
            bottomRight = InteractiveSurfaceController.Instance.MapToPlayArea(bottomRight);

            // `InsidePlayArea` becomes false when both mapped X coordinates, or both mapped Y
            // coordinates, are out of range.
            if (((topLeft.X < 0 | topLeft.X > Settings.DEPTHFRAMEWIDTH) & (bottomRight.X < 0 | bottomRight.X > Settings.DEPTHFRAMEWIDTH)) |
                ((topLeft.Y < 0 | topLeft.Y > Settings.DEPTHFRAMEHEIGHT) & (bottomRight.Y < 0 | bottomRight.Y > Settings.DEPTHFRAMEHEIGHT)))
            {
                InsidePlayArea = false;
            }

            int x;
            int y;
            int w;
            int h;


            // FLIPVERTICALLY mirrors X within a width of DEPTHFRAMEHEIGHT/3*4, which is 640 for
            // 480. For example, X 100..150 becomes x = 640−150 = 490 and w = 640−100−490+1 = 51,
            // the same width as without the flip.
            if (Settings.FLIPVERTICALLY)
            {
                x = (Settings.DEPTHFRAMEHEIGHT / 3 * 4 - (bottomRight.X));
                w = (Settings.DEPTHFRAMEHEIGHT / 3 * 4 - (topLeft.X) - x)+1;
            }
            else
            {
                x = (topLeft.X);
                w = (bottomRight.X - (x)) + 1;
            }
 
            // FLIPHORIZONTALLY mirrors Y within DEPTHFRAMEHEIGHT. For example, Y 20..30 at 480
            // becomes y = 450 and h = 11.
            if (Settings.FLIPHORIZONTALLY)
            {
                y = (Settings.DEPTHFRAMEHEIGHT - bottomRight.Y);
                h = (Settings.DEPTHFRAMEHEIGHT - topLeft.Y - y) + 1;
            }
            else
            {
                y = (topLeft.Y);
                h = 1+(bottomRight.Y - y);
            }


            Rectangle adjustedBoundingBox = new Rectangle(x, y, w, h);

            DeltaX = X - (adjustedBoundingBox.X + adjustedBoundingBox.Width / 2);
            DetalY = Y - (adjustedBoundingBox.Y + adjustedBoundingBox.Height / 2);

            _BoundingBox = adjustedBoundingBox;
        }
    }
}
