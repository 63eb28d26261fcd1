using UnityEngine;

namespace Rentanix.DotsCity.Events
{
    /// <summary>
    /// The engine's script execution order under its long name, for the trigger node scripts.
    /// </summary>
    public sealed class DefaultExecutionOrderAttribute : DefaultExecutionOrder
    {
        public DefaultExecutionOrderAttribute(int order) : base(order)
        {
        }
    }
}
