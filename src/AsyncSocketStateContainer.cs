/*
 * Holds a fixed 64-byte buffer, one per instance, as socket state.
 */
using System.Net.Sockets;

namespace InteractiveSurfaceDetectionSoftware
{
    class AsyncSocketStateContainer
    {
        public const int BufferSize = 64;
        public byte[] Buffer = new byte[BufferSize];
    }
}
