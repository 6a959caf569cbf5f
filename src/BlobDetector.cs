/*
 * Groups the pixels of a boolean depth mask into blobs on a BackgroundWorker and reports them to
 * the controller. DetectBlobs(bool[,]) starts the worker and a 100 ms watchdog. The worker erodes
 * the mask into `_DetectionImage`, keeps blobs from the previous run that still validate, grows
 * new blobs from the remaining pixels by checking four neighbours, and merges blobs whose boxes
 * lie within `_BlobGroupMargen` of each other. The completion handler stops the watchdog and
 * passes the list to DepthFrameProcessed. The Pixel grid and `_Blobs` persist across runs, so a
 * blob keeps its ID while it still validates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Timers;

namespace InteractiveSurfaceDetectionSoftware
{
    class BlobDetector
    {
        /// <summary>
        /// Distance in pixels by which a blob's box is grown on each side before it is tested for
        /// overlap with later blobs.
        /// </summary>
        private int _BlobGroupMargen = 15;

        /// <summary>
        /// The first ID after construction is 1. After int.MaxValue the counter wraps and returns
        /// 0.
        /// </summary>
        private int GetNextBlobId()
        {
            if (_LastBlobID < int.MaxValue)
            {
                _LastBlobID++;
            }
            else
            {
                _LastBlobID = 0;
            }
            return _LastBlobID;
        }

        private List<Blob> _Blobs = new List<Blob>();
        /// <summary>
        /// Indexed as [x, y], and sized from Settings when the detector is constructed. DetectBlobs
        /// replaces the grid when a mask of a different size arrives.
        /// </summary>
        private Pixel[,] _DetectionImage = new Pixel[Settings.DEPTHFRAMEWIDTH , Settings.DEPTHFRAMEHEIGHT];
        private int _LastBlobID = 0;


        /// <summary>
        /// Holds the pixels detected in the last completed run.
        /// </summary>
        List<Pixel> previusDetectedPixels = new List<Pixel>();
        

        /// <summary>
        /// Fires every 100 ms until it is stopped. Both the completion handler and the timer's own
        /// handler stop it.
        /// </summary>
        private System.Timers.Timer _Watchdog;
        private BackgroundWorker _BlobDetectorWorker;
        public BlobDetector()
        {
            BlobDetectorReset();
            _BlobDetectorWorker = new BackgroundWorker();
            _BlobDetectorWorker.DoWork += DetectBlobs;
            _BlobDetectorWorker.RunWorkerCompleted += DoneDetectingBlobs;
            _BlobDetectorWorker.WorkerSupportsCancellation = true;

            _Watchdog = new System.Timers.Timer(100);
            _Watchdog.Elapsed += BlobDetctionWatchdogTimer;
        }

        private void BlobDetectorReset()
        {
            for (int i = 0; i < _DetectionImage.GetLength(0); i++)
            {
                for (int j = 0; j < _DetectionImage.GetLength(1); j++)
                {
                    _DetectionImage[i, j] = new Pixel(i,j);
                }
            }
            _Blobs.Clear();
            previusDetectedPixels.Clear();
        }
        /// <summary>
        /// RunWorkerAsync throws if the worker is still busy, so each call must wait for the
        /// previous run to report through DepthFrameProcessed.
        /// </summary>
        public void DetectBlobs(bool[,] depthData)
        {
            _BlobDetectorWorker.RunWorkerAsync(depthData);
            _Watchdog.Start();
        }

        /// <summary>
        /// Runs on the worker thread and leaves its result in `e.Result`.
        /// </summary>
        public void DetectBlobs(object sender, DoWorkEventArgs e)
        {
            bool[,] depthData = (bool[,])e.Argument;

            if (_DetectionImage.GetLength(0) != depthData.GetLength(0) | _DetectionImage.GetLength(1) != depthData.GetLength(1))
            {
                _DetectionImage = new Pixel[depthData.GetLength(0), depthData.GetLength(1)];

                BlobDetectorReset();
            }

            //Reset Blobs
            foreach(Blob b in _Blobs)
            {
                foreach(Pixel p in b.Pixels)
                {
                    p.Detection = false;
                }
            }

            FilterOnHaflSizeAndSetPixels(depthData);

            List<Pixel> detectedPixels = ExtractPixels(depthData);

            if (detectedPixels.Count == 0)
            {
                e.Result = new List<Blob>();
                return;
            }
            List<Pixel> pixelQue = new List<Pixel>();
            pixelQue.AddRange(detectedPixels);

            // A blob that still validates keeps its pixels, which are taken out of the queue. A
            // blob that fails releases its pixels, which stay in the queue to be grouped again.
            foreach (Blob b in _Blobs)
            {
                if (b.Validate())
                {
                    foreach (Pixel p in b.Pixels)
                    {
                        pixelQue.Remove(p);
                    }
                }
                else
                {
                    foreach (Pixel p in b.Pixels)
                    {
                        p.blobImIn = null;
                    }
                    b.Pixels.Clear();
                }
            }
            List<Blob> emptyBlobs = new List<Blob>();
            foreach (Blob b in _Blobs)
            {
                if (b.Pixels.Count == 0)
                {
                    emptyBlobs.Add(b);
                }
            }
            foreach (Blob b in emptyBlobs)
            {
                _Blobs.Remove(b);
            }

            int imageWidth = _DetectionImage.GetLength(0);
            int imageHeight = _DetectionImage.GetLength(1);

            // Cancellation is checked once per seed pixel, so the watchdog can stop only this
            // growing phase.
            while (!_BlobDetectorWorker.CancellationPending && pixelQue.Count > 0)
            {
                
                Pixel p = pixelQue[0];

                Blob b = new Blob(GetNextBlobId());

                _Blobs.Add(b);

                b.Pixels.Add(p);
                p.blobImIn = b;

                pixelQue.Remove(p);
                // Neighbours are examined only for interior pixels. A pixel on the grid border
                // stays alone in its new blob.
                if (p.X != 0 && p.X != (imageWidth - 1) && p.Y != 0 && p.Y != (imageHeight - 1))
                {
                    Pixel neighbour = _DetectionImage[p.X - 1, p.Y];

                    if (neighbour.Detection)
                    {
                        if (neighbour.blobImIn == null)
                        {
                            b.Pixels.Add(neighbour);
                            neighbour.blobImIn = b;
                        }
                        else
                        {
                            b = _DetectionImage[p.X - 1, p.Y].blobImIn;
                            b.Pixels.Add(p);
                            p.blobImIn = b;
                        }
                    }
                    // When a neighbour already belongs to another blob, the current blob's pixels
                    // are relabelled and unioned into that blob, and the current blob is removed
                    // from `_Blobs`. Touching regions thus end up under one ID.
                    neighbour = _DetectionImage[p.X, p.Y - 1];
                    if (neighbour.Detection)
                    {
                        if (neighbour.blobImIn == null)
                        {
                            b.Pixels.Add(neighbour);
                            neighbour.blobImIn = b;
                            pixelQue.Remove(neighbour);
                        }
                        else if (neighbour.blobImIn != b)
                        {
                            Blob b_old = b;
                            _Blobs.Remove(b);
                            b = neighbour.blobImIn;
                            foreach (Pixel pixel in b_old.Pixels)
                            {
                                pixel.blobImIn = b;
                            }
                            b.Pixels.UnionWith(b_old.Pixels);

                        }
                    }
                    neighbour = _DetectionImage[p.X + 1, p.Y];
                    if (neighbour.Detection)
                    {
                        if (neighbour.blobImIn == null)
                        {
                            b.Pixels.Add(neighbour);
                            neighbour.blobImIn = b;
                            pixelQue.Remove(neighbour);
                        }
                        else if (neighbour.blobImIn != b)
                        {
                            Blob b_old = b;
                            _Blobs.Remove(b);
                            b = neighbour.blobImIn;
                            foreach (Pixel pixel in b_old.Pixels)
                            {
                                pixel.blobImIn = b;
                            }
                            b.Pixels.UnionWith(b_old.Pixels);

                        }
                    }
                    neighbour = _DetectionImage[p.X, p.Y + 1];
                    if (neighbour.Detection)
                    {
                        if (neighbour.blobImIn == null)
                        {
                            b.Pixels.Add(neighbour);
                            neighbour.blobImIn = b;
                            pixelQue.Remove(neighbour);
                        }
                        else if(neighbour.blobImIn != b)
                        {
                            Blob b_old = b;
                            _Blobs.Remove(b);
                            b = neighbour.blobImIn;
                            foreach (Pixel pixel in b_old.Pixels)
                            {
                                pixel.blobImIn = b;
                            }
                            b.Pixels.UnionWith(b_old.Pixels);

                        }
                    }
                }
            }
            if (_BlobDetectorWorker.CancellationPending)
            {
                e.Cancel = true;
                e.Result = new List<Blob>();
                return;
            }
            // Boxes are computed for every blob before merging, because the merge test compares
            // boxes.
            foreach (Blob b in _Blobs)
            {
                b.UpdateBlobData();
            }
            // Blob i's box is grown by the margin, and every later blob whose box intersects it is
            // absorbed. After a merge, i is decremented so the larger box is tested again. For
            // example, a box at x 100 with width 10 grows to cover 85..124, so a blob at x 124
            // merges and one at x 125 does not.
            bool restart = true;
            while (restart)
            {
                restart = false;
                for (int i = 0; i < _Blobs.Count; i++)
                {
                    List<Blob> blobsToRemove = new List<Blob>();
                    Rectangle rect1 = new Rectangle(_Blobs[i].BoundingBox.X - _BlobGroupMargen, _Blobs[i].BoundingBox.Y - _BlobGroupMargen, _Blobs[i].Width + 2 * _BlobGroupMargen, _Blobs[i].Height + 2 * _BlobGroupMargen);
                    for (int j = i + 1; j < _Blobs.Count; j++)
                    {
                        if (!Rectangle.Intersect(rect1, _Blobs[j].BoundingBox).IsEmpty)
                        {
                            blobsToRemove.Add(_Blobs[j]);
                            foreach (Pixel p in _Blobs[j].Pixels)
                            {
                                p.blobImIn = _Blobs[i];
                            }
                            _Blobs[i].Pixels.UnionWith(_Blobs[j].Pixels);
                        }
                    }
                    foreach (Blob b in blobsToRemove)
                    {
                        _Blobs.Remove(b);
                    }
                    if (blobsToRemove.Count > 0)
                    {
                        _Blobs[i].UpdateBlobData();
                        restart = true;
                        i--;
                    }

                }
            }
            previusDetectedPixels.Clear();
            previusDetectedPixels.AddRange(detectedPixels);
            // The result is the `_Blobs` list itself, which the next run edits in place.
            e.Result = _Blobs;
        }
        
        public void DoneDetectingBlobs(object sender,RunWorkerCompletedEventArgs e)
        {
            _Watchdog.Stop();
            // A cancelled run forwards an empty list, so the controller gets no blobs for that frame
            // and takes the next one.
            if (e.Cancelled)
            {
                InteractiveSurfaceController.Instance.SendFeedback("Blob detecting timed out.", MessageTypes.WARNING);
                InteractiveSurfaceController.Instance.SendFeedback("The smartwall is possibly miscallibrated, if you moved the system please re-callibrate.", MessageTypes.INFO);
                InteractiveSurfaceController.Instance.DepthFrameProcessed(new List<Blob>());
                return;
            }
            InteractiveSurfaceController.Instance.DepthFrameProcessed((List<Blob>)e.Result);
        }

        /// <summary>
        /// Requests cancellation, clears the controller's base depth and stops the timer. The
        /// worker notices the request only at its next check in the growing loop.
        /// </summary>
        private void BlobDetctionWatchdogTimer(object sender, ElapsedEventArgs e)
        {
            _BlobDetectorWorker.CancelAsync();
            InteractiveSurfaceController.Instance.ClearBaseDepth();
            _Watchdog.Stop();
        }

        /// <summary>
        /// A set pixel is kept only if every pixel up to r = (MINIMALOBJECTSIZE−1)/2 steps left,
        /// right, up and down is also set. Neighbours outside the grid are not checked. For
        /// example, MINIMALOBJECTSIZE 5 gives r = 2, while a value of 2 or less gives r = 0 and
        /// keeps every set pixel.
        /// </summary>
        private void FilterOnHaflSizeAndSetPixels(bool[,] depthBuffer)
        {
            int width = depthBuffer.GetLength(0);
            for (int index = 0; index < depthBuffer.Length; index++)
            {
                if (depthBuffer[index % width, index / width])
                {
                    _DetectionImage[index % width, index / width].Detection = true;
                    for (int i = 1; i < (Settings.MINIMALOBJECTSIZE - 1) / 2 + 1; i++) //needed window at least 3
                    {
                        if (!(index % width - i < 0))
                        {
                            if (!depthBuffer[index % width - i, index / width])
                            {
                                _DetectionImage[index % width, index / width].Detection = false;
                                break;
                            }
                        }
                        if (index % width + i < width)
                        {
                            if (!depthBuffer[index % width + i, index / width])
                            {
                                _DetectionImage[index % width, index / width].Detection = false;
                                break;
                            }
                        }
                        if (index + (width * i) < depthBuffer.LongLength)
                        {
                            if (!depthBuffer[index % width, index / width + i])
                            {
                                _DetectionImage[index % width, index / width].Detection = false;
                                break;
                            }
                        }
                        if (!(index - (width * i) < 0))
                        {
                            if (!depthBuffer[index % width, index / width - i])
                            {
                                _DetectionImage[index % width, index / width].Detection = false;
                                break;
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Scans column by column, so the queue starts with the detected pixels of the leftmost
        /// column.
        /// </summary>
        private List<Pixel> ExtractPixels(bool[,] depthData)
        {
            List<Pixel> pixels = new List<Pixel>();

            int w = _DetectionImage.GetUpperBound(0);
            int h = _DetectionImage.GetUpperBound(1);

            for (int x = _DetectionImage.GetLowerBound(0); x <= w; x++)
            {
                for (int y = _DetectionImage.GetLowerBound(1); y <= h; y++)
                {
                    Pixel p = _DetectionImage[x, y];
                    if (p.Detection)
                    {
                        pixels.Add(p);
                    }
                }
            }

            return pixels;
        }

        private bool IsProcessed(Pixel p)
        {
            return (previusDetectedPixels.Contains(p));
        }

        /// <summary>
        /// Empties `_Blobs` and resets the counter, so the next ID handed out is 1.
        /// </summary>
        private void ClearBlobs()
        {
            _Blobs.Clear();
            _LastBlobID = 0;
        }
    }
}
