using System.Drawing;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// Returns points unchanged because `AstraReader` enables depth registration.
    /// </summary>
    class AstraMapper : Mapper
    {
        //Assuming the Astraframe has been registered
        public Point MapToDepth(Point p)
        {
            return p;
        }

    }
}
