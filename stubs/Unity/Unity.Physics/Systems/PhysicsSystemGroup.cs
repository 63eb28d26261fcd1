// Stand-in for Unity.Physics.Systems (Unity engine): just what this project calls.
using Unity.Entities;

namespace Unity.Physics.Systems
{
    /// <summary>One physics step per fixed step: build the world, simulate it, export it back to the entities.</summary>
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class PhysicsSystemGroup : ComponentSystemGroup
    {
    }
}
