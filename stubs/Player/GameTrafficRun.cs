// Stand-in for the Unity player: the game's part for the traffic API of 005 (its code is not in the
// project), the --density, --zone and --vehicles options.
using System.Globalization;
using System.IO;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.ThirdParty.DormeLin;
using Unity.Mathematics;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class GameTrafficRun
    {
        private readonly TextWriter output;
        private readonly int density;
        private readonly TrafficManager trafficManager;
        private readonly GameVehiclesRun vehicles;

        public GameTrafficRun(TextWriter output, PlayerOptions options)
        {
            this.output = output;
            density = options.Density;
            CityPlayer.AddInactive<UnityMainThreadDispatcher>("Main Thread Dispatcher", null);
            var settings = CityPlayer.AddInactive<TrafficSpawnerSettingsAuthoring>("Traffic Spawner Settings", null);
            trafficManager = CityPlayer.AddInactive<TrafficManager>("Traffic Manager", manager => manager.settings = settings);

            if (options.Vehicles != null)
            {
                vehicles = new GameVehiclesRun(output, options.Vehicles);
            }

            if (options.Zone != null)
            {
                var zone = options.Zone.Value;
                TrafficPositionQueryManager.instance.CreateZoneWatcher(zone.xyz, zone.w,
                    car => output.WriteLine($"[frame {Time.frameCount}] car {car.Index} entered the zone at {(Vector3)zone.xyz} r={zone.w}"));
            }
        }

        /// <summary>The game sets its density once the first cars drive, after the first second.</summary>
        public void Frame()
        {
            vehicles?.Frame();

            if (density > 0 && Time.frameCount == 60)
            {
                trafficManager.SetTrafficDensity(density);
                output.WriteLine($"[frame {Time.frameCount}] traffic density set to {density}");
            }
        }

        public void Print() => vehicles?.Print();

        public static float4? ParseZone(string value)
        {
            var parts = value.Split(',');
            var numbers = new float[4];

            for (int i = 0; i < 4; i++)
            {
                if (parts.Length != 4 || !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                {
                    return null;
                }
            }

            return new float4(numbers[0], numbers[1], numbers[2], numbers[3]);
        }
    }
}
