/*
 * Streams frames as PNG images over TCP on port 2247 to one viewer at a time; each new connection
 * replaces and closes the previous one. SendFrame skips frames while a send is pending, and
 * DoneSending or a new connection clears the _Sending flag.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Drawing;
using System;

namespace InteractiveSurfaceDetectionSoftware
{
    class ViewOutput
    {
        private TcpClient _OutputSocket;
        private readonly TcpListener _Listner = new TcpListener(IPAddress.Any, 2247);

        /// <summary>
        /// Volatile so the frame thread sees a clear made by the callback threads.
        /// </summary>
        private volatile bool _Sending = false;
        private object _SafetLock = new object();

        public ViewOutput()
        {
            _Listner.Start();
            _Listner.BeginAcceptTcpClient(IncomingConnection, _Listner);
        }

        private void IncomingConnection(IAsyncResult ar)
        {
            // The new client takes over before the old one closes. Resetting the flag keeps a send
            // left pending on the closed socket from holding back frames.
            TcpClient previous = _OutputSocket;
            _OutputSocket = _Listner.EndAcceptTcpClient(ar);
            previous?.Close();
            lock (_SafetLock)
            {
                _Sending = false;
            }
            // Re-arming after each connection lets later viewers still replace this one.
            _Listner.BeginAcceptTcpClient(IncomingConnection, _Listner);
        }

        public void SendFrame(Bitmap frame, bool flipped)
        {
            if (_OutputSocket != null)
            {
                if (_OutputSocket.Connected)
                {
                    if (!_Sending)
                    {
                        //rotate the view if specified
                        if(flipped)
                        {
                            // Rotates the caller's bitmap in place.
                            frame.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        }

                        //encode the view as png
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            frame.Save(ms, System.Drawing.Imaging.ImageFormat.Png);

                            // Layout: the PNG length as an 8-byte long in machine byte order, then
                            // the PNG bytes. A 5,000-byte image goes out as 5,008 bytes.
                            List<byte> buffer = new List<byte>();

                            //add the length to the buffer
                            buffer.AddRange(BitConverter.GetBytes(ms.Length));

                            //add ms to buffer
                            buffer.AddRange(ms.ToArray());
                            try
                            {
                                lock (_SafetLock)
                                {
                                    _Sending = true;
                                }
                                // The socket goes with the send, so that it ends there when a new viewer has
                                // replaced this one meanwhile.
                                Socket socket = _OutputSocket.Client;
                                // The flag stays set until DoneSending runs, so frames arriving
                                // meanwhile are dropped rather than queued.
                                socket.BeginSend(buffer.ToArray(), 0, buffer.Count, SocketFlags.None, DoneSending, socket);
                            }
                            catch (SocketException)
                            {
                                lock (_SafetLock)
                                {
                                    _Sending = false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    lock (_SafetLock)
                    {
                        _Sending = false;
                    }
                }
            }
        }

        /// <summary>
        /// Errors, including a socket closed by a newer viewer, are ignored, and the flag is
        /// cleared in every case.
        /// </summary>
        private void DoneSending(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
                // The viewer was replaced, and its socket closed, while this send was pending.
            }

            lock (_SafetLock)
            {
                _Sending = false;
            }
        }
    }
}
