/*
 * Callback signatures for raw sensor frames and for results derived from them, including a
 * per-pixel detection map.
 */
using System.Drawing;

namespace InteractiveSurfaceDetectionSoftware
{
    delegate void NewColourFrameHandler(Bitmap image);
    delegate void NewDepthFrameHandler(ushort[] depth);

    delegate void NewDepthFrameProcessedHandler(bool[,] data);
    delegate void NewColourFrameProcessedHandler(Bitmap image);
    delegate void NewColouredDepthFrameHandler(Bitmap image);
}
