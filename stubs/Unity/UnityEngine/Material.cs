// Stand-in for UnityEngine.Material (Unity engine): an asset reference; nothing is drawn.
namespace UnityEngine
{
    public class Material : Object
    {
    }
}
