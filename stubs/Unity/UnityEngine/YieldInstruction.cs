// Stand-in for UnityEngine.YieldInstruction (Unity engine): base of the built-in yield instructions.
namespace UnityEngine
{
    public class YieldInstruction
    {
    }
}
