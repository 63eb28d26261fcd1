// Stand-in for UnityEngine.ScreenCapture (Unity engine): the screen is never drawn, so a capture is a blank screen-sized image.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }
}
