using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Marks a baked node that merges into another one; DestroyNodeEditorSystem removes it at the
    /// end of baking.
    /// </summary>
    public struct DestroyNodeEditorTag : IComponentData
    {
    }
}
