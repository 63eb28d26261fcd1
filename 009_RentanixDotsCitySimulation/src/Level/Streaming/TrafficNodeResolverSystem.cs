/*
 * Keeps two parallel lists indexed by path: the node a path leaves from and the node it connects
 * to. OnCreate allocates them. The first update copies RuntimePathDataRef onto a new entity and
 * disables the system. OnDestroy frees the lists. The copy shares the lists' native storage, so
 * writes through the singleton land in the same lists.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// Resolves a global path index to the lane node entities it leaves and reaches. The system
    /// publishes the RuntimePathDataRef singleton once; road builders fill it as paths come and go.
    /// </summary>
    [UpdateInGroup(typeof(InitGroup))]
    public partial struct TrafficNodeResolverSystem : ISystem
    {
        public struct RuntimePathDataRef : IComponentData
        {
            internal NativeList<Entity> SourceNodes;
            internal NativeList<Entity> ConnectedNodes;

            public bool IsCreated => SourceNodes.IsCreated;

            /// <summary>
            /// Returns true only when a source node exists; the connected node may still be
            /// Entity.Null.
            /// </summary>
            public bool TryGetValue(int path, out Entity sourceNode, out Entity connectedNode)
            {
                sourceNode = TryToGetSourceNode(path);
                connectedNode = TryToGetConnectedNode(path);
                return sourceNode != Entity.Null;
            }

            /// <summary>
            /// Any index outside the list, negative or past the end, reads as Entity.Null instead
            /// of throwing.
            /// </summary>
            public Entity TryToGetSourceNode(int path) => path >= 0 && path < SourceNodes.Length ? SourceNodes[path] : Entity.Null;

            public Entity TryToGetConnectedNode(int path) => path >= 0 && path < ConnectedNodes.Length ? ConnectedNodes[path] : Entity.Null;

            public void SetPath(int path, Entity sourceNode, Entity connectedNode)
            {
                // Grows both lists together with Entity.Null padding. For example, SetPath(5, …)
                // on empty lists adds six entries and fills index 5, leaving 0 to 4 empty.
                while (SourceNodes.Length <= path)
                {
                    SourceNodes.Add(Entity.Null);
                    ConnectedNodes.Add(Entity.Null);
                }

                SourceNodes[path] = sourceNode;
                ConnectedNodes[path] = connectedNode;
            }

            /// <summary>
            /// Empties the slot rather than removing it, so the lists never shrink and other
            /// indices keep their meaning.
            /// </summary>
            public void RemovePath(int path) => SetPath(path, Entity.Null, Entity.Null);
        }

        private RuntimePathDataRef pathData;

        public void OnCreate(ref SystemState state)
        {
            pathData = new RuntimePathDataRef
            {
                SourceNodes = new NativeList<Entity>(Allocator.Persistent),
                ConnectedNodes = new NativeList<Entity>(Allocator.Persistent),
            };
        }

        public void OnDestroy(ref SystemState state)
        {
            pathData.SourceNodes.Dispose();
            pathData.ConnectedNodes.Dispose();
        }

        public void OnUpdate(ref SystemState state)
        {
            var entity = state.EntityManager.CreateEntity();
            state.EntityManager.AddComponentData(entity, pathData);
            // Disabling makes this the only update, so exactly one singleton entity is created.
            state.Enabled = false;
        }
    }
}
