/*
 * Starts the program with no sensor, or with one no stub serves, and expects the no-sensor GUI
 * message, a default Settings.xml and a process still running.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    public class StartTests
    {
        [Theory]
        [InlineData(null)]
        [InlineData("realsense")]
        public void Start_without_a_readable_sensor_reports_it_and_writes_default_settings(string sensor)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.Start(sensor);

                string message = "No Sensor Found, please reboot the system.";
                // The length goes in one byte after 0x01: these 42 characters fit, but a text over
                // 255 would wrap in the cast.
                Assert.True(program.WaitForGui(new byte[] { 0x01, (byte)message.Length }.Concat(Encoding.ASCII.GetBytes(message)).ToArray()));
                string settings = File.ReadAllText(Path.Combine(program.Folder, "Settings.xml"));
                Assert.Contains("<NoiseThreshold>27</NoiseThreshold>", settings);
                Assert.Contains("<TcpOutputPort>3000</TcpOutputPort>", settings);
                Assert.False(program.HasExited);
            }
        }
    }
}
