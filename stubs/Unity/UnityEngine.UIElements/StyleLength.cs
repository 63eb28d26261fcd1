// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct StyleLength
    {
        internal StyleLength(Length value, StyleKeyword keyword)
        {
            this.value = value;
            this.keyword = keyword;
        }

        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v), StyleKeyword.Undefined);
    }
}
