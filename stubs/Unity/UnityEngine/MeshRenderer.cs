// Stand-in for UnityEngine.MeshRenderer (Unity engine): a renderer whose bounds come from Renderer.localBounds.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
