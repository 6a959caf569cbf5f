/*
 * Selects which stream StartReading starts on the reader: depth or colour.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    enum ReadableDataTypes
    {
        DEPTH, COLOUR
    }
}
