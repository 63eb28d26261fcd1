// Stand-in for UnityEngine.Profiling (Unity engine): the project imports the namespace and calls nothing in it.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}
