using System.Drawing;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// Converts points into depth-frame coordinates.
    /// </summary>
    interface Mapper
    {
        /// <summary>
        /// Maps a Point to the Depth map capture by the sensor.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        Point MapToDepth(Point p);
    }
}
