/*
 * Holds a graph as read-only native arrays (Offsets, Adj, SegLen, EdgeWeights) plus a node count.
 * Dispose frees whichever arrays exist.
 */
using Unity.Collections;

namespace DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin
{
    public struct GraphView
    {
        [ReadOnly] public NativeArray<int> Offsets;
        [ReadOnly] public NativeArray<int> Adj;
        [ReadOnly] public NativeArray<float> SegLen;
        [ReadOnly] public NativeArray<float> EdgeWeights;
        public int NodeCount;

        /// <summary>
        /// Reports ready only when NodeCount is positive and three of the arrays exist; EdgeWeights
        /// is not checked. After Dispose, NodeCount is 0, so this reads false.
        /// </summary>
        public bool IsCreated => Offsets.IsCreated && Adj.IsCreated && SegLen.IsCreated && NodeCount > 0;

        public void Dispose()
        {
            if (Offsets.IsCreated) Offsets.Dispose();
            if (Adj.IsCreated) Adj.Dispose();
            if (SegLen.IsCreated) SegLen.Dispose();
            if (EdgeWeights.IsCreated) EdgeWeights.Dispose();
            NodeCount = 0;
        }
    }
}
