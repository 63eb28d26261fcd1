// Stand-in for UnityEngine.ParticleSystem (Unity engine): referenced by authoring data only; nothing is simulated.
namespace UnityEngine
{
    public sealed class ParticleSystem : Component
    {
    }
}
