// Stand-in for Unity.Physics (Unity engine): just what this project calls.
namespace Unity.Physics
{
    public enum SimulationType
    {
        NoPhysics,
        UnityPhysics,
    }
}
