// Stand-in for UnityEngine.Texture2D (Unity engine): an image of a given size; nothing is drawn into it.
namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }
}
