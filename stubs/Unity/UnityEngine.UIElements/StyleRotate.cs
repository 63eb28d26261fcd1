// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct StyleRotate
    {
        private readonly Rotate rotateValue;

        public StyleRotate(Rotate v) : this(v, StyleKeyword.Undefined)
        {
        }

        internal StyleRotate(Rotate v, StyleKeyword keyword)
        {
            rotateValue = v;
            this.keyword = keyword;
        }

        public StyleKeyword keyword { get; }
        /// <summary>
        /// Read-only here; Unity's value also has a setter.
        /// </summary>
        public Rotate value => keyword == StyleKeyword.Undefined ? rotateValue : default;

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }
}
