using System.IO;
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
            var output = new StringWriter();

            using (var player = new CityPlayer(output))
            {
                var options = PlayerOptions.Parse(new[] { "--frames", "480", "--roads", file, "--traffic", "6" });
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
            }

            var text = output.ToString();
            Assert.Contains("cars: 6, driving 6, waiting 0, idle 0", text);
            Assert.Contains("km/h at a light", text);
            Assert.Null(PlayerOptions.Parse(new[] { "--traffic", "6" }));
            Assert.Null(PlayerOptions.Parse(new[] { "--roads", file, "--traffic", "6", "--save-roads" }));
            File.Delete(file);
        }
    }
}
