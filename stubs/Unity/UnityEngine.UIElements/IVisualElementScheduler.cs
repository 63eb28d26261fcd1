// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }
}
