// Stand-in for UnityEngine.Rendering.GraphicsDeviceType (Unity engine): the stand-in has no graphics device.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
