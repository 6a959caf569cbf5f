/*
 * Carries the play area's image-space corners, depth-space corners and bounds between
 * PlayAreaManager and XmlPersister; it is filled by a load at startup and built anew for each
 * save.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    public class PlayAreaDataContainer
    {
        public System.Drawing.Point[] ImageCorners;
        public System.Drawing.Point[] DepthCorners;
        public System.Drawing.Point[] Bounds;

        public PlayAreaDataContainer()
        {
            ImageCorners = new System.Drawing.Point[4];
            DepthCorners = new System.Drawing.Point[4];
            Bounds = new System.Drawing.Point[2];
        }

        /// <summary>
        /// Keeps the given arrays themselves, not copies.
        /// </summary>
        public PlayAreaDataContainer(System.Drawing.Point[] imageCorners, System.Drawing.Point[] depthCorners, System.Drawing.Point[] bounds)
        {
            ImageCorners = imageCorners;
            DepthCorners = depthCorners;
            Bounds = bounds;
        }
    }
}
