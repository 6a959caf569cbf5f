/*
 * Common contract for sensor readers: frame events, per-stream start calls, calibration frames and
 * a Mapper built from base depth.
 */
using System;

namespace InteractiveSurfaceDetectionSoftware
{
    interface SensorReader : IDisposable
    {
        event NewDepthFrameHandler OnNewDepthFrame;
        event NewColourFrameHandler OnNewColourFrame;
        void Start();
        void StartReadingDepth();
        void StartReadingColour();
        Mapper GenerateMapper(ushort[] baseDepth);
        void CreateCallibrationFrame();
    }
}
