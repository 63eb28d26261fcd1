/*
 * Contract for mapping an animation name string to an integer hash.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public interface IAnimationHashProvider
    {
        int GetHash(string name);
    }
}
