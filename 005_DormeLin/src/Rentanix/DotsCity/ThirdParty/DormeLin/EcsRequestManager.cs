using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin
{
    /// <summary>
    /// Runs the entity changes queued from the game's MonoBehaviours at one safe point of the
    /// frame, on the main thread before the simulation: each queued action fills a command buffer,
    /// which is played back once all of them ran.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class EcsRequestManager : SystemBase
    {
        private readonly Queue<Action<EntityCommandBuffer>> requests = new Queue<Action<EntityCommandBuffer>>();

        public static EcsRequestManager Instance { get; private set; }

        public void Enqueue(Action<EntityCommandBuffer> request)
        {
            requests.Enqueue(request);
        }

        protected override void OnCreate()
        {
            Instance = this;
        }

        protected override void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        protected override void OnUpdate()
        {
            if (requests.Count == 0)
            {
                return;
            }

            EntityManager.CompleteAllTrackedJobs();
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);

            while (requests.Count > 0)
            {
                requests.Dequeue()(commandBuffer);
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
