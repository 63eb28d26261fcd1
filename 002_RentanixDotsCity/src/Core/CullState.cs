namespace Rentanix.DotsCity.Core
{
    public enum CullState
    {
        None,
        Uninitialized,
        Culled,
        CloseToCamera,
        PreInitInCamera,
        InViewOfCamera,
        Visible,
    }
}
