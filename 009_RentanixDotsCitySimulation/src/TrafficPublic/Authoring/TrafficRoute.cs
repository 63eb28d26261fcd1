using System;
using System.Collections.Generic;
using Rentanix.Gameplay.Road;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.TrafficPublic.Authoring
{
    /// <summary>
    /// A fixed route over road lanes: its paths in driving order, and the lane changes between
    /// them, each from a point of its source path to a point of its target path.
    /// </summary>
    public class TrafficRoute : MonoBehaviour
    {
        public enum NodeType
        {
            Default,
            StartTransition,
            EndTransition,
        }

        [Serializable]
        public class Transition
        {
            public Path SourcePath;
            public Path TargetPath;
            public Vector3 SourcePoint;
            public Vector3 TargetPoint;

            [Tooltip("Speed limit in km/h while changing lane")]
            public float SpeedLimit = 30f;
        }

        public List<Path> Routes = new List<Path>();
        public List<Transition> Transitions = new List<Transition>();

        /// <summary>
        /// StartTransition for a path the route leaves by a lane change, EndTransition for one it
        /// joins by a lane change, Default otherwise.
        /// </summary>
        public NodeType GetNodeType(Path path)
        {
            return GetTransition(path, true) != null ? NodeType.StartTransition : GetTransition(path, false) != null ? NodeType.EndTransition : NodeType.Default;
        }

        /// <summary>
        /// The lane change leaving the path (source) or joining it.
        /// </summary>
        public Transition GetTransition(Path path, bool source)
        {
            return Transitions.Find(transition => (source ? transition.SourcePath : transition.TargetPath) == path);
        }

        /// <summary>
        /// Where the lane change leaves the path (source) or joins it; zero without one.
        /// </summary>
        public Vector3 GetSourceTransitionPoint(Path path, bool source)
        {
            var transition = GetTransition(path, source);
            return transition == null ? Vector3.zero : source ? transition.SourcePoint : transition.TargetPoint;
        }
    }
}
