// Stand-in for Unity.Rendering (Entities Graphics): just what this project calls. Nothing is drawn.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Rendering
{
    /// <summary>The mesh bounds in the entity's own space.</summary>
    public struct RenderBounds : IComponentData
    {
        public AABB Value;
    }
}
