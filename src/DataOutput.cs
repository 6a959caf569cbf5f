/*
 * Serves blob data to TCP clients. A background thread accepts connections on
 * Settings.TCPOUTPUTPORT and adds them to `_Clients`, which is locked for each add and send.
 * SendBlobData drops clients whose connection has failed and sends each remaining one a "BDT"
 * packet of normalized blob records asynchronously. Close stops the listener, waits for the accept
 * thread and closes the clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

namespace InteractiveSurfaceDetectionSoftware
{
    class DataOutput
    {
        private TcpListener _Listner;
        private List<TcpClient> _Clients;
        Thread ListningThread;

        public DataOutput()
        {
            _Clients = new List<TcpClient>();
            
            _Listner = new TcpListener(IPAddress.Any, Settings.TCPOUTPUTPORT);
            ListningThread = new Thread(ListenForConnections);
            ListningThread.IsBackground = true;
            ListningThread.Start();
        }

        private void ListenForConnections()
        {
            while(true)
            {
                _Listner.Start();
                TcpClient client;
                try
                {
                    client = _Listner.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // Close stops the listener, which ends the wait for a client and this thread.
                    return;
                }
                lock (_Clients)
                {
                    _Clients.Add(client);
                }                
            }
        }

        /// <summary>
        /// Shared by all instances. It is set false when a send begins and true when that send's
        /// callback finishes or the send throws. While it is false, SendBlobData sends to no
        /// client.
        /// </summary>
        private static bool _SendDone = true;

        public void SendBlobData(List<Blob> blobs)
        {

            lock(_Clients)
            {
                // Clients whose connection has failed are closed and dropped.
                foreach (TcpClient client in _Clients.Where(client => !client.Connected).ToList())
                {
                    client.Close();
                    _Clients.Remove(client);
                }
                foreach(TcpClient client in _Clients)
                {
                    if (client.Connected && _SendDone)
                    {
                        try
                        {
                            List<byte> bytes = new List<byte>();
                            // Packet layout: the ASCII bytes "BDT", one count byte, then 20 bytes
                            // per blob. Each record holds an int ID and four floats for x, y,
                            // width and height, written by BitConverter in the machine's byte
                            // order.
                            bytes.AddRange(Encoding.ASCII.GetBytes("BDT"));

                            byte blobCount;
                            // At most 255 blobs fit the count byte, and blobs beyond that are not
                            // sent.
                            if (blobs.Count > 255)
                            {
                                blobCount = 255;
                            }
                            else
                            {
                                blobCount = (byte)blobs.Count;
                            }
                            bytes.Add(blobCount);


                            for (int i = 0; i < blobCount; i++)
                            {
                                float x, y;
                                // X and width are divided by DEPTHFRAMEHEIGHT/3*4, which is 640
                                // for 480, so X 320 becomes 0.5. A record whose x or y falls
                                // outside 0..1 is skipped.
                                x = ((float)blobs[i].X / (float)(Settings.DEPTHFRAMEHEIGHT / 3 * 4));

                                if (x > 1 || x < 0)
                                    continue;

                                y = ((float)blobs[i].Y / (float)(Settings.DEPTHFRAMEHEIGHT));

                                if (y > 1 || y < 0)
                                    continue;

                                bytes.AddRange(BitConverter.GetBytes(blobs[i].ID));
                                bytes.AddRange(BitConverter.GetBytes(x));
                                bytes.AddRange(BitConverter.GetBytes(y));
                                bytes.AddRange(BitConverter.GetBytes(((float)blobs[i].Width / (float)(Settings.DEPTHFRAMEHEIGHT / 3 * 4))));
                                bytes.AddRange(BitConverter.GetBytes(((float)blobs[i].Height / (float)(Settings.DEPTHFRAMEHEIGHT)) ));
                            }
                            // The count byte tells the records that follow, without the skipped ones.
                            bytes[3] = (byte)((bytes.Count - 4) / 20);
                            _SendDone = false;
                            // The client is passed as the state object so that SendCallback can
                            // call EndSend on its socket.
                            client.Client.BeginSend(bytes.ToArray(), 0, bytes.Count, SocketFlags.None, new AsyncCallback(SendCallback), client);
                        }
                        catch (Exception)
                        {
                            _SendDone = true;
                        }
                        
                    }

                }
                
            }
        }
        static void SendCallback(IAsyncResult ar)
        {
            try
            {
                ((TcpClient)ar.AsyncState).Client.EndSend(ar);
            }
            catch (Exception)
            {
                // A failed send leaves the client unconnected, so the next update drops it.
            }
            _SendDone = true;
        }

        /// <summary>
        /// Join returns once the accept thread has ended after the listener is stopped.
        /// </summary>
        public void Close()
        {
            _Listner.Stop();
            ListningThread.Join();
            foreach(TcpClient client in _Clients)
            {                
                client.Close();
            }
        }
    }
}
