namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// How entity prefabs get their runtime components: by the internal baker, at run time, or in the subscene baking.
    /// </summary>
    public enum EntityBakingType
    {
        UseInternalBaker,
        Runtime,
        SubSceneBaking,
    }
}
