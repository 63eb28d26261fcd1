// Stand-in for UnityEngine.QueryTriggerInteraction (Unity engine): just what this project calls.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }
}
