// Stand-in for UnityEngine.AsyncOperation (Unity engine): a coroutine waits on it until isDone.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;

        public bool isDone
        {
            get => _isDone;
            protected internal set => _isDone = value;
        }
    }
}
