// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
namespace UnityEngine.UIElements
{
    public struct StyleEnum<T> where T : struct
    {
        private readonly T enumValue;

        public StyleEnum(T v) : this(v, StyleKeyword.Undefined)
        {
        }

        internal StyleEnum(T v, StyleKeyword keyword)
        {
            enumValue = v;
            this.keyword = keyword;
        }

        public StyleKeyword keyword { get; }
        /// <summary>
        /// Read-only here; Unity's value also has a setter.
        /// </summary>
        public T value => keyword == StyleKeyword.Undefined ? enumValue : default;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }
}
