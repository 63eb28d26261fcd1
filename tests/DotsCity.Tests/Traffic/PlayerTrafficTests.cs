/*
 * Runs the Player program in-process and checks what it prints and how it refuses input. Run
 * parses the arguments, starts a CityPlayer that writes into a StringWriter, runs the number of
 * frames and the frame time the options give, and returns the text. The tests share a roads file
 * of two straight roads: one runs along x at z = 10 and one along z at x = 10, so they cross at
 * (10, 0, 10). They match lines of the printed text, and one also calls Program.Main directly to
 * read its exit code and its error output.
 */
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
            // All 6 requested cars must be reported as driving, with none waiting or idle, after
            // 480 frames.
            Assert.Contains("cars: 6, driving 6, waiting 0, idle 0", text);
            Assert.Contains("km/h at a light", text);
            // Parse returns null for --traffic without --roads, and again when --save-roads is
            // added.
            Assert.Null(PlayerOptions.Parse(new[] { "--traffic", "6" }));
            Assert.Null(PlayerOptions.Parse(new[] { "--roads", file, "--traffic", "6", "--save-roads" }));
            File.Delete(file);
        }

        [Fact]
        public void PlayersHullPhysicsCarsFollowTheirLanesThroughTurnsAndStopForTheCarAheadNotTheGround()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");

            // Pinned generators: a hull rolling backward at a back-off's end (52), a hull reversing to its back-off point (93),
            // a car stopped at its light turned off its way, its cast level just over the ground (71).
            foreach (var seed in new[] { 52, 93, 71 })
            {
                UnityEngine.Random.InitState(seed);
                var text = Run("--frames", "1800", "--roads", file, "--traffic", "8", "--hull-physics");
                // Captures the car id and the x and z of each printed position, then subtracts 10
                // so both are measured from the crossing.
                var places = Regex.Matches(text, @"car (\d+) on path \d+ at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)")
                    .Select(m => (car: m.Groups[1].Value, x: float.Parse(m.Groups[2].Value) - 10, z: float.Parse(m.Groups[3].Value) - 10)).ToArray();
                // Each sampled position must lie within 3.5 m of one road's centre line. For
                // example, x = 12 gives p.x = 2 and passes, whatever z is.
                Assert.All(places, p => Assert.True(System.Math.Abs(p.x) < 3.5f || System.Math.Abs(p.z) < 3.5f, $"seed {seed}: car {p.car} off the road at {p.x + 10}, {p.z + 10}"));
                // At least one car must have been seen more than 10 m out along both axes, so it
                // drove on both roads and turned between them.
                Assert.Contains(places.GroupBy(p => p.car), car => car.Any(p => System.Math.Abs(p.x) > 10) && car.Any(p => System.Math.Abs(p.z) > 10));
                Assert.Contains(" behind car ", text);
                Assert.DoesNotContain("cast hits a collider", text);
            }

            File.Delete(file);
        }

        [Fact]
        public void PlayersVehicleOrdersAllRunAndAMalformedLineOfAnyInputFileIsRefusedWithItsMessageAndExitCode2()
        {
            // This local helper hides System.IO.File, which is why its body spells out the full
            // name.
            string File(string text)
            {
                var file = Path.GetTempFileName();
                System.IO.File.WriteAllText(file, text);
                return file;
            }

            var roads = File("0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            // Each line of the orders file starts with the frame it runs at, so orders are issued
            // at frames 0, 20, 30, 40 and 50 of the 60-frame run.
            var orders = File("0 spawn 1 -80,0,10 100,0,10\n0 spawn-to-base 2 10,0,-80 10,0,100\n0 early 3 -85,0,10 100,0,10\n20 show-path 1\n20 hide-path 1\n"
                + "30 exit 3 -85,0,10 8.5\n30 reach -80,0,10 100,0,10\n40 move 1 10,0,100\n40 move-to-base 2 -80,0,10\n40 rights 1\n50 reset\n50 destroy 2\n");
            var text = Run("--frames", "60", "--roads", roads, "--traffic", "2", "--vehicles", orders);
            Assert.Contains("[frame 30] exit 3 -85,0,10 8.5 -> True", text);
            Assert.Contains("[frame 50] destroy 2", text);

            // Each case pairs one bad line with arguments whose last option takes the file path
            // that is appended below.
            foreach (var (line, args) in new[]
            {
                ("parking 27,0", new[] { "--roads" }),
                ("lanes two", new[] { "--baked", "--roads" }),
                ("bench 2,0 2", new[] { "--roads", roads, "--pedestrians", "2", "--ped-nodes" }),
                ("0 spawn 1 -80,0,10", new[] { "--roads", roads, "--traffic", "1", "--vehicles" }),
            })
            {
                var error = new StringWriter();
                // Main writes to the console, so both writers are swapped for StringWriters and
                // then put back. Otherwise the next case and the rest of the test run would print
                // into them.
                var (stdout, stderr) = (System.Console.Out, System.Console.Error);
                System.Console.SetOut(new StringWriter());
                System.Console.SetError(error);
                var code = DotsCity.Player.Program.Main(args.Append(File(line + "\n")).ToArray());
                System.Console.SetOut(stdout);
                System.Console.SetError(stderr);
                Assert.Equal(2, code);
                Assert.StartsWith($"malformed line '{line}'", error.ToString());
            }
        }

        /// <summary>What the Player prints for these options.</summary>
        public static string Run(params string[] args)
        {
            // Everything the player prints goes into this writer, and it is read only after the
            // player has been disposed.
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
