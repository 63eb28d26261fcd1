// Stand-in for UnityEngine.ParticleSystemRenderer (Unity engine): referenced by authoring data only; nothing is drawn.
namespace UnityEngine
{
    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
