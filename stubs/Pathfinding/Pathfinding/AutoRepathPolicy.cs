// Stand-in for AutoRepathPolicy (A* Pathfinding Project): only its Mode, used by the ECS component of that name.
namespace Pathfinding
{
    public class AutoRepathPolicy
    {
        public enum Mode
        {
            Never,
        }
    }
}
