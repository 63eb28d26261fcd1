// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct StyleBackground
    {
        private readonly Background background;

        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v), StyleKeyword.Undefined)
        {
        }

        internal StyleBackground(Background v, StyleKeyword keyword)
        {
            background = v;
            this.keyword = keyword;
        }

        public StyleKeyword keyword { get; }
        /// <summary>
        /// Read-only here; Unity's value also has a setter.
        /// </summary>
        public Background value => keyword == StyleKeyword.Undefined ? background : default;
    }
}
