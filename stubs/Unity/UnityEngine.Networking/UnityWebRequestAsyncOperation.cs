// Stand-in for UnityEngine.Networking (Unity engine): a coroutine waits on a sent request until it is done.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}
