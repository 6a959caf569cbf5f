/*
 * Checks that the program ends quietly. A closed window must end the process within ten seconds
 * with no exception on its error output, and closing with no sensor must stop the blob listener.
 */
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    public class ShutdownTests
    {
        [Theory]
        [InlineData("kinect")]
        [InlineData("astra")]
        public void Closing_the_window_ends_the_process_without_an_exception(string sensor)
        {
            using (ProgramRun program = new ProgramRun())
            {
                program.Start(sensor);

                program.CloseWindow();

                Assert.True(program.WaitForExit(10000));
                Assert.DoesNotContain("Exception", program.Errors);
            }
        }

        /// <summary>
        /// What OnApplicationClose does, with no sensor connected.
        /// </summary>
        [Fact]
        public void Closing_without_a_sensor_returns_with_the_blob_listener_stopped()
        {
            SensorManager sensor = new SensorManager();
            DataOutput output = new DataOutput();
            // One client connects and leaves first, so the listener has served a connection before
            // it is closed.
            ProgramRun.Connect(Settings.TCPOUTPUTPORT).Close();

            sensor.Dispose();
            // Close runs on its own thread, so a hang shows as a failed five-second Join instead
            // of a stuck test.
            Thread closing = new Thread(output.Close);
            closing.Start();
            Assert.True(closing.Join(5000));

            // Once closed, the port must refuse new connections.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", Settings.TCPOUTPUTPORT));
        }
    }
}
