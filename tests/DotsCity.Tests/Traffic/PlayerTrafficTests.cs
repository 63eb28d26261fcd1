using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DotsCity.Player;
using Xunit;

namespace DotsCity.Tests.Traffic
{
    public class PlayerTrafficTests
    {
        [Fact]
        public void PlayerDrivesTheCarsOfItsTrafficOptionOnTheRoadFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            var text = Run("--frames", "480", "--roads", file, "--traffic", "6");
            Assert.Contains("cars: 6, driving 6, waiting 0, idle 0", text);
            Assert.Contains("km/h at a light", text);
            Assert.Null(PlayerOptions.Parse(new[] { "--traffic", "6" }));
            Assert.Null(PlayerOptions.Parse(new[] { "--roads", file, "--traffic", "6", "--save-roads" }));
            File.Delete(file);
        }

        [Fact]
        public void PlayersHullPhysicsCarsFollowTheirLanesThroughTurnsAndStopForTheCarAheadNotTheGround()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            var text = Run("--frames", "1800", "--roads", file, "--traffic", "8", "--hull-physics");
            var places = Regex.Matches(text, @"car (\d+) on path \d+ at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)")
                .Select(m => (car: m.Groups[1].Value, x: float.Parse(m.Groups[2].Value) - 10, z: float.Parse(m.Groups[3].Value) - 10)).ToArray();
            Assert.All(places, p => Assert.True(System.Math.Abs(p.x) < 3.5f || System.Math.Abs(p.z) < 3.5f, $"car {p.car} off the road at {p.x + 10}, {p.z + 10}"));
            Assert.Contains(places.GroupBy(p => p.car), car => car.Any(p => System.Math.Abs(p.x) > 10) && car.Any(p => System.Math.Abs(p.z) > 10));
            Assert.Contains(" behind car ", text);
            Assert.DoesNotContain("cast hits a collider", text);
            File.Delete(file);
        }

        /// <summary>What the Player prints for these options.</summary>
        public static string Run(params string[] args)
        {
            var output = new StringWriter();

            using (var player = new CityPlayer(output))
            {
                var options = PlayerOptions.Parse(args);
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
            }

            return output.ToString();
        }
    }
}
