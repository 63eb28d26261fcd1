/*
 * Authoring component that calls the inherited InitEntity with false when Unity runs Start.
 */
namespace Rentanix.DotsCity.Core
{
    [UnityEngine.DisallowMultipleComponent]
    public class RuntimeEntityAuthoring : RuntimeEntityAuthoringBase
    {
        protected virtual void Start()
        {
            InitEntity(false);
        }
    }
}
