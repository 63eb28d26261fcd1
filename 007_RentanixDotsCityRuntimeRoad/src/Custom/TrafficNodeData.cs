/*
 * Describes one traffic node of a runtime segment: its transform, lane layout, one-way and
 * crosswalk flags, light group, and the half-open range of the owner's AllPaths it owns. Three
 * Init overloads copy values from scene node settings, from base settings (lanes and flags, no
 * transform) or from another node, optionally inverted, and the constructors forward to them.
 * Equality and hashing combine Owner with LocalNodeIndex, and Clear restores the field defaults
 * for reuse.
 */
using System;
using UnityEngine;
using Rentanix.CityEditor.Utils;
using Rentanix.Gameplay.Road;
using Unity.Collections;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class TrafficNodeData : IEquatable<TrafficNodeData>
    {
        /// <summary>
        /// These four references are excluded from serialization, so a deserialized node has them
        /// null until they are set again.
        /// </summary>
        [NonSerialized]
        public RuntimeSegmentCustom Owner;

        [NonSerialized]
        public TrafficNodeData ConnectedExternalNode;

        [NonSerialized]
        public PedestrianNodeData CrosswalkNodeLeft;

        [NonSerialized]
        public PedestrianNodeData CrosswalkNodeRight;

        // Metadata

        public TrafficNodeType NodeType;

        // Transorm
        public Vector3 Position;
        public Quaternion Rotation;

        // Custom route settings

        public Vector2Int LaneCountData = new(1,1);
        public int LaneHandDirection = 1;
        public float LaneWidth = 4f;
        public float Offset = 0f;
        public float DividerWidth = 0f;

        public bool IsOneWay = false;
        public bool IsEndOfOneWay = false;

        public bool AddPedestrianNodes = true;
        public bool AddCrosswalk = true;
        public Vector3 CrosswalkOffset;

        // Network settings

        public int LightIndex = -1;

        public float ChanceToSpawn = 1f;
        public float Weight = 1f;

        public float CustomAchieveDistance = 0f;

        public int LocalNodeIndex;

        /// <summary>
        /// Half-open range into Owner.AllPaths, kept by the owner's AddNodes, AddPaths and AddPath.
        /// </summary>
        public int MinLocalPathIndex;
        public int MaxLocalPathIndex;

        public int CrosswalkIndex = -1;
        public bool InverseCrosswalk;

        /// <summary>
        /// LaneCountData.x is the node's own lane count and .y the external count. Setting
        /// LaneCount writes both, which drops any custom pair, so Init applies CustomLaneCount
        /// afterwards.
        /// </summary>
        public int LaneCount
        {
            get
            {
                return LaneCountData.x;
            }

            set
            {
                LaneCountData = new Vector2Int(value, value);
            }
        }

        public int ExternalLaneCount
        {
            get
            {
                return LaneCountData.y;
            }
        }

        public int TotalLaneCount
        {
            get
            {
                return this.GetLaneCount(false) + this.GetLaneCount(true);
            }
        }

        public bool CustomLaneCount => LaneCountData.x != LaneCountData.y;

        public int PathCount
        {
            get
            {
                return MaxLocalPathIndex - MinLocalPathIndex;
            }
        }

        /// <summary>
        /// A two-way node has lanes on both sides, while a one-way node has only right lanes at its
        /// start and only left lanes at its end.
        /// </summary>
        public bool HasRightLanes => !IsOneWay || (IsOneWay && !IsEndOfOneWay);
        public bool HasLeftLanes => !IsOneWay || (IsOneWay && IsEndOfOneWay);

        /// <summary>
        /// One-way width is LaneCount * LaneWidth / 2, e.g. 2 lanes of width 4 give 4. Two-way
        /// width is half the total lane count times LaneWidth plus half the divider, e.g. 4 lanes
        /// of 4 with divider 1 give 8.5. The 2f divisor keeps an odd total from being truncated.
        /// </summary>
        public float CalculatedRouteWidth
        {
            get
            {
                if (IsOneWay)
                {
                    return LaneCount * (LaneWidth / 2f);
                }
                else
                {
                    return TotalLaneCount / 2f * LaneWidth + DividerWidth / 2f;
                }
            }
        }

        public Vector3 Forward => Rotation * Vector3.forward;

        public Vector3 Right => Rotation * Vector3.right;

        public TrafficNodeData()
        {

        }

        public TrafficNodeData(RuntimeSegmentCustom owner, int localNodeIndex, RoadSceneUtils.NodeSettings nodeSettings)
        {
            Init(owner, localNodeIndex, nodeSettings);
        }

        public TrafficNodeData(RuntimeSegmentCustom owner, int localNodeIndex, TrafficNodeData nodeSettings, bool inverse = false)
        {
            Init(owner, localNodeIndex, nodeSettings, inverse);
        }

        public TrafficNodeData(RuntimeSegmentCustom owner, int localNodeIndex, RoadSceneUtils.BaseSettings nodeSettings)
        {
            Init(owner, localNodeIndex, nodeSettings);
        }

        public void Init(RuntimeSegmentCustom owner, int localNodeIndex, RoadSceneUtils.NodeSettings nodeSettings)
        {
            Owner = owner;

            Position = nodeSettings.Position;
            Rotation = nodeSettings.Rotation;

            var settings = nodeSettings.Settings;

            LaneCount = settings.LaneCount;

            // A zero CustomLaneCount means none is set. Example: LaneCount 2 with CustomLaneCount
            // (2,1) ends with ExternalLaneCount 1 and CustomLaneCount true.
            if (settings.CustomLaneCount != default)
            {
                LaneCountData = settings.CustomLaneCount;
            }

            LaneHandDirection = settings.LaneHandDirection;

            LaneWidth = settings.LaneWidth;
            DividerWidth = settings.DividerWidth;
            IsOneWay = settings.IsOneWay;
            IsEndOfOneWay = settings.IsEndOfOneWay;

            AddPedestrianNodes = settings.AddPedestrianNodes;
            AddCrosswalk = settings.AddCrosswalk;
            CrosswalkOffset = settings.CrosswalkOffset;

            LocalNodeIndex = localNodeIndex;
        }

        /// <summary>
        /// Copies lanes and flags only, so Position and Rotation keep their current values.
        /// </summary>
        public void Init(RuntimeSegmentCustom owner, int localNodeIndex, RoadSceneUtils.BaseSettings nodeSettings)
        {
            Owner = owner;

            LaneCount = nodeSettings.LaneCount;

            if (nodeSettings.CustomLaneCount != default)
            {
                LaneCountData = nodeSettings.CustomLaneCount;
            }

            LaneHandDirection = nodeSettings.LaneHandDirection;
            LaneWidth = nodeSettings.LaneWidth;
            DividerWidth = nodeSettings.DividerWidth;
            IsOneWay = nodeSettings.IsOneWay;
            IsEndOfOneWay = nodeSettings.IsEndOfOneWay;

            AddPedestrianNodes = nodeSettings.AddPedestrianNodes;
            AddCrosswalk = nodeSettings.AddCrosswalk;
            CrosswalkOffset = nodeSettings.CrosswalkOffset;

            LocalNodeIndex = localNodeIndex;
        }

        /// <summary>
        /// Copies LaneCountData as a pair, then applies InverseNode to the copy when inverse is
        /// set. LightIndex, the path range, ChanceToSpawn and Weight are not copied.
        /// </summary>
        public void Init(RuntimeSegmentCustom owner, int localNodeIndex, TrafficNodeData nodeSettings, bool inverse)
        {
            Owner = owner;

            Position = nodeSettings.Position;
            Rotation = nodeSettings.Rotation;

            LaneCountData = nodeSettings.LaneCountData;
            LaneHandDirection = nodeSettings.LaneHandDirection;

            LaneWidth = nodeSettings.LaneWidth;
            DividerWidth = nodeSettings.DividerWidth;
            IsOneWay = nodeSettings.IsOneWay;
            IsEndOfOneWay = nodeSettings.IsEndOfOneWay;

            AddPedestrianNodes = nodeSettings.AddPedestrianNodes;
            AddCrosswalk = nodeSettings.AddCrosswalk;
            CrosswalkOffset = nodeSettings.CrosswalkOffset;

            LocalNodeIndex = localNodeIndex;

            if (inverse)
            {
                this.InverseNode();
            }
        }

        /// <summary>
        /// Owner is compared by reference, so equal indices in two segment objects differ even when
        /// those segments share a CrossroadID.
        /// </summary>
        public bool Equals(TrafficNodeData other)
        {
            return Owner == other.Owner && LocalNodeIndex == other.LocalNodeIndex;
        }

        /// <summary>
        /// Adds the owner's hash, its CrossroadID, to the index, e.g. ID 10 and index 2 give 12.
        /// Owner must be set.
        /// </summary>
        public override int GetHashCode()
        {
            return Owner.GetHashCode() + LocalNodeIndex;
        }

        /// <summary>
        /// Returns the fields to their declared defaults and drops all references, so a pooled node
        /// starts like a new one, with LightIndex -1 ready for AddTrafficLights.
        /// </summary>
        public void Clear()
        {
            Owner = null;
            ConnectedExternalNode = null;

            LaneWidth = 4f;
            Offset = 0f;
            DividerWidth = 0f;
            IsOneWay = false;
            IsEndOfOneWay = false;
            AddPedestrianNodes = true;
            AddCrosswalk = true;
            CrosswalkOffset = default;
            LightIndex = -1;
            ChanceToSpawn = 1f;
            Weight = 1f;
            CustomAchieveDistance = 0f;
            CrosswalkNodeLeft = null;
            CrosswalkNodeRight = null;
            LocalNodeIndex = 0;
            CrosswalkIndex = -1;
            InverseCrosswalk = false;
            Position = default;
            Rotation = default;
            MinLocalPathIndex = 0;
            MaxLocalPathIndex = 0;
            NodeType = TrafficNodeType.Default;

            LaneCountData = new(1, 1);
            LaneHandDirection = 1;
        }
    }
}
