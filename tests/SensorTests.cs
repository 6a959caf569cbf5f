/*
 * Runs the program as its own process with stub sensor frames and checks what it gives out: blob
 * lists on port 3000, images on port 2247 for a frame viewer, control GUI messages, and
 * BaseDepth.xml, PlayArea.xml and Settings.xml in its folder. Most tests start with StartOnWall
 * and wait for the saved base depth before reading blobs. Keys, clicks and GUI messages then
 * change the run, and each effect is awaited before the next step, because the program handles
 * them one after another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// The program's jobs on a wall with touches, through the Kinect and, where its reader takes
    /// part of its own, the Astra.
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// This is the closing tag of BaseDepth.xml: finding it means the file was written to its
        /// end, not just begun.
        /// </summary>
        private const string BaseDepthSaved = "</ArrayOfUnsignedShort>";

        [Fact]
        public void Base_depth_is_captured_saved_and_loaded_on_the_next_start()
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall("kinect");
                // The value 2000 and then the closing tag must both appear, so a file that is
                // still being written does not pass.
                Assert.True(program.WaitForFile("BaseDepth.xml", "<unsignedShort>2000</unsignedShort>"));
                Assert.True(program.WaitForFile("BaseDepth.xml", BaseDepthSaved));

                // Started again in the same folder, the program must use the saved base depth.
                // One-blob messages come, and the 0x03, 0x03 message, which other tests await
                // after a start or key R, is not sent within a second.
                program.Start("kinect");

                using (TcpClient output = ProgramRun.Connect(3000))
                {
                    Assert.Contains(Enumerable.Range(0, 200).Select(i => ProgramRun.ReadBlobs(output.GetStream())), blobs => blobs.Count == 1);
                }
                Assert.Null(program.ReceiveGui(new byte[] { 0x03, 0x03 }, 1000));
            }
        }

        [Theory]
        [InlineData("kinect")]
        [InlineData("astra")]
        public void A_touch_shows_as_one_blob_at_its_place_and_a_smaller_one_is_filtered_out(string sensor)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall(sensor);
                Assert.True(program.WaitForFile("BaseDepth.xml", BaseDepthSaved));

                List<List<float[]>> messages;
                using (TcpClient output = ProgramRun.Connect(3000))
                {
                    // All 120 messages are read before any check, so the assertions judge one
                    // unbroken stretch of frames.
                    messages = Enumerable.Range(0, 120).Select(i => ProgramRun.ReadBlobs(output.GetStream())).ToList();
                }

                // Blob places are shares of the depth height, and of 4:3 of it across.
                Size depth = ProgramRun.DepthSize(sensor);
                // Height / 3 is integer division. For Kinect, 512 / 2 = 256 and 424 / 3 * 4 = 141
                // * 4 = 564, so the middle is about 0.454; for Astra, 320 / (160 * 4) = 0.5.
                float middle = depth.Width / 2f / (depth.Height / 3 * 4);
                Assert.Contains(messages, blobs => blobs.Count == 0);
                Assert.Contains(messages, blobs => blobs.Count == 1 && Math.Abs(blobs[0][1] - middle) < 0.03 && Math.Abs(blobs[0][2] - 0.5) < 0.03);
                // No message may hold two blobs, and no blob may lie more than 0.1 left of the
                // middle, so a second, smaller blob fails the test in whichever message it shows.
                Assert.All(messages, blobs => Assert.True(blobs.Count <= 1 && blobs.All(blob => blob[1] > middle - 0.1)));
            }
        }

        [Fact]
        public void A_touch_too_large_to_group_in_time_is_reported_and_detection_goes_on()
        {
            using (ProgramRun program = new ProgramRun())
            {
                // This writes sixty flat frames at 2000, then thirty with a 200 by 200 patch 120
                // nearer. That is a 40,000-pixel touch, the one the test name calls too large to
                // group in time.
                program.WriteDepthFrames("a", 60, 512, 424, (x, y) => 2000);
                program.WriteDepthFrames("b", 30, 512, 424, (x, y) => x < 200 && y < 200 ? (ushort)1880 : (ushort)2000);
                program.Start("kinect");
                // The 0x03, 0x03 before the error and the one after it, followed by a readable
                // blob message, show that detection goes on past the timeout.
                Assert.True(program.WaitForGui(0x03, 0x03));

                string message = "Blob detecting timed out.";
                // The length goes in one byte: these 25 characters fit, but a text over 255 would
                // wrap in the cast.
                Assert.True(program.WaitForGui(new byte[] { 0x00, (byte)message.Length }.Concat(Encoding.ASCII.GetBytes(message)).ToArray()));
                Assert.True(program.WaitForGui(0x03, 0x03));
                using (TcpClient output = ProgramRun.Connect(3000))
                {
                    ProgramRun.ReadBlobs(output.GetStream());
                }
            }
        }

        [Fact]
        public void Key_R_captures_a_new_base_depth()
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall("kinect");
                Assert.True(program.WaitForFile("BaseDepth.xml", BaseDepthSaved));

                program.Key("r");

                // The file is checked with no wait, so it must already be gone when Key returns.
                // Then a new 0x03, 0x03 and a freshly written file must follow.
                Assert.False(File.Exists(Path.Combine(program.Folder, "BaseDepth.xml")));
                Assert.True(program.WaitForGui(0x03, 0x03));
                Assert.True(program.WaitForFile("BaseDepth.xml", BaseDepthSaved));
            }
        }

        [Theory]
        [InlineData("kinect")]
        [InlineData("astra")]
        public void Key_D_cycles_the_debug_views_which_the_frame_viewer_receives(string sensor)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall(sensor);
                using (TcpClient viewer = ProgramRun.Connect(2247))
                {
                    // With this timeout, a read that gets no frame for three seconds throws an
                    // IOException, which the last step expects once the views have cycled past the
                    // last one.
                    viewer.ReceiveTimeout = 3000;
                    Stream frames = viewer.GetStream();

                    program.Key("d");
                    // Shown reads up to 150 frames for one pixel of the colour. White, then green,
                    // then red must appear at the first, second and third press.
                    Assert.True(Shown(frames, colour => colour == Color.FromArgb(255, 255, 255)));
                    // Settings changed while the first view is up must still reach Settings.xml.
                    program.Use("HF");
                    program.Use("7", "Up");
                    Assert.True(program.WaitForFile("Settings.xml", "<FlipHorizontally>true</FlipHorizontally>"));
                    Assert.True(program.WaitForFile("Settings.xml", "<MinimalObjectSize>8</MinimalObjectSize>"));

                    program.Key("d");
                    Assert.True(Shown(frames, colour => colour == Color.FromArgb(0, 255, 0)));

                    program.Key("d");
                    Assert.True(Shown(frames, colour => colour == Color.FromArgb(255, 0, 0)));

                    program.Key("d");
                    // After the fourth press, frames stop, so reading on must end in an
                    // IOException instead of looping forever.
                    Assert.Throws<IOException>(new Action(() => { while (true) ProgramRun.ReadFrame(frames); }));
                }
            }
        }

        [Theory]
        [InlineData("kinect")]
        [InlineData("astra")]
        public void Key_C_shows_the_colour_image_where_four_clicks_calibrate_the_play_area(string sensor)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall(sensor);

                Size colour = ProgramRun.ColourSize(sensor);
                using (TcpClient viewer = ProgramRun.Connect(2247))
                {
                    program.Key("c");
                    Bitmap frame = ProgramRun.ReadFrame(viewer.GetStream());
                    // The viewer gets the colour frame at full size, 1920 by 1080 for Kinect and
                    // 640 by 480 for Astra.
                    Assert.Equal(colour, frame.Size);
                    Assert.Equal(Color.Red.ToArgb(), frame.GetPixel(colour.Width / 2, colour.Height / 2).ToArgb());
                }
                // Two corners, then the control GUI clears the play area: the clicks begin anew.
                program.Click(500, 500);
                program.Click(700, 300);
                program.SendGui(0x05);
                Assert.True(program.WaitForGui(0x04, 0x00));
                Assert.True(program.WaitForGui(0x04, 0x00));
                program.Click(200, 200);
                // Within CallibratorMargen of the first corner: it moves that corner.
                program.Click(260, 260);
                // Had the click at 260,260 been taken as a new corner, the first four would be
                // 200,200, 260,260, 900,200 and 200,800, with corner 0 left of corner 2. Moved,
                // corner 0 is 260,260 against 200,800, so both the count of four and the order
                // below hold.
                program.Click(900, 200);
                program.Click(200, 800);
                program.Click(900, 800);

                Assert.True(program.WaitForGui(0x04, 0x00));
                Assert.True(program.WaitForGui(0x04, 0x01));
                PlayAreaDataContainer playArea;
                using (Stream file = File.OpenRead(Path.Combine(program.Folder, "PlayArea.xml")))
                {
                    playArea = (PlayAreaDataContainer)new XmlSerializer(typeof(PlayAreaDataContainer)).Deserialize(file);
                }
                Size depth = ProgramRun.DepthSize(sensor);
                Assert.Equal(4, playArea.ImageCorners.Distinct().Count());
                Assert.True(playArea.ImageCorners[0].X > playArea.ImageCorners[2].X);
                // Each depth corner is its image corner scaled by depth over colour size and
                // truncated. For Kinect, 960,540 gives 960 * 512 / 1920 = 256 and 540 * 424 / 1080
                // = 212.
                Assert.Equal(playArea.ImageCorners.Select(p => new Point((int)((float)p.X * depth.Width / colour.Width), (int)((float)p.Y * depth.Height / colour.Height))), playArea.DepthCorners);

                // A second C leaves the colour view, and blob output must go on.
                program.Key("c");
                using (TcpClient output = ProgramRun.Connect(3000))
                {
                    ProgramRun.ReadBlobs(output.GetStream());
                }

                // A new start loads PlayArea.xml, so 0x08 is answered at once with 0x04, 0x01, as
                // after calibration.
                program.Start(sensor);
                program.SendGui(0x08);
                Assert.True(program.WaitForGui(0x04, 0x01));
            }
        }

        [Fact]
        public void A_viewer_that_connects_while_a_frame_is_sent_to_another_gets_the_next_frames()
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.WriteWallAndTouches("kinect");
                // Noise, so that each frame's PNG is larger than the first viewer's connection holds.
                using (Bitmap noise = new Bitmap(1920, 1080, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = noise.LockBits(new Rectangle(0, 0, 1920, 1080), ImageLockMode.WriteOnly, noise.PixelFormat);
                    // Stride times height covers every row with any padding, so the whole locked
                    // buffer is random and the PNG cannot shrink it.
                    byte[] bytes = new byte[data.Stride * data.Height];
                    new Random(1).NextBytes(bytes);
                    Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                    noise.UnlockBits(data);
                    noise.Save(Path.Combine(program.Frames, "colour.png"));
                }
                program.Start("kinect");
                Assert.True(program.WaitForGui(0x03, 0x03));

                // This client never reads, and its 4096-byte receive buffer lets the program's
                // send of the large frame stall on it.
                using (TcpClient first = new TcpClient { ReceiveBufferSize = 4096 })
                {
                    first.Connect("127.0.0.1", 2247);
                    program.Key("c");
                    // These three seconds give the program time to start sending to the first
                    // viewer before the second one connects.
                    Thread.Sleep(3000);
                    using (TcpClient second = ProgramRun.Connect(2247))
                    {
                        // Linger on with a zero timeout makes Close reset the connection instead
                        // of closing it in order, so the stalled send fails.
                        first.Client.LingerState = new LingerOption(true, 0);
                        first.Close();
                        Thread.Sleep(1000);

                        // The second viewer must still get a whole frame after the reset, and the
                        // process must not have ended over it.
                        Assert.Equal(new Size(1920, 1080), ProgramRun.ReadFrame(second.GetStream()).Size);
                    }
                }
                Assert.False(program.HasExited);
            }
        }

        /// <summary>
        /// Whether one of the next frames of the viewer shows a pixel of a colour that fits.
        /// </summary>
        private static bool Shown(Stream frames, Func<Color, bool> fits)
        {
            // ReadFrame is not caught here, so a viewer that stops getting frames ends Shown with
            // the read's exception instead of false.
            for (int i = 0; i < 150; i++)
            {
                if (ProgramRun.Shows(ProgramRun.ReadFrame(frames), fits)) return true;
            }
            return false;
        }
    }
}
