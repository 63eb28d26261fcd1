/*
 * Keeps an entity's CullStateComponent and four enableable tag components (CulledEventTag,
 * InViewOfCameraTag, PreInitInCameraTag, InPermittedRangeTag) in step when its cull state changes.
 * When a previous state is recorded, it disables only that state's tag and then enables the new
 * state's tag. When the state is still None, it clears the three tags that don't belong to the new
 * state and leaves the new state's own tag as it is. The new state is stored last in every case,
 * so the next call knows which tag to clear.
 */
using Unity.Entities;
using System.Runtime.CompilerServices;

namespace Rentanix.DotsCity.Core
{
    public class CullStatePreinitUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void ChangeState(in CullState newState, ref CullStateComponent cullComponent, ref EnabledRefRW<CulledEventTag> culledTagRW, ref EnabledRefRW<InPermittedRangeTag> inPermittedRangeTagRW, ref EnabledRefRW<PreInitInCameraTag> preinitTagRW, ref EnabledRefRW<InViewOfCameraTag> inViewOfCameraTagRW)
        {
            // A recorded state means only its tag is assumed enabled, so clearing that one tag and
            // setting the new one moves the entity between states. For example, Culled to
            // CloseToCamera disables CulledEventTag and enables InPermittedRangeTag.
            if (cullComponent.State != CullState.None)
            {
                switch (cullComponent.State)
                {
                    case CullState.Culled:
                        culledTagRW.ValueRW = false;
                        break;

                    case CullState.InViewOfCamera:
                        inViewOfCameraTagRW.ValueRW = false;
                        break;

                    case CullState.PreInitInCamera:
                        preinitTagRW.ValueRW = false;
                        break;

                    case CullState.CloseToCamera:
                        inPermittedRangeTagRW.ValueRW = false;
                        break;
                }

                // If newState equals the old state, the tag cleared above is enabled again here,
                // so the net result is unchanged. If newState is None, no case matches and all
                // four tags end up disabled.
                switch (newState)
                {
                    case CullState.Culled:
                        culledTagRW.ValueRW = true;
                        break;

                    case CullState.InViewOfCamera:
                        inViewOfCameraTagRW.ValueRW = true;
                        break;

                    case CullState.PreInitInCamera:
                        preinitTagRW.ValueRW = true;
                        break;

                    case CullState.CloseToCamera:
                        inPermittedRangeTagRW.ValueRW = true;
                        break;
                }
            }
            else
            {
                // With no recorded state the tags' current values are unknown, so every tag except
                // the target's is cleared explicitly. The target's tag is not written in this
                // branch.
                switch (newState)
                {
                    case CullState.Culled:
                        inViewOfCameraTagRW.ValueRW = false;
                        inPermittedRangeTagRW.ValueRW = false;
                        preinitTagRW.ValueRW = false;
                        break;

                    case CullState.InViewOfCamera:
                        culledTagRW.ValueRW = false;
                        inPermittedRangeTagRW.ValueRW = false;
                        preinitTagRW.ValueRW = false;
                        break;

                    case CullState.PreInitInCamera:
                        culledTagRW.ValueRW = false;
                        inPermittedRangeTagRW.ValueRW = false;
                        inViewOfCameraTagRW.ValueRW = false;
                        break;

                    case CullState.CloseToCamera:
                        culledTagRW.ValueRW = false;
                        inViewOfCameraTagRW.ValueRW = false;
                        preinitTagRW.ValueRW = false;
                        break;
                }
            }

            // Written after the tag updates so that the old state was still readable in the first
            // switch.
            cullComponent.State = newState;
        }
    }
}
