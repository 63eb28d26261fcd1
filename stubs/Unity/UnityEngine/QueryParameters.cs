// Stand-in for UnityEngine.QueryParameters (Unity engine): the layer filter of a batched physics query.
namespace UnityEngine
{
    public struct QueryParameters
    {
        public int layerMask;
    }
}
