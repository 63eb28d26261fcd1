// Stand-in for Unity.Physics.GraphicsIntegration (Unity engine): just what this project calls. Nothing is drawn, so nothing is smoothed.
using Unity.Entities;

namespace Unity.Physics.GraphicsIntegration
{
    public struct PhysicsGraphicalSmoothing : IComponentData
    {
        public PhysicsVelocity CurrentVelocity;
    }
}
