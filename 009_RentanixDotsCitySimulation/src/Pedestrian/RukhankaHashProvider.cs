/*
 * Declares a DefaultHashProvider subclass with no members of its own, so it behaves exactly like
 * its base.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class RukhankaHashProvider : DefaultHashProvider
    {
      
    }
}
