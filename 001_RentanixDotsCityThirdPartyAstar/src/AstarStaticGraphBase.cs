/*
 * Base for graphs built from ECS data. Start launches a coroutine that waits while the subclass's
 * WaitCondition returns true and then calls CreateGraph once. Entity access goes through the
 * default injection world.
 */
using System.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public abstract class AstarStaticGraphBase : AstarEntityGraphBase
    {
        protected EntityManager EntityManager => Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;

        protected abstract bool WaitCondition();

        protected abstract void CreateGraph();

        protected override void Start()
        {
            base.Start();
            StartCoroutine(WaitRoutine());
        }

        private IEnumerator WaitRoutine()
        {
            // WaitWhile checks the condition once per frame, so CreateGraph runs on the first
            // frame the condition is false.
            yield return new WaitWhile(() => WaitCondition());
            CreateGraph();
        }
    }
}
