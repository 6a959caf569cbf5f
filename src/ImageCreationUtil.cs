using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// Static helpers that turn sensor data into bitmaps for the debug and calibration views.
    /// </summary>
    internal class ImageCreationUtil
    {
        /// <summary>
        /// The width keeps a 4:3 ratio to the depth height, with the division done first. For a
        /// height of 424 the width is 424 / 3 * 4 = 141 * 4 = 564. Each blob's bounding box is
        /// outlined in red on the default black background.
        /// </summary>
        public static Bitmap CreateBlobImage(List<Blob> blobs)
        {
            Bitmap image = new Bitmap(
                Settings.DEPTHFRAMEHEIGHT / 3 * 4,
                Settings.DEPTHFRAMEHEIGHT,
                PixelFormat.Format32bppRgb);

            using (Graphics grp = Graphics.FromImage(image))
            {
                foreach (var blob in blobs)
                {
                    grp.DrawRectangle(Pens.Red, blob.BoundingBox);
                }
                grp.Flush();
            }

            return image;
        }

        /// <summary>
        /// The data is indexed as [x, y], so the first dimension sets the image width and the
        /// second sets the height.
        /// </summary>
        public static Bitmap CreateRawDetectionImage(bool[,] data)
        {
            //Create an empty image
            Bitmap image = new Bitmap(
                data.GetLength(0),
                data.GetLength(1),
                PixelFormat.Format24bppRgb);

            //Create (System.Drawing) rectangle for complete image
            Rectangle bounds = new Rectangle(0, 0, image.Width, image.Height);

            //Lock image data to write access to the image
            BitmapData bitmapData = image.LockBits(bounds, ImageLockMode.ReadWrite, image.PixelFormat);

            //Calculate the memory usage
            int depth = Image.GetPixelFormatSize(bitmapData.PixelFormat) / 8;

            //Create a temp. Buffer for all pixels
            byte[] buffer = new byte[bitmapData.Width * bitmapData.Height * depth];

            //Copy data from image to buffer
            Marshal.Copy(bitmapData.Scan0, buffer, 0, buffer.Length);

            int w = data.GetLength(0);
            //Start iteration through the depth data rows
            for (int y = 0; y < data.Length; y++)
            {
                //Calculate memory position of the pixel
                int memPos = (y * depth);
                // Set cells are painted white and clear cells black.
                // The flat pixel index y is split into a column (y % w) and a row (y / w). With w
                // = 512, pixel 1030 reads data[6, 2].
                if (data[y % w, y / w])
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 255;
                    buffer[memPos++] = 255;
                    buffer[memPos] = 255;
                }
                else
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 0;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
            }

            //Copy modified data to Bitmap
            Marshal.Copy(buffer, 0, bitmapData.Scan0, buffer.Length);

            //Unlock bits
            image.UnlockBits(bitmapData);

            // The flips run after UnlockBits because RotateFlip works on the unlocked bitmap.
            // FlipX mirrors the image left to right, and Rotate180FlipX flips it top to bottom.
            // With both settings on, the image ends up rotated by 180 degrees.
            if (Settings.FLIPVERTICALLY)
            {
                image.RotateFlip(RotateFlipType.RotateNoneFlipX);
            }
            if (Settings.FLIPHORIZONTALLY)
            {
                image.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            return image;
        }

        /// <summary>
        /// Each short in data is one pixel, in row-major order. In the 32bpp buffer the bytes of a
        /// pixel are stored as blue, green, red, so memPos is blue, memPos + 1 is green and memPos
        /// + 2 is red.
        /// </summary>
        public static Bitmap CreateRawDepthImage(short[] data)
        {
            //Create an empty image
            Bitmap image = new Bitmap(
                Settings.DEPTHFRAMEWIDTH,
                Settings.DEPTHFRAMEHEIGHT,
                PixelFormat.Format32bppRgb);

            //Create (System.Drawing) rectangle for complete image
            Rectangle bounds = new Rectangle(0, 0, image.Width, image.Height);

            //Lock image data to write access to the image
            BitmapData bitmapData = image.LockBits(bounds, ImageLockMode.ReadWrite, image.PixelFormat);

            //Calculate the memory usage
            int depth = Image.GetPixelFormatSize(bitmapData.PixelFormat) / 8;

            //Create a temp. Buffer for all pixels
            byte[] buffer = new byte[bitmapData.Width * bitmapData.Height * depth];

            //Copy data from image to buffer
            Marshal.Copy(bitmapData.Scan0, buffer, 0, buffer.Length);

            //Start iteration through the depth data rows
            for (int y = 0; y < data.Length; y++)
            {
                //Calculate memory position of the pixel
                int memPos = (y * depth);
                // Values beyond ±350 are painted solid red (below -350) or solid blue (above 350).
                if (data[y] < -350)
                {
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                    buffer[memPos + 1] = 255;

                }
                else if (data[y] > 350)
                {
                    //Write color value to the buffer
                    buffer[memPos] = 255;
                    buffer[memPos + 1] = 0;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] == 0)
                { //ERROR in depth frame
                    buffer[memPos] = 0;
                    buffer[memPos + 1] = 255;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > 300)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 45;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 250)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 80;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 200)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 115;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 150)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 150;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 100)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 185;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 50)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 220;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > 0)
                {
                    //Write color value to the buffer
                    buffer[memPos++] = 255;
                    buffer[memPos++] = 0;
                    buffer[memPos] = 0;
                }
                else if (data[y] > -50)
                {
                    buffer[memPos] = 255;
                    buffer[memPos + 1] = 255;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -100)
                {
                    buffer[memPos] = 220;
                    buffer[memPos + 1] = 220;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -150)
                {
                    buffer[memPos] = 185;
                    buffer[memPos + 1] = 185;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -200)
                {
                    buffer[memPos] = 150;
                    buffer[memPos + 1] = 150;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -250)
                {
                    buffer[memPos] = 115;
                    buffer[memPos + 1] = 115;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -300)
                {
                    buffer[memPos] = 80;
                    buffer[memPos + 1] = 80;
                    buffer[memPos + 2] = 0;
                }
                else if (data[y] > -350)
                {
                    buffer[memPos] = 45;
                    buffer[memPos + 1] = 45;
                    buffer[memPos + 2] = 0;
                }
            }

            //Copy modified data to Bitmap
            Marshal.Copy(buffer, 0, bitmapData.Scan0, buffer.Length);

            //Unlock bits
            image.UnlockBits(bitmapData);

            if (Settings.FLIPVERTICALLY)
            {
                image.RotateFlip(RotateFlipType.RotateNoneFlipX);
            }
            if (Settings.FLIPHORIZONTALLY)
            {
                image.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            return image;
        }

        /// <summary>
        /// This draws onto the bitmap passed in and returns that same instance.
        /// </summary>
        public static Bitmap AddPlayAreaToImage(Bitmap original)
        {
            using (Graphics grp = Graphics.FromImage(original))
            {
                Point[] playAreaCorners = InteractiveSurfaceController.Instance.GetPlayAreaCorners();
                foreach (Point corner in playAreaCorners)
                {
                    // Each corner gets a 6x6 square centred on it.
                    grp.FillRectangle(Brushes.Red, new Rectangle(corner.X - 3, corner.Y - 3, 6, 6));
                }
                if (PlayAreaManager.IsCallibrated())
                {
                    // Corners 0 and 3 are joined to both 1 and 2, so 0 and 3 must be diagonally
                    // opposite for the outline to close. The lines are drawn only once calibrated,
                    // which needs at least four corners.
                    grp.DrawLine(Pens.Red, playAreaCorners[0], playAreaCorners[1]);
                    grp.DrawLine(Pens.Red, playAreaCorners[0], playAreaCorners[2]);
                    grp.DrawLine(Pens.Red, playAreaCorners[3], playAreaCorners[1]);
                    grp.DrawLine(Pens.Red, playAreaCorners[3], playAreaCorners[2]);
                }
                grp.Flush();
            }


            return original;
        }
    }
}
