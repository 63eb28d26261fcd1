namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// One baked path of PathBlobDataGraph.
    /// </summary>
    public struct PathBlobData
    {
    }
}
