namespace Rentanix.DotsCity.Core
{
    public enum CullState
    {
        None,
        Culled,
        CloseToCamera,
        PreInitInCamera,
        InViewOfCamera,
        Visible,

        /// <summary>
        /// Not culled yet: like None, the first change clears every tag but the new state's.
        /// </summary>
        Uninitialized = None,
    }
}
