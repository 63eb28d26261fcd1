// Stand-in for Unity.Collections (Unity engine): just what this project calls.
namespace Unity.Collections
{
    public enum Allocator
    {
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }
}
