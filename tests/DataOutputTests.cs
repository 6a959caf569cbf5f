using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace InteractiveSurfaceDetectionSoftware
{
    public class DataOutputTests
    {
        [Fact]
        public void Blob_message_counts_only_the_records_it_holds()
        {
            DataOutput output = new DataOutput();
            using (TcpClient client = ProgramRun.Connect(Settings.TCPOUTPUTPORT))
            {
                // The middle blob's centre lies left of the play area, so it gets no record.
                List<Blob> blobs = new List<Blob> { BlobAt(1, 10), BlobAt(2, -50), BlobAt(3, 100) };
                // The listener adds the client on its own thread, so the first sends may find none.
                for (int i = 0; i < 50 && client.Available == 0; i++)
                {
                    output.SendBlobData(blobs);
                    Thread.Sleep(100);
                }

                byte[] message = new byte[256];
                int read = client.Client.Receive(message);

                Assert.Equal(2, message[3]);
                Assert.Equal(4 + 2 * 20, read);
            }
            output.Close();
        }

        private static Blob BlobAt(int id, int x)
        {
            Blob blob = new Blob(id);
            typeof(Blob).GetField("_BoundingBox", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(blob, new Rectangle(x, 10, 4, 4));
            return blob;
        }
    }
}
