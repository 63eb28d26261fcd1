// Stand-in for PathRequestSettings (A* Pathfinding Project): an agent's settings for its path requests.
namespace Pathfinding
{
    public struct PathRequestSettings
    {
        public GraphMask graphMask;
    }
}
