/*
 * Links the program to a separate GUI process through one TCP client connected to a fixed port on
 * the local machine. Outgoing messages are short byte arrays whose first byte names the kind, with
 * 0x03 marking a reply to a command, and every one goes through SendData, which keeps at most one
 * send pending and queues the rest. Connected and DoneSending drain that queue, under a lock on
 * the queue that also guards the sending flag. RecieveMessage decodes each read by its first byte,
 * acting through the controller singleton or Settings, and re-arms itself until a read returns
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

using System.Net.Sockets;

namespace InteractiveSurfaceDetectionSoftware
{
    class RemoteController
    {
        /// <summary>
        /// Holds messages that cannot go out yet, oldest first; it is also the lock object for
        /// itself and the sending flag.
        /// </summary>
        private Queue<byte[]> MessageQueue;
        private TcpClient _RemoteController;
        /// <summary>
        /// True from BeginSend until DoneSending runs, so at most one send is pending on the
        /// socket.
        /// </summary>
        private bool sending = false;

        public RemoteController()
        {
            MessageQueue = new Queue<byte[]>();

            _RemoteController = new TcpClient();

            // The connect is asynchronous, so SendData calls made before it completes see
            // Connected as false and queue their data.
            _RemoteController.BeginConnect("127.0.0.1", 2236, new AsyncCallback(Connected), _RemoteController);
        }

        private void Connected(IAsyncResult result)
        {
            try
            {
                _RemoteController.EndConnect(result);
                // Messages queued before the connection was made go out now.
                lock (MessageQueue)
                {
                    // Only one message is dequeued here; DoneSending then sends the rest one at a
                    // time as each send completes.
                    if (!sending && MessageQueue.Count > 0)
                    {
                        SendData(MessageQueue.Dequeue());
                    }
                }

                AsyncSocketStateContainer remoteState = new AsyncSocketStateContainer();
                // Starts the receive loop that RecieveMessage keeps re-arming; a SocketException
                // while connecting skips this, so nothing is read on this client.
                _RemoteController.Client.BeginReceive(remoteState.Buffer, 0, remoteState.Buffer.Length, SocketFlags.None, RecieveMessage, remoteState);
            }
            catch(SocketException)
            {

            }
            
        }

        public void SendCallibrated()
        {
            // Sends just the two bytes 03 03 with no payload.
            SendCommandFeedback(0x03, null);
        }

        private void SendData(byte[] data)
        {
            // One send is pending at a time. Queued messages are sent once the connection is made,
            // then from the DoneSending callback, after each send completes.
            lock (MessageQueue)
            {
                // With a send pending or the socket not connected, the data goes to the back of
                // the queue, so a message DoneSending has just dequeued lands behind any still
                // waiting if the socket has dropped.
                if(sending || !_RemoteController.Connected)
                {
                    MessageQueue.Enqueue(data);
                }
                else
                {
                    sending = true;
                    _RemoteController.Client.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(DoneSending), _RemoteController);
                }
            }
        }

        private void DoneSending(IAsyncResult result)
        {
            try
            {
                _RemoteController.Client.EndSend(result);
            }
            catch (SocketException)
            {
                // A failed send leaves the client unconnected, so later messages are queued.
            }
            lock (MessageQueue)
            {
                // Clearing the flag first lets SendData start the next BeginSend; the lock is
                // reentrant, so SendData taking it again here does not block.
                sending = false;
                if(MessageQueue.Count > 0)
                {
                    SendData(MessageQueue.Dequeue());
                }
            }
        }

        public void SendFeedback(string feedback, MessageTypes type)
        {
            // The length must fit the single length byte, so at most 255 characters are accepted
            // and longer text throws instead of being sent.
            if (feedback.Length < 256)
            {
                var tempList = new List<byte>();


                switch(type)
                {
                    case MessageTypes.WARNING:
                        tempList.Add(0x00);
                        break;
                    case MessageTypes.ERROR:
                        tempList.Add(0x01);
                        break;
                    case MessageTypes.INFO:
                        tempList.Add(0x02);
                        break;
                }

                // Layout is type code, length, then ASCII text: INFO with "Hi" gives 02 02 48 69.
                tempList.Add((byte)(feedback.Length));

                tempList.AddRange(Encoding.ASCII.GetBytes(feedback));

                SendData(tempList.ToArray());
            }
            else
            {
                throw(new ArgumentException("Feedback message past 255 character limit"));
                //Problem bigger than 256 could corrupt data transfer when sent
            }
        }

        public void SendSettings(byte filter, byte minSize)
        {
            var tempList = new List<byte>();

            // Reply to filter request 0x04: 03 04, then the noise threshold and minimum size, in
            // the order RecieveMessage reads them for 0x02.
            tempList.Add(0x03);
            tempList.Add(0x04);
            tempList.Add(filter);
            tempList.Add(minSize);

            SendData(tempList.ToArray());
        }

        public void SendDistance(Int16 distance)
        {
            var tempList = new List<byte>();

            // Reply 03 06, then the distance as two bytes in BitConverter's host byte order,
            // matching the ToInt16 read in RecieveMessage.
            tempList.Add(0x03);
            tempList.Add(0x06);

            tempList.AddRange(BitConverter.GetBytes(distance));

            SendData(tempList.ToArray());
        }

        public void SendPlayArea(Point[] corners)
        {
            var tempList = new List<byte>();

            // After 03 01, each corner adds X and Y as 4-byte floats divided by the colour frame
            // size, so four corners make 34 bytes and a corner at half the width sends X as 0.5.
            tempList.Add(0x03);
            tempList.Add(0x01);

            foreach (Point p in corners)
            {
                tempList.AddRange(BitConverter.GetBytes((float)p.X / (float)Settings.COLOURFRAMEWIDTH));
                tempList.AddRange(BitConverter.GetBytes((float)p.Y / (float)Settings.COLOURFRAMEHEIGHT));
            }

            SendData(tempList.ToArray());
        }

        public void PlayAreaCallibrationStatus(byte AreaIsCallibrated)
        {
            var tempList = new List<byte>();

            // Two bytes: 04, then the 0x01 or 0x00 flag built by the controller.
            tempList.Add(0x04);
            tempList.Add(AreaIsCallibrated);

            SendData(tempList.ToArray());
        }

        public void SendCommandFeedback(byte feedbackTo, byte[] feedback)
        {
            var tempList = new List<byte>();

            // Same 0x03-prefixed reply shape as the methods above, with feedbackTo as the second
            // byte; a null payload sends only those two bytes.
            tempList.Add(0x03);
            tempList.Add(feedbackTo);

            if(feedback != null)
            {
                tempList.AddRange(feedback);
            }

            SendData(tempList.ToArray());
        }

        public void SendHighOffset(Int16 offset)
        {
            var tempList = new List<byte>();

            // Same layout as SendDistance under subcode 09, answering requests 0x09 and 0x0a.
            tempList.Add(0x03);
            tempList.Add(0x09);

            tempList.AddRange(BitConverter.GetBytes(offset));

            SendData(tempList.ToArray());
        }

        public void SendAppMode()
        {
            var bytes = new List<byte>();
            // 05, then a mode code; the codes match those RecieveMessage accepts after 0x0c, with
            // CALLIBRATE as 05.
            bytes.Add(0x05);

            switch(InteractiveSurfaceController.Instance.AppState)
            {
                case ApplicationState.MAIN:
                    bytes.Add(0x01);
                    break;

                case ApplicationState.DEBUG_DETECT:
                    bytes.Add(0x02);
                    break;

                case ApplicationState.DEBUG_DEPTH:
                    bytes.Add(0x03);
                    break;

                case ApplicationState.DEBUG_BLOB:
                    bytes.Add(0x04);
                    break;

                case ApplicationState.CALLIBRATE:
                    bytes.Add(0x05);
                    break;
            }

            SendData(bytes.ToArray());
        }

        private void RecieveMessage(IAsyncResult result)
        {
            AsyncSocketStateContainer state = (AsyncSocketStateContainer)result.AsyncState;
            int bytesRead = 0;
            try
            {
                bytesRead = _RemoteController.Client.EndReceive(result);
            }
            catch (SocketException)
            {
                // A reset connection is taken as a closed one.
            }

            // A zero-byte read, from a closed connection, skips handling, and no receive is
            // re-armed below.
            if(bytesRead > 0)
            {

                // Each completed read is handled as one message starting at byte 0; the first byte
                // picks the handler and the rest is read at fixed offsets.
                switch (state.Buffer[0]) //Message Type
                {
                    case 0x00: //Callibration PlayArea Recieved
                        // Four normalized float pairs at offsets 1 to 29 are scaled back to colour
                        // pixels, so X of 0.25 with width W gives W/4, and fed one by one to
                        // NewCallibrationPoint, which builds the play area once it holds four
                        // corners; this runs on the socket callback's thread, unlike the mode
                        // changes below.
                        InteractiveSurfaceController.Instance.NewCallibrationPoint(new System.Drawing.Point((short)(BitConverter.ToSingle(state.Buffer, 1) * (float)Settings.COLOURFRAMEWIDTH), (short)(BitConverter.ToSingle(state.Buffer, 5) * (float)Settings.COLOURFRAMEHEIGHT)));
                        InteractiveSurfaceController.Instance.NewCallibrationPoint(new System.Drawing.Point((short)(BitConverter.ToSingle(state.Buffer, 9) * (float)Settings.COLOURFRAMEWIDTH), (short)(BitConverter.ToSingle(state.Buffer, 13) * (float)Settings.COLOURFRAMEHEIGHT)));
                        InteractiveSurfaceController.Instance.NewCallibrationPoint(new System.Drawing.Point((short)(BitConverter.ToSingle(state.Buffer, 17) * (float)Settings.COLOURFRAMEWIDTH), (short)(BitConverter.ToSingle(state.Buffer, 21) * (float)Settings.COLOURFRAMEHEIGHT)));
                        InteractiveSurfaceController.Instance.NewCallibrationPoint(new System.Drawing.Point((short)(BitConverter.ToSingle(state.Buffer, 25) * (float)Settings.COLOURFRAMEWIDTH), (short)(BitConverter.ToSingle(state.Buffer, 29) * (float)Settings.COLOURFRAMEHEIGHT)));
                        break;

                    case 0x01: //GUI Requesting PlayArea Point Data
                        SendPlayArea(InteractiveSurfaceController.Instance.GetPlayAreaCorners());
                        break;

                    case 0x02: //GUI Sent Filter Data
                        // Sets both filter values at once; case 0x0b below sets only the minimum
                        // size.
                        Settings.NOISETHRESHOLD = state.Buffer[1];
                        Settings.MINIMALOBJECTSIZE = state.Buffer[2];
                        break;

                    case 0x03: //GUI Sent Clear Baseline Request
                        InteractiveSurfaceController.Instance.ClearBaseDepth();
                        break;

                    case 0x04: //GUI Requesting Filter Info
                        SendSettings(Settings.NOISETHRESHOLD, Settings.MINIMALOBJECTSIZE);
                        break;

                    case 0x05: //GUI Requesting PlayArea Clean
                        InteractiveSurfaceController.Instance.CleanPlayArea();
                        break;

                    case 0x06: //GUI Requesting Distance from wall
                        SendDistance(Settings.DETECTIONRANGEFROMWALL);
                        break;

                    case 0x07: //GUI Set distance from wall
                        // Stores the value, then echoes it back, so the GUI sees what was kept;
                        // 0x0a does the same for the offset.
                        Settings.DETECTIONRANGEFROMWALL = BitConverter.ToInt16(state.Buffer, 1);
                        SendDistance(Settings.DETECTIONRANGEFROMWALL);
                        break;

                    case 0x08: //GUI Requesting play area callibration data
                        InteractiveSurfaceController.Instance.PlayAreaCallibrationStatus();
                        break;

                    case 0x09: //GUI Requesting high offset
                        SendHighOffset(Settings.HIGHTOFFSET);
                        break;

                    case 0x0a: //GUI Setting High Offset
                        Settings.HIGHTOFFSET = BitConverter.ToInt16(state.Buffer, 1);
                        SendHighOffset(Settings.HIGHTOFFSET);
                        break;

                    case 0x0b: //GUI Setting the Minimal Object Size
                        Settings.MINIMALOBJECTSIZE = state.Buffer[1];
                        break;

                    case 0x0c: //GUI Setting App Mode
                        switch(state.Buffer[1])
                        {
                            case 0x01:
                                // Mode changes run on the dispatcher captured in Start, and Invoke
                                // blocks this callback until each finishes; the parameterless
                                // overloads are bound, so showGUI is false.
                                InteractiveSurfaceController.MainThread.Invoke(new Action(InteractiveSurfaceController.Instance.ReturnToNormalMode));
                                break;

                            case 0x02:
                                InteractiveSurfaceController.MainThread.Invoke(new Action(InteractiveSurfaceController.Instance.SetDebugDetect));
                                break;

                            case 0x03:
                                InteractiveSurfaceController.MainThread.Invoke(new Action(InteractiveSurfaceController.Instance.SetDebugDepth));
                                break;

                            case 0x04:
                                InteractiveSurfaceController.MainThread.Invoke(new Action(InteractiveSurfaceController.Instance.SetDebugBlob));
                                break;
                            case 0x05:
                                // The bool result is discarded; with no base depth the mode stays
                                // unchanged and nothing is sent back.
                                InteractiveSurfaceController.MainThread.Invoke(new Func<bool>(InteractiveSurfaceController.Instance.ForceCallibrationMode));
                                break;
                        }
                        break;

                    case 0x0d:
                        SendAppMode();
                        break;
                }
            }

            if (bytesRead == 0) return;

            AsyncSocketStateContainer newState = new AsyncSocketStateContainer();
            try
            {
                // A SocketException here is swallowed, which ends the receive loop.
                _RemoteController.Client.BeginReceive(newState.Buffer, 0, newState.Buffer.Length, SocketFlags.None, RecieveMessage, newState);
            }
            catch(SocketException)
            {

            }
        }
    }
}
