/*
 * Keeps a CullStateComponent and three enableable tags (CulledEventTag, InViewOfCameraTag,
 * InPermittedRangeTag) consistent when an entity's cull state changes. It follows the same scheme
 * as the pre-init variant but has no PreInitInCameraTag. From a recorded state it disables the old
 * state's tag and enables the new one. From None it clears the two tags that don't belong to the
 * new state. The new state is stored at the end.
 */
using Unity.Entities;
using System.Runtime.CompilerServices;

namespace Rentanix.DotsCity.Core
{
    public static class CullStateUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ChangeState(in CullState newState, ref CullStateComponent cullComponent, ref EnabledRefRW<CulledEventTag> culledTagRW, ref EnabledRefRW<InPermittedRangeTag> inPermittedRangeTagRW, ref EnabledRefRW<InViewOfCameraTag> inViewOfCameraTagRW)
        {
            if (cullComponent.State != CullState.None)
            {
                // A previous state of PreInitInCamera matches no case here, so no tag is cleared.
                switch (cullComponent.State)
                {
                    case CullState.Culled:
                        culledTagRW.ValueRW = false;
                        break;

                    case CullState.InViewOfCamera:
                        inViewOfCameraTagRW.ValueRW = false;
                        break;

                    case CullState.CloseToCamera:
                        inPermittedRangeTagRW.ValueRW = false;
                        break;
                }

                // A newState of PreInitInCamera matches no case, so no tag is enabled and only the
                // stored state changes.
                switch (newState)
                {
                    case CullState.Culled:
                        culledTagRW.ValueRW = true;
                        break;

                    case CullState.InViewOfCamera:
                        inViewOfCameraTagRW.ValueRW = true;
                        break;

                    case CullState.CloseToCamera:
                        inPermittedRangeTagRW.ValueRW = true;
                        break;
                }
            }
            else
            {
                // Only the two non-target tags are cleared. The target state's tag keeps whatever
                // value it already had.
                switch (newState)
                {
                    case CullState.Culled:
                        inViewOfCameraTagRW.ValueRW = false;
                        inPermittedRangeTagRW.ValueRW = false;
                        break;

                    case CullState.InViewOfCamera:
                        culledTagRW.ValueRW = false;
                        inPermittedRangeTagRW.ValueRW = false;
                        break;

                    case CullState.CloseToCamera:
                        culledTagRW.ValueRW = false;
                        inViewOfCameraTagRW.ValueRW = false;
                        break;
                }
            }

            cullComponent.State = newState;
        }
    }
}
