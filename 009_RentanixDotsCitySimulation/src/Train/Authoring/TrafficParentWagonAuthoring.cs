namespace Rentanix.DotsCity.Simulation.Train.Authoring
{
    using System.Collections.Generic;
    using Rentanix.DotsCity.Core;
    using Rentanix.DotsCity.Simulation.Car;
    using Rentanix.DotsCity.Simulation.Traffic;
    using Unity.Collections;
    using Unity.Entities;
    using UnityEngine;

    public class TrafficParentWagonAuthoring : MonoBehaviour
    {
        [SerializeField] private float wagonOffset = 0.5f;
        [SerializeField] private List<GameObject> wagons = new List<GameObject>();

#if UNITY_EDITOR
        private class TrafficParentWagonAuthoringBaker : Baker<TrafficParentWagonAuthoring>
        {
            public override void Bake(TrafficParentWagonAuthoring authoring)
            {
                var trafficEntity = GetEntity(authoring.gameObject, TransformUsageFlags.Dynamic);

                AddComponent<TrafficParentWagonBakingTag>(trafficEntity);
                AddComponent<TrainTag>(trafficEntity);
                AddComponent<TrafficCustomTargetingTag>(trafficEntity);

                AddComponent(trafficEntity, new TrainDataComponent()
                {
                    WagonOffset = authoring.wagonOffset
                });

                AddComponent(trafficEntity, new TrainComponent()
                {
                    IsParent = true
                });

                var wagonsBufffer = AddBuffer<TrafficWagonElement>(trafficEntity);

                for (int i = 0; i < authoring.wagons.Count; i++)
                {
                    var wagonEntity = GetEntity(authoring.wagons[i].gameObject, TransformUsageFlags.Dynamic);

                    wagonsBufffer.Add(new TrafficWagonElement()
                    {
                        Entity = wagonEntity,
                    });
                }
            }
        }
#endif
    }
}
