/// <summary>
/// Process-wide static flag saying whether the loading screen is visible.
/// </summary>
public static class LoadingScreen
{
    public static bool Visible { get; set; }
}
