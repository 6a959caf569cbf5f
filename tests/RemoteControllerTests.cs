/*
 * Runs the program on the stub Kinect and plays the control GUI byte by byte. A request such as
 * 0x04, 0x06 or 0x09 is answered by 0x03, the request byte and the current value, and a set
 * message changes that value in the next reply and in Settings.xml. The play area is then set with
 * eight corner floats, read back and cleared. Later tests switch modes and drop the GUI
 * connection, after which the program must stay alive but idle.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    /// <summary>
    /// This test plays the control GUI, one message a send, each waited for before the next.
    /// </summary>
    public class RemoteControllerTests
    {
        [Fact]
        public void Control_gui_requests_get_their_replies_and_settings_are_saved()
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall("kinect");

                program.SendGui(0x04);
                // 27 matches the NoiseThreshold that StartTests finds written into a default
                // Settings.xml.
                Assert.True(program.WaitForGui(0x03, 0x04, 27, 7));
                program.SendGui(0x06);
                Assert.True(program.WaitForGui(0x03, 0x06, 250, 0));
                // Read low byte first, 0x2c, 0x01 is 44 + 256 = 300, the range the file must then
                // hold. In the same way, the earlier 0x06 reply of 250, 0 carried 250.
                program.SendGui(0x07, 0x2c, 0x01);
                Assert.True(program.WaitForGui(0x03, 0x06, 0x2c, 0x01));
                Assert.True(program.WaitForFile("Settings.xml", "<DetectionRangeFromWall>300</DetectionRangeFromWall>"));
                program.SendGui(0x09);
                Assert.True(program.WaitForGui(0x03, 0x09, 0, 0));
                program.SendGui(0x0a, 5, 0);
                Assert.True(program.WaitForGui(0x03, 0x09, 5, 0));
                Assert.True(program.WaitForFile("Settings.xml", "<HightOffset>5</HightOffset>"));
                // One message carries two values, 30 and 9, and each must reach its own tag in
                // Settings.xml.
                program.SendGui(0x02, 30, 9);
                Assert.True(program.WaitForFile("Settings.xml", "<NoiseThreshold>30</NoiseThreshold>"));
                Assert.True(program.WaitForFile("Settings.xml", "<MinimalObjectSize>9</MinimalObjectSize>"));
                program.SendGui(0x0b, 11);
                Assert.True(program.WaitForFile("Settings.xml", "<MinimalObjectSize>11</MinimalObjectSize>"));
                program.SendGui(0x0d);
                Assert.True(program.WaitForGui(0x05, 0x01));

                program.SendGui(0x08);
                Assert.True(program.WaitForGui(0x04, 0x00));
                float[] corners = { 0.25f, 0.25f, 0.75f, 0.25f, 0.25f, 0.75f, 0.75f, 0.75f };
                // The 0x00 byte is followed by eight floats of four bytes each, in BitConverter's
                // machine byte order, which makes 33 bytes in all.
                program.SendGui(new byte[] { 0x00 }.Concat(corners.SelectMany(BitConverter.GetBytes)).ToArray());
                Assert.True(program.WaitForGui(0x04, 0x00));
                Assert.True(program.WaitForGui(0x04, 0x01));
                Assert.True(program.WaitForFile("PlayArea.xml", "<DepthCorners>"));
                program.SendGui(0x01);
                // The 0x01 request must return the same 32 corner bytes, so the corners survive
                // saving unchanged.
                Assert.True(program.WaitForGui(new byte[] { 0x03, 0x01 }.Concat(corners.SelectMany(BitConverter.GetBytes)).ToArray()));
                program.SendGui(0x08);
                Assert.True(program.WaitForGui(0x04, 0x01));
                program.SendGui(0x05);
                Assert.True(program.WaitForGui(0x04, 0x00));
                // The file is checked half a second after the 0x04, 0x00 reply, so a deletion that
                // lands just after the reply is still seen.
                Thread.Sleep(500);
                Assert.False(File.Exists(Path.Combine(program.Folder, "PlayArea.xml")));

                program.SendGui(0x03);
                Assert.True(program.WaitForGui(0x03, 0x03));
            }
        }

        [Fact]
        public void Mode_commands_switch_the_mode_on_the_ui_thread()
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.StartOnWall("kinect");

                foreach (byte mode in new byte[] { 0x02, 0x05, 0x01 })
                {
                    program.SendGui(0x0c, mode);
                    // The pause lets the mode switch land before 0x0d asks for it. The modes end
                    // on 1, the mode the first test finds after a start.
                    Thread.Sleep(500);
                    program.SendGui(0x0d);
                    Assert.True(program.WaitForGui(0x05, mode));
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void The_program_goes_on_idle_when_the_control_gui_closes_or_resets_its_connection(bool reset)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.Start(null);
                // With no sensor, the program opens with the 0x01 message, so it is up before the
                // GUI connection goes.
                Assert.True(program.WaitForGui(0x01));

                program.CloseGui(reset);
                Thread.Sleep(1000);
                Assert.False(program.HasExited);
                TimeSpan used = program.ProcessorTime;
                Thread.Sleep(2000);

                // The program may use less than one second of processor time over two seconds of
                // waiting; a loop spinning on the lost connection would use close to all of it on
                // one core.
                Assert.True(program.ProcessorTime - used < TimeSpan.FromSeconds(1));
            }
        }
    }
}
