// Stand-in for Unity.Collections (Unity engine): just what this project calls.
namespace Unity.Collections
{
    public struct KVPair<TKey, TValue>
    {
        internal TKey key;
        internal TValue value;

        public TKey Key => key;

        public TValue Value => value;
    }
}
