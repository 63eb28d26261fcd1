// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only a texture, unlike Unity's, which also holds sprites.
    /// </summary>
    public struct Background
    {
        private Texture2D texture;

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };

        public static bool operator ==(Background a, Background b) => a.texture == b.texture;

        public static bool operator !=(Background a, Background b) => !(a == b);

        public override bool Equals(object obj) => obj is Background b && this == b;

        public override int GetHashCode() => texture == null ? 0 : texture.GetHashCode();
    }
}
