/*
 * Caches lane-pair search results in a least-recently-used cache and builds the 64-bit keys for
 * it. The key builder mixes a start lane point and its end options with FNV-1a-style
 * xor-and-multiply steps. Positions are rounded to thousandths, and the ends are sorted, so their
 * order does not change the key. The cache keeps a dictionary and a recency list in step. Entries
 * stored as unsuccessful take up space but always read back as misses.
 */
using System.Collections.Generic;
using Unity.Mathematics;

namespace Rentanix.DotsCity.ThirdParty.DormeLin
{
    public sealed class BestLanePairCache
    {
        /// <summary>
        /// The constructor raises any capacity below 32 to 32, so a capacity of 10 gives 32.
        /// </summary>
        private readonly int _cap;
        /// <summary>
        /// Each key maps to its entry and its own node in _lru, so moving or removing it needs no
        /// list search.
        /// </summary>
        private readonly Dictionary<ulong, (Entry e, LinkedListNode<ulong> node)> _map;
        /// <summary>
        /// The front holds the most recently touched key, and the back is the next to be evicted.
        /// </summary>
        private readonly LinkedList<ulong> _lru;

        public BestLanePairCache(int capacity = 512)
        {
            _cap = math.max(32, capacity);
            _map = new Dictionary<ulong, (Entry, LinkedListNode<ulong>)>(_cap);
            _lru = new LinkedList<ulong>();
        }

        public bool TryGet(ulong key, out LanePoint bestEnd, out float midCost, out float endDist)
        {
            // An entry with Success false counts as a miss and is not moved to the front.
            if (_map.TryGetValue(key, out var pair) && pair.e.Success)
            {
                _lru.Remove(pair.node);
                _lru.AddFirst(pair.node);
                bestEnd = pair.e.BestEnd;
                midCost = pair.e.MidCost;
                endDist = pair.e.EndDist;
                return true;
            }
            bestEnd = null;
            midCost = 0f;
            endDist = 0f;
            return false;
        }

        public void Put(ulong key, LanePoint bestEnd, float midCost, float endDist, bool success)
        {
            var e = new Entry
            {
                BestEnd = bestEnd,
                MidCost = midCost,
                EndDist = endDist,
                Success = success
            };

            // Overwriting a key replaces its node at the front and evicts nothing, since the count
            // does not grow.
            if (_map.TryGetValue(key, out var existing))
            {
                _lru.Remove(existing.node);
                var newN = _lru.AddFirst(key);
                _map[key] = (e, newN);
                return;
            }

            // Evicting the least recently touched key first keeps the count at or below _cap.
            if (_map.Count >= _cap)
            {
                var last = _lru.Last;
                if (last != null)
                {
                    _map.Remove(last.Value);
                    _lru.RemoveLast();
                }
            }

            var node = _lru.AddFirst(key);
            _map[key] = (e, node);
        }

        public void Clear()
        {
            _map.Clear();
            _lru.Clear();
        }

        private struct Entry
        {
            public LanePoint BestEnd;
            public float MidCost;
            public float EndDist;
            public bool Success;
        }
    }

    internal static class BestLanePairKey
    {
        private const ulong FNV_OFFSET = 1469598103934665603UL;
        private const ulong FNV_PRIME = 1099511628211UL;

        private static ulong H(ulong h, ulong v)
        {
            h ^= v;
            h *= FNV_PRIME;
            return h;
        }

        /// <summary>
        /// Casting to uint stops a negative int from sign-extending into the upper 32 bits.
        /// </summary>
        private static ulong HI(ulong h, int v) => H(h, (uint)v);

        /// <summary>
        /// Rounds to thousandths, so 1.2346 gives 1235 and tiny float differences share a key.
        /// </summary>
        private static int Qmm(float v) => (int)math.round(v * 1000f);

        public static ulong Make(LanePoint start, List<LanePoint> endOptions)
        {
            ulong h = FNV_OFFSET;
            h = HI(h, start.GlobalPathIndex);
            h = HI(h, start.LocalWaypointIndex);
            h = HI(h, Qmm(start.Position.x));
            h = HI(h, Qmm(start.Position.z));

            var ends = new List<(int, int, int, int)>(endOptions.Count);
            for (int k = 0; k < endOptions.Count; k++)
            {
                var e = endOptions[k];
                ends.Add((e.GlobalPathIndex, e.LocalWaypointIndex, Qmm(e.Position.x), Qmm(e.Position.z)));
            }
            // Sorting makes the key independent of endOptions order, but duplicate ends are kept
            // and still change the hash.
            ends.Sort((a, b) =>
            {
                int r = a.Item1.CompareTo(b.Item1);
                if (r != 0) return r;
                r = a.Item2.CompareTo(b.Item2);
                if (r != 0) return r;
                r = a.Item3.CompareTo(b.Item3);
                if (r != 0) return r;
                return a.Item4.CompareTo(b.Item4);
            });

            for (int k = 0; k < ends.Count; k++)
            {
                h = HI(h, ends[k].Item1);
                h = HI(h, ends[k].Item2);
                h = HI(h, ends[k].Item3);
                h = HI(h, ends[k].Item4);
            }
            return h;
        }
    }
}
