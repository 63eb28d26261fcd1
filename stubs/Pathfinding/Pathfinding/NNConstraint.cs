// Stand-in for NNConstraint (A* Pathfinding Project): which graphs a path request may use.
namespace Pathfinding
{
    public class NNConstraint
    {
        public GraphMask graphMask = GraphMask.everything;
    }
}
