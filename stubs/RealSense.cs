// Stand-in for the Intel RealSense SDK (Intel.RealSense), which this machine cannot have: a device.
// One device is listed when SENSOR_STUB=realsense; the program only detects it.
using System;
using SensorStubs;

namespace Intel.RealSense
{
    public class Context : IDisposable
    {
        public DeviceList QueryDevices()
        {
            return new DeviceList(StubFrames.Connected("realsense") ? 1 : 0);
        }

        public void Dispose()
        {
        }
    }

    public class DeviceList
    {
        internal DeviceList(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }
}
