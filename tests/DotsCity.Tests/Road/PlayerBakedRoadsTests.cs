/*
 * Runs the command-line city player with baking, four cars and four pedestrians on a three-road
 * file for 240 frames. It then checks the segment and world counts it prints.
 */
using System.IO;
using System.Text.RegularExpressions;
using DotsCity.Player;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class PlayerBakedRoadsTests
    {
        [Fact]
        public void PlayerBakesTheRoadFileAndRunsTrafficAndPedestriansOnIt()
        {
            var file = Path.GetTempFileName();
            // Each line is one road: a leading number followed by space-separated x,y,z waypoints.
            File.WriteAllText(file, "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n0 110,0,10 110,0,110\n");
            var output = new StringWriter();

            // The using block disposes the player, so its run is over before the output is read.
            using (var player = new CityPlayer(output))
            {
                var options = PlayerOptions.Parse(new[] { "--frames", "240", "--roads", file, "--baked", "--traffic", "4", "--pedestrians", "4" });
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
            }

            File.Delete(file);
            var text = output.ToString();
            Assert.Contains("Baked road network: 7 segments", text);
            Assert.Contains("World: 20 traffic lane nodes, 24 graph paths, 100 pedestrian nodes (12 at crosswalks), 2 light handlers", text);
            // The pattern accepts any of 1 to 4 cars driving rather than an exact number.
            Assert.Matches(new Regex(@"cars: 4, driving [1-4]"), text);
            Assert.Contains("pedestrians: 4", text);
        }
    }
}
