/*
 * Lists the application modes; in DEBUG_DEPTH, depth frames become coloured images.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    public enum ApplicationState
    {
        MAIN, DEBUG_BLOB, DEBUG_DETECT, DEBUG_DEPTH, CALLIBRATE
    }
}
