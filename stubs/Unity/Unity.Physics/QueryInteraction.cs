// Stand-in for Unity.Physics (Unity engine): just what this project calls.
namespace Unity.Physics
{
    /// <summary>No collider of the stand-in is a trigger, so both values find the same colliders.</summary>
    public enum QueryInteraction
    {
        Default,
        IgnoreTriggers,
    }
}
