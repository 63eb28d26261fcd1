namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Which cull state tags an entity carries: Hide adds the pre-init tag, for entities that are
    /// shown only once they come into the pre-init range.
    /// </summary>
    public enum CullStateList
    {
        Default,
        Hide,
    }
}
