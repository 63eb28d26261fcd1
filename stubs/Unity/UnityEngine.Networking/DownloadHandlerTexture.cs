// Stand-in for UnityEngine.Networking (Unity engine): the downloaded image as a texture of its size.
namespace UnityEngine.Networking
{
    public sealed class DownloadHandlerTexture
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var texture = new Texture2D(2, 2);
            texture.LoadImage(www.downloaded);
            return texture;
        }
    }
}
