/*
 * A generic point quadtree that stores (position, value) pairs inside a Rect and splits a full
 * node into four equal child quadrants. Insert fills a node's own list up to its capacity, then
 * sends further points to the child whose Rect contains them, creating the children on the first
 * overflow and pushing the node's existing points down. Query, GetAllData and Remove walk the tree
 * recursively from the node they are called on, visiting the node's own list before its four
 * children. Points that fit no child stay in the node that received them, so any node, divided or
 * not, may hold entries.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Rentanix.DotsCity.ThirdParty.DormeLin
{
    public class DynamicQuadtree<T>
    {
        /// <summary>
        /// Capacity of a node's own list before Insert routes to children; it is passed unchanged
        /// to every child.
        /// </summary>
        private readonly int _maxPoints;
        private Rect _bounds;

        /// <summary>
        /// Entries held directly by this node; after a split this may still hold entries that fit
        /// no child, and new inserts land here again while it is below capacity.
        /// </summary>
        private readonly List<KeyValuePair<Vector2, T>> _points = new List<KeyValuePair<Vector2, T>>();

        /// <summary>
        /// Set once Subdivide has run; the four child fields are non-null exactly while this is
        /// true.
        /// </summary>
        private bool _divided;
        private DynamicQuadtree<T> _northWest, _northEast, _southWest, _southEast;

        public DynamicQuadtree(Rect bounds, int maxPoints = 10)
        {
            _bounds = bounds;
            _maxPoints = maxPoints;
            _divided = false;
        }

        public void Insert(Vector2 point, T dataObject)
        {
            // A divided node still takes points locally while below capacity, for example after
            // Subdivide has emptied its list.
            if (_points.Count < _maxPoints)
            {
                _points.Add(new KeyValuePair<Vector2, T>(point, dataObject));
            }
            else
            {
                if (!_divided)
                    Subdivide();

                // Rect.Contains excludes the xMax and yMax edges, so with bounds (0,0,100,100) a
                // point at (100,50) matches no child and falls to the final else, letting this
                // list grow past _maxPoints.
                if (_northWest._bounds.Contains(point))
                    _northWest.Insert(point, dataObject);
                else if (_northEast._bounds.Contains(point))
                    _northEast.Insert(point, dataObject);
                else if (_southWest._bounds.Contains(point))
                    _southWest.Insert(point, dataObject);
                else if (_southEast._bounds.Contains(point))
                    _southEast.Insert(point, dataObject);
                else
                    _points.Add(new KeyValuePair<Vector2, T>(point, dataObject));
            }
        }

        private void Subdivide()
        {
            float xMin = _bounds.x;
            float yMin = _bounds.y;
            float halfWidth = _bounds.width / 2f;
            float halfHeight = _bounds.height / 2f;

            // For bounds (0,0,100,100) this gives NW (0,0,50,50), NE (50,0,50,50), SW (0,50,50,50)
            // and SE (50,50,50,50); the "north" pair covers the half starting at yMin.
            _northWest = new DynamicQuadtree<T>(new Rect(xMin, yMin, halfWidth, halfHeight), _maxPoints);
            _northEast = new DynamicQuadtree<T>(new Rect(xMin + halfWidth, yMin, halfWidth, halfHeight), _maxPoints);
            _southWest = new DynamicQuadtree<T>(new Rect(xMin, yMin + halfHeight, halfWidth, halfHeight), _maxPoints);
            _southEast = new DynamicQuadtree<T>(new Rect(xMin + halfWidth, yMin + halfHeight, halfWidth, halfHeight), _maxPoints);

            var remaining = new List<KeyValuePair<Vector2, T>>();

            // Re-inserting into a child can make that child split in turn when more than
            // _maxPoints of these points fall in one quadrant.
            foreach (var point in _points)
            {
                if (_northWest._bounds.Contains(point.Key))
                    _northWest.Insert(point.Key, point.Value);
                else if (_northEast._bounds.Contains(point.Key))
                    _northEast.Insert(point.Key, point.Value);
                else if (_southWest._bounds.Contains(point.Key))
                    _southWest.Insert(point.Key, point.Value);
                else if (_southEast._bounds.Contains(point.Key))
                    _southEast.Insert(point.Key, point.Value);
                else
                    remaining.Add(point);
            }

            // Only points that fit no child stay here; without clearing, the moved points would be
            // stored twice.
            _points.Clear();
            _points.AddRange(remaining);
            _divided = true;
        }

        /// <summary>
        /// found is one accumulator shared by every recursive call, so callers normally omit it.
        /// Points are matched with Rect.Contains, so a point lying on the range's xMax or yMax edge
        /// is not returned.
        /// </summary>
        public List<KeyValuePair<Vector2, T>> Query(Rect range, List<KeyValuePair<Vector2, T>> found = null)
        {
            if (found == null)
                found = new List<KeyValuePair<Vector2, T>>();

            // Check if this quadrant overlaps the query region
            if (!_bounds.Overlaps(range)
                && !range.Contains(new Vector2(_bounds.x, _bounds.y))
                && !range.Contains(new Vector2(_bounds.xMax, _bounds.yMax))
                && !_bounds.Contains(new Vector2(range.x, range.y))
                && !_bounds.Contains(new Vector2(range.xMax, range.yMax)))
            {
                // Returning here skips both this node's own entries and its whole subtree.
                return found;
            }

            // Check points in this node
            foreach (var point in _points)
            {
                if (range.Contains(point.Key))
                {
                    found.Add(point);
                }
            }

            // If divided, recursively query children
            if (_divided)
            {
                _northWest.Query(range, found);
                _northEast.Query(range, found);
                _southWest.Query(range, found);
                _southEast.Query(range, found);
            }

            return found;
        }

        /// <summary>
        /// Counts only this node's own list, not the entries held by its children.
        /// </summary>
        public int Count()
        {
            return _points.Count;
        }

        public void Clear()
        {
            _points.Clear();
            // Dropping the child references discards the whole subtree; _bounds and _maxPoints are
            // kept so the node can be refilled.
            _northWest = _northEast = _southWest = _southEast = null;
            _divided = false;
        }

        public List<T> GetAllData()
        {
            List<T> dataList = new List<T>();
            // Results come depth-first: a node's own entries, then the NW, NE, SW and SE subtrees.
            CollectAllData(dataList);
            return dataList;
        }

        private void CollectAllData(List<T> dataList)
        {
            // Gather points/data from the current node
            foreach (var point in _points)
            {
                dataList.Add(point.Value);
            }

            // Recursively gather data from child quadrants
            if (_divided)
            {
                _northWest.CollectAllData(dataList);
                _northEast.CollectAllData(dataList);
                _southWest.CollectAllData(dataList);
                _southEast.CollectAllData(dataList);
            }
        }

        public bool Remove(Vector2 point, T dataObject)
        {
            // If this node doesn't contain the point and holds no entries of its own, we can stop early.
            if (!_bounds.Contains(point) && _points.Count == 0)
            {
                // Local entries can lie outside _bounds (see Insert), so a node is only skipped
                // here when it holds none.
                return false;
            }

            // Check local points
            for (int i = 0; i < _points.Count; i++)
            {
                // Both the position (Vector2 ==) and the value (default comparer) must match; only
                // the first such entry is removed, so duplicates need one call each.
                if (_points[i].Key == point)
                {
                    // If the stored data is the exact same object, remove it
                    if (EqualityComparer<T>.Default.Equals(_points[i].Value, dataObject))
                    {
                        _points.RemoveAt(i);
                        return true;
                    }
                }
            }

            // Otherwise if we have children, we can try to remove from them
            if (_divided)
            {
                // Call Remove on all children; only the child whose
                // bounds contain the point will attempt removal.
                if (_northWest.Remove(point, dataObject)) return true;
                // Children are tried in order and the search stops at the first success; an
                // emptied subtree is not merged back, so _divided stays true.
                if (_northEast.Remove(point, dataObject)) return true;
                if (_southWest.Remove(point, dataObject)) return true;
                if (_southEast.Remove(point, dataObject)) return true;
            }

            return false;
        }
    }
}
