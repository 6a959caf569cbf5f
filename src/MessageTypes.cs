/*
 * Severity levels sent with feedback messages, such as missing-sensor errors.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    public enum MessageTypes
    {
        ERROR, WARNING, INFO
    }
}
