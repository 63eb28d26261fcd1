/*
 * Picks a pedestrian's target point at a node, either the node's exact world position or a random
 * point around it, depending on the node's offset flag and shape type.
 */
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class DestinationNodeUtils
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static float3 GetDestination(Unity.Mathematics.Random rndGen, in NodeSettingsComponent nodeSettings, in LocalToWorld nodeTransform)
        {
            float3 point;

            // Only a flag value of exactly 1 enables the random offset; any other value falls
            // through to the node's own position.
            if (nodeSettings.HasMovementRandomOffset == 1)
            {
                switch (nodeSettings.NodeShapeType)
                {
                    case NodeShapeType.Default:
                        float pathWidth = nodeSettings.MaxPathWidth;
                        // The offset spans plus or minus the max path width on world X and Z,
                        // ignoring the node's rotation, with Y fixed at zero; width 2 gives a
                        // point within a 4 by 4 square centred on the node.
                        float3 pointOffset = rndGen.NextFloat3(new float3(-pathWidth, 0f, -pathWidth), new float3(pathWidth, 0f, pathWidth));
                        point = nodeTransform.Position + pointOffset;
                        break;
                    case NodeShapeType.Rectangle:
                        // Passes the node's rotation, which the default case does not use, along
                        // with max path width and height.
                        point = rndGen.GetRandomPointInRectangle(nodeTransform.Position, nodeTransform.Rotation, nodeSettings.MaxPathWidth, nodeSettings.Height);
                        break;
                    case NodeShapeType.Circle:
                        point = rndGen.GetRandomPointInRectangle(nodeTransform.Position, nodeTransform.Rotation, nodeSettings.MaxPathWidth, nodeSettings.Height);
                        break;
                    default:
                        // Shape types not listed above fall back to the exact node position.
                        point = nodeTransform.Position;
                        break;
                }
            }
            else
            {
                point = nodeTransform.Position;
            }

            return point;
        }
    }
}
