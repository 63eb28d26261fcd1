/*
 * Blob graph holding an array of PathBlobData paths, which systems read through
 * PathGraphReference.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct PathBlobDataGraph
    {
        public BlobArray<PathBlobData> Paths;
    }

    public struct PathGraphReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<PathBlobDataGraph> Graph;
    }
}
