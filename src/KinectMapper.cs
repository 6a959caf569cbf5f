/*
 * Maps colour-frame pixels to depth-frame pixels through a lookup table holding one depth-space
 * point per colour pixel.
 */
using System.Drawing;
using Microsoft.Kinect;

namespace InteractiveSurfaceDetectionSoftware
{
    class KinectMapper : Mapper
    {

        private DepthSpacePoint[] CTDmap;

        public KinectMapper(DepthSpacePoint[] map)
        {
            this.CTDmap = map;
        }

        public Point MapToDepth(Point p)
        {
            // The table is indexed row by row: with a width of 1920, the point (2, 1) reads entry
            // 1922, and fractional coordinates are truncated.
            DepthSpacePoint result = this.CTDmap[p.X + p.Y * Settings.COLOURFRAMEWIDTH];
            return new Point((int)result.X, (int)result.Y);
        }
    }
}
