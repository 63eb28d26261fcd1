// Stand-in for UnityEngine.WaitForFixedUpdate (Unity engine): resumes after the next FixedUpdate round.
namespace UnityEngine
{
    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }
}
