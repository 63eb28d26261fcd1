/*
 * Keeps a list of Path objects on a crosswalk node and bakes it into
 * PedestrianCrosswalkNodeBakingData as an array of path instance IDs. AddPath and RemovePath
 * change the list in the editor and mark the object for saving.
 */
using Rentanix.WaypointSystem.Data;
using Unity.Entities;
using UnityEngine;
using Unity.Transforms;
using Rentanix.Extensions;
using System.Collections.Generic;
using Rentanix.Gameplay.RoadSystem;
using Rentanix.Gameplay.Road;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    public class PedestrianCrosswalkNodeAuthoring : MonoBehaviour
    {
        public List<Path> paths = new List<Path>();

        private class PedestrianCrosswalkNodeAuthoringBaker : Baker<PedestrianCrosswalkNodeAuthoring>
        {
            public override void Bake(PedestrianCrosswalkNodeAuthoring authoring)
            {
                var entity = GetEntity(authoring.gameObject, TransformUsageFlags.NonUniformScale);

                var pedestrianCrosswalkNodeBakingData = new PedestrianCrosswalkNodeBakingData
                {
                    Paths = new Unity.Collections.NativeArray<int>(authoring.paths.Count, Unity.Collections.Allocator.Persistent)
                };

                for (int i = 0; i < authoring.paths.Count; i++)
                {
                    // The Unity object check skips null or destroyed paths, so their slots stay 0.
                    if (authoring.paths[i])
                    {
                        pedestrianCrosswalkNodeBakingData.Paths[i] = authoring.paths[i].GetInstanceID();
                    }
                }

                AddComponent(entity, pedestrianCrosswalkNodeBakingData);
            }
        }

        public void AddPath(Path path)
        {
            // The object is marked dirty only when TryToAdd returns true, so a call that changes
            // nothing leaves nothing to save.
            if (paths.TryToAdd(path))
            {
                EditorSaver.SetObjectDirty(this);
            }
        }

        public void RemovePath(Path path)
        {
            if (paths.TryToRemove(path))
            {
                EditorSaver.SetObjectDirty(this);
            }
        }
    }
}
