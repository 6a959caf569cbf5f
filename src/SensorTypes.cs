/*
 * Identifies which of the supported depth sensors the manager connected to.
 */
namespace InteractiveSurfaceDetectionSoftware
{
    public enum SensorTypes
    {
        KINECTv2, REALSENSE_D415, ASTRA_PRO
    }
}
