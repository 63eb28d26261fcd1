using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.PathRender.Components
{
    /// <summary>
    /// A vehicle whose route line RenderSelectedPathSystem draws while it has this tag.
    /// </summary>
    public struct ShowPathTag : IComponentData
    {
    }
}
