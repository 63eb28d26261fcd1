/*
 * Builds and looks up child GameObjects of a traffic light, and defines the ECS component that
 * holds a light's switching state. CreateFrame makes a new child object named from a fixed prefix
 * and an index, attaches it under the light object and resets its local pose. GetChild and
 * GetChilds search direct children by a substring of their names. LightHandlerComponent stores the
 * crossroad index, timing values and current state.
 */
using Unity.Collections;
using Unity.Entities;

using System.Collections.Generic;
using UnityEngine;
using Rentanix.Gameplay.Road;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Unity.Physics;

namespace Rentanix.DotsCity.Simulation.Road
{
    public static class TrafficLightConverterUtils
    {
        const string FramePatternName = "Frame_";

        public static TrafficLightObject AddLightComponents(GameObject trafficLight)
        {
            return null;
        }

        public static TrafficLightFrame CreateFrame(TrafficLightObject lightObject, int index)
        {
            // The name comes from GetFrameName, so index 2 gives "Frame_2", which GetChild(parent,
            // "Frame_") can then find.
            var frame = new GameObject(GetFrameName(index)).AddComponent<TrafficLightFrame>();

            frame.TrafficLightObject = lightObject;
            frame.gameObject.transform.SetParent(lightObject.transform);
            // These local values are set after parenting, so they place the frame exactly on the
            // light's own position and rotation.
            frame.gameObject.transform.localPosition = Vector3.zero;
            frame.gameObject.transform.localRotation = Quaternion.identity;

            return frame;
        }

        public static string GetFrameName(int index)
        {
            return string.Format("{0}{1}", FramePatternName, index);
        }

        public static Transform GetChild(Transform parent, string text)
        {
            // Only direct children are checked, in sibling order, and the first substring match
            // wins; for example "Frame_1" also matches "Frame_10". Returns null when nothing
            // matches.
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name.Contains(text))
                {
                    return child;
                }
            }

            return null;
        }

        public static List<Transform> GetChilds(Transform parent, string text)
        {
            var list = new List<Transform>();

            // Uses the same substring rule as GetChild but keeps every match in sibling order, and
            // returns an empty list rather than null when none match.
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);

                if (child.name.Contains(text))
                {
                    list.Add(child);
                }
            }

            return list;
        }
    }

    public struct LightHandlerComponent : IComponentData, IQueryTypeParameter
    {
        public int CrossRoadIndex;
        public float NextSwitchTime;
        public float CycleDuration;
        public LightState State;
        public int StateIndex;

        /// <summary>
        /// This changes the struct and returns it by value, so a copy read from a query keeps the
        /// new state only if the returned value is written back.
        /// </summary>
        public LightHandlerComponent SetState(LightState state)
        {
            State = state;
            return this;
        }

        /// <summary>
        /// The integer is cast to LightState as is, so it must equal one of the enum's underlying
        /// values.
        /// </summary>
        public LightHandlerComponent SetState(int state)
        {
            State = (LightState)state;
            return this;
        }
    }
}
