/*
 * Runs the player with --save-roads on a two-road file. The player builds the roads, packs them
 * into a road network asset and loads them back. The world summary must appear twice with
 * identical counts, once for the built roads and once for the reloaded ones.
 */
using System.IO;
using DotsCity.Player;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class PlayerRoadsTests
    {
        [Fact]
        public void PlayerBuildsTheRoadFileAndReloadsItFromAnAsset()
        {
            var file = Path.GetTempFileName();
            // The line starting with # is not a road, which is why only 2 raw roads are reported.
            File.WriteAllText(file, "# a crossing\n0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            var output = new StringWriter();

            using (var player = new CityPlayer(output))
            {
                var options = PlayerOptions.Parse(new[] { "--frames", "3", "--roads", file, "--save-roads" });
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
            }

            var text = output.ToString();
            Assert.Contains("2 raw roads", text);
            Assert.Contains("Saved as a road network asset (5 packed segments) and loaded back", text);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "World: 16 traffic lane nodes, 20 graph paths, 80 pedestrian nodes, 2 light handlers").Count);
            // One printed path, checked with its lane links, its length and its speed limit.
            Assert.Contains("node 0 lane 0 -> node 1 lane 0, 92.9 m, 60 km/h", text);
            File.Delete(file);
        }
    }
}
