// Stand-in for Unity.Entities (Unity engine): the default system groups and command buffer systems.
using System.Collections.Generic;
using Unity.Core;

namespace Unity.Entities
{
    public class InitializationSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public class UpdateWorldTimeSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            // The frame's delta time is used as it comes; Unity's UpdateWorldTimeSystem first
            // clamps it to the world's MaximumDeltaTime.
            float deltaTime = UnityEngine.Time.deltaTime;
            World.SetTime(new TimeData(World.Time.ElapsedTime + deltaTime, deltaTime));
        }
    }

    public class SimulationSystemGroup : ComponentSystemGroup { }

    public class PresentationSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    public class FixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        public FixedStepSimulationSystemGroup()
        {
            RateManager = new RateUtils.FixedRateCatchUpManager(1f / 60f);
        }

        public float Timestep
        {
            get => RateManager.Timestep;
            set => RateManager.Timestep = value;
        }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(EndSimulationEntityCommandBufferSystem))]
    public class LateSimulationSystemGroup : ComponentSystemGroup { }

    public static class RateUtils
    {
        /// <summary>Runs the group as many fixed steps as the world's elapsed time has gained, each with the fixed step as its time.</summary>
        public sealed class FixedRateCatchUpManager : IRateManager
        {
            private double lastStepTime;
            private bool pushed;

            public FixedRateCatchUpManager(float timestep)
            {
                Timestep = timestep;
            }

            public float Timestep { get; set; }

            public bool ShouldGroupUpdate(ComponentSystemGroup group)
            {
                var world = group.World;

                if (pushed)
                {
                    world.PopTime();
                    pushed = false;
                }

                // There is no cap on catching up, so after a long frame the group steps once for
                // every Timestep gained; Unity limits the catch-up to the world's
                // MaximumDeltaTime.
                if (world.Time.ElapsedTime - lastStepTime < Timestep)
                {
                    return false;
                }

                lastStepTime += Timestep;
                world.PushTime(new TimeData(lastStepTime, Timestep));
                pushed = true;
                return true;
            }
        }
    }

    public interface IECBSingleton { }

    /// <summary>Plays back, at its place in the frame, every command buffer made from it since its last update.</summary>
    public abstract class EntityCommandBufferSystem : SystemBase
    {
        internal readonly List<EntityCommandBuffer> Pending = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Collections.Allocator.TempJob);
            Pending.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// An empty body: jobs here have already run by the time they are scheduled, so there is
        /// nothing to wait on; Unity makes playback wait for the given job.
        /// </summary>
        public void AddJobHandleForProducer(Jobs.JobHandle producerJob) { }

        protected override void OnUpdate()
        {
            while (Pending.Count > 0)
            {
                var buffer = Pending[0];
                Pending.RemoveAt(0);
                buffer.Playback(EntityManager);
                buffer.Dispose();
            }
        }

        protected void RegisterSingleton<T>(T singleton) where T : struct, IComponentData => EntityManager.AddComponentData(SystemHandle, singleton);
    }

    public struct CommandBufferSource
    {
        internal EntityCommandBufferSystem System;

        public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => System.CreateCommandBuffer();
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public class BeginInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class EndInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class BeginSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class EndSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    public class BeginFixedStepSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }

    [UpdateInGroup(typeof(PresentationSystemGroup), OrderFirst = true)]
    public class BeginPresentationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
        public struct Singleton : IComponentData, IECBSingleton
        {
            internal CommandBufferSource Source;
            public EntityCommandBuffer CreateCommandBuffer(WorldUnmanaged world) => Source.CreateCommandBuffer(world);
        }

        protected override void OnCreate() => RegisterSingleton(new Singleton { Source = new CommandBufferSource { System = this } });
    }
}
