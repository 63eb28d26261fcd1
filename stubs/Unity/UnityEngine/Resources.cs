// Stand-in for UnityEngine.Resources (Unity engine): just what this project calls.
namespace UnityEngine
{
    public static class Resources
    {
        // The live object with this id (GetInstanceID), or null once it is destroyed or if there never was one.
        public static Object EntityIdToObject(int entityId) => PlayerLoopHost.objects.TryGetValue(entityId, out var obj) && obj ? obj : null;
    }
}
