/*
 * Contract that exposes the number of pedestrian skins as a read-only count.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public interface IPedestrianSkinInfoProvider
    {
        int SkinCount { get; }
    }
}
