/*
 * Copies each car root's CarColor down two levels of its hierarchy, to the children of its direct
 * children, then tags the root with CarColorPropagatedTag so later updates skip it. All writes are
 * queued in a temporary command buffer and applied after the query loop, since adding components
 * while iterating would be a structural change.
 */
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[BurstCompile]
[WorldSystemFilter(WorldSystemFilterFlags.LocalSimulation, WorldSystemFilterFlags.LocalSimulation)]
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial struct CarColorPropagationDotsSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        // The update runs only while some entity has CarColor and some entity has
        // CarRelatedHullComponent.
        state.RequireForUpdate<CarColor>();
        state.RequireForUpdate<Rentanix.DotsCity.Simulation.Car.CarRelatedHullComponent>();
    }

    public void OnUpdate(ref SystemState state)
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);

        foreach (var (children, color, entity) in
                 SystemAPI.Query<DynamicBuffer<Child>, RefRO<CarColor>>()
                     .WithNone<CarColorPropagatedTag>()
                     .WithEntityAccess())
        {
            var c = color.ValueRO.Value;

            foreach (var child in children)
            {
                // Direct children without their own Child buffer have no grandchildren to colour.
                if (!state.EntityManager.HasBuffer<Child>(child.Value))
                    continue;

                var grandchildren = state.EntityManager.GetBuffer<Child>(child.Value);
                for (int i = 0; i < grandchildren.Length; i++)
                {
                    var grandchild = grandchildren[i].Value;

                    if (state.EntityManager.HasComponent<CarColor>(grandchild))
                    {
                        ecb.SetComponent(grandchild, new CarColor { Value = c });
                    }
                    else
                    {
                        ecb.AddComponent(grandchild, new CarColor { Value = c });
                    }
                }
            }
            ecb.AddComponent<CarColorPropagatedTag>(entity);
        }

        ecb.Playback(state.EntityManager);
        ecb.Dispose();
    }
}
