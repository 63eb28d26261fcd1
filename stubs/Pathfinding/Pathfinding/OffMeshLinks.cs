// Stand-in for OffMeshLinks (A* Pathfinding Project): only its link direction, used by GraphNode.Connect.
namespace Pathfinding
{
    public class OffMeshLinks
    {
        public enum Directionality
        {
            OneWay,
            TwoWay,
        }
    }
}
