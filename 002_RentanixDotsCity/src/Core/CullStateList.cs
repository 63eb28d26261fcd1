namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Which cull-state tags an entity carries: Hide adds the pre-init tag for entities that stay
    /// hidden until they are pre-initialized in view.
    /// </summary>
    public enum CullStateList
    {
        Default,
        Hide,
    }
}
