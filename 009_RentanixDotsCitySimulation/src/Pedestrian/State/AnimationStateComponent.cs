/*
 * Holds a requested animation and its start playback time, next to the current and previous
 * animation states and their start time. Reset clears only the request and leaves the current and
 * previous states unchanged.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct AnimationStateComponent : IComponentData, IQueryTypeParameter
    {
        public AnimationState NewAnimationState;
        public float NewStartPlaybacktime;
        public AnimationState AnimationState;
        public AnimationState PreviousAnimationState;
        public float StartTime;

        /// <summary>
        /// Clears the requested animation once it is played.
        /// </summary>
        public void Reset()
        {
            NewAnimationState = AnimationState.Default;
            NewStartPlaybacktime = 0;
        }
    }
}
