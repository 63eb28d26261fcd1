/*
 * Kinds of sound playback, from one-shot to tracking and looping variants.
 */
namespace Rentanix.DotsCity.Simulation.Sound
{
    public enum SoundType
    {
        Default,
        OneShot,
        Tracking,
        TrackingVehicle,
        TrackingAndLoop,
    }
}
