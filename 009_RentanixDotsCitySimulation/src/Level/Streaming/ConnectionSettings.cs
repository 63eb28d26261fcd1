using System;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// How a node of a streamed section is connected.
    /// </summary>
    [Flags]
    public enum ConnectionSettings
    {
        Default = 1 << 0,
        DefaultConnection = 1 << 1,
        SubConnection = 1 << 2,
    }
}
