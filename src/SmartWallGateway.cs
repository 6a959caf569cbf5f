/*
 * Starts a TCP connection to port 2238 on the local machine without waiting for it. Text is then
 * sent as UTF-8, but only once connected; messages sent earlier are silently dropped.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace InteractiveSurfaceDetectionSoftware
{
    class SmartWallGateway
    {

        private TcpClient _SmartWall;

        public void Start()
        {
            _SmartWall = new TcpClient();
            try
            {
                _SmartWall.BeginConnect("localhost",2238, null, _SmartWall);
            }
            catch (SocketException)
            {
                Console.WriteLine("Could not connect to smartwall");
            }
        }

        public void SendMessage(string message)
        {
            if (_SmartWall.Connected)
            {
                _SmartWall.Client.Send(Encoding.UTF8.GetBytes(message));
            }
        }
    }
}
