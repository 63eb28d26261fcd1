// Stand-in for UnityEngine.RaycastCommand (Unity engine): batched raycasts, run at once when scheduled.
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        // Each command writes maxHits slots from command index * maxHits; a miss leaves a default hit.
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                var command = commands[i];
                Physics.Raycast(command.from, command.direction, out var hit, command.distance, command.queryParameters.layerMask);
                results[i * maxHits] = hit;
                for (int k = 1; k < maxHits; k++)
                {
                    results[i * maxHits + k] = default;
                }
            }

            return default;
        }
    }
}
