/*
 * Pairs a source entity with its ConnectionSettings; the three properties each report whether one
 * flag is set, using HasFlagUnsafe.
 */
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    public struct AwaitingData
    {
        public Entity SourceEntity;
        public ConnectionSettings ConnectionSettings;
        public bool DefaultNode => ConnectionSettings.HasFlagUnsafe(ConnectionSettings.Default);
        public bool DefaultConnection => ConnectionSettings.HasFlagUnsafe(ConnectionSettings.DefaultConnection);
        public bool SubConnection => ConnectionSettings.HasFlagUnsafe(ConnectionSettings.SubConnection);
    }
}
