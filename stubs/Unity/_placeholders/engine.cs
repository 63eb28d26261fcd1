// Placeholder for types owned by other helpers (never merged).
namespace Unity.Jobs
{
    public struct JobHandle
    {
    }
}
