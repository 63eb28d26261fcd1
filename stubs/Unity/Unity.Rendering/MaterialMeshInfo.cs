// Stand-in for Unity.Rendering (Entities Graphics): just what this project calls. Nothing is drawn.
using Unity.Entities;

namespace Unity.Rendering
{
    /// <summary>The entity's mesh and material; disabled, Entities Graphics leaves the entity undrawn.</summary>
    public struct MaterialMeshInfo : IComponentData, IEnableableComponent
    {
    }
}
