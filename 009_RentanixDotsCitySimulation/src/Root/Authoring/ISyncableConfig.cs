/*
 * Contract for config objects that synchronize their settings when SyncConfig is called.
 */
namespace Rentanix.DotsCity.Simulation.Root.Authoring
{
    public interface ISyncableConfig
    {
        void SyncConfig();
    }
}
