/*
 * Stores one pixel's position, fixed once constructed, together with a detection flag and a
 * reference to a Blob that other code sets directly.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    class Pixel
    {
        private int _X;
        private int _Y;

        public bool Detection;

        public Blob blobImIn;

        public int X
        {
            get
            {
                return _X;
            }
        }

        public int Y
        {
            get
            {
                return _Y;
            }
        }

        public Pixel(int x, int y)
        {
            _X = x;

            _Y = y;
        }
    }
}
