// Stand-in for the Unity player: the --roads run, feeding the road file to the scene's generator
// and printing the network once the frames are over.
using System.IO;
using Rentanix.DotsCity.RuntimeRoad;
using Unity.Entities;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class RoadSceneRun
    {
        private readonly TextWriter output;
        private readonly World world;
        private readonly bool saveRoads;
        private readonly RuntimeRoadManagerCustom manager;

        public RoadSceneRun(TextWriter output, World world, string file, bool saveRoads)
        {
            this.output = output;
            this.world = world;
            this.saveRoads = saveRoads;

            using var reader = File.OpenText(file);
            var paths = RoadScene.Read(reader);
            var (generator, roadManager) = RoadScene.Build();
            manager = roadManager;
            var segments = generator.CreateRoads(paths);
            output.WriteLine($"[frame {Time.frameCount}] {paths.Count} raw roads from {file} generated into {segments.Count} segments");
        }

        public void Finish()
        {
            RoadScene.Print(output, manager, world);

            if (saveRoads)
            {
                var asset = RoadScene.SaveAndReload(manager);
                PlayerLoopHost.RunFrame(Time.deltaTime);
                output.WriteLine($"Saved as a road network asset ({asset.PackedSegments.Count} packed segments) and loaded back:");
                RoadScene.Print(output, manager, world);
            }
        }
    }
}
