// Stand-in for the Unity player: creates the default world, builds the scene a Unity scene would
// hold, runs the player loop frame by frame and prints what a person would see.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DotsCity.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = PlayerOptions.Parse(args);
            if (options == null)
            {
                Console.Error.WriteLine(PlayerOptions.Usage);
                return 2;
            }

            using var player = new CityPlayer(Console.Out);

            try
            {
                player.Start(options);
            }
            catch (System.IO.InvalidDataException e)
            {
                // A malformed line of an input file is refused as a wrong option is.
                Console.Error.WriteLine(e.Message);
                return 2;
            }

            if (options.NordeDex != null)
                NordeDexStart.Start(options.NordeDex, Console.Out);
            player.Run(options.Frames, options.FrameTime);
            if (options.NordeDex != null)
                NordeDexStart.Stop(Console.Out);
            return 0;
        }
    }

    public sealed class PlayerOptions
    {
        public const string Usage = "usage: Player [--frames N] [--frame-time SECONDS] [--roads FILE [--baked [--public] | --save-roads] [--traffic CARS [--avoidance simple|advanced] [--density N] [--zone X,Y,Z,R] [--car-route X,Y,Z] [--vehicles FILE] [--custom-physics | --hull-physics]] [--pedestrians N [--ped-nodes FILE] [--ped-skins gpu|hybrid-gpu]] [--astar] [--select traffic|pedestrians [--click FRAME:X,Y,Z|car|pedestrian]...]] [--sound] [--nordedex URL]";

        public int Frames { get; private set; } = 300;
        public float FrameTime { get; private set; } = 1f / 60f;
        public string Roads { get; private set; }
        public bool SaveRoads { get; private set; }
        public bool Baked { get; private set; }
        public bool Public { get; private set; }
        public int Traffic { get; private set; }
        public int Pedestrians { get; private set; }
        public Vector3? CarRoute { get; private set; }
        public string Select { get; private set; }
        public System.Collections.Generic.SortedDictionary<int, string> Clicks { get; } = new System.Collections.Generic.SortedDictionary<int, string>();
        public string PedestrianNodes { get; private set; }
        public string PedestrianSkins { get; private set; }
        public bool Sound { get; private set; }
        public bool Astar { get; private set; }
        public bool CustomPhysics { get; private set; }
        public bool HullPhysics { get; private set; }
        public string NordeDex { get; private set; }
        public int Density { get; private set; }
        public string Vehicles { get; private set; }
        public string Avoidance { get; private set; } = "simple";
        public Unity.Mathematics.float4? Zone { get; private set; }

        public static PlayerOptions Parse(string[] args)
        {
            var options = new PlayerOptions();

            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;

                switch (args[i])
                {
                    case "--frames" when int.TryParse(value, out var frames) && frames >= 0:
                        options.Frames = frames;
                        i++;
                        break;
                    case "--frame-time" when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var frameTime) && frameTime > 0:
                        options.FrameTime = frameTime;
                        i++;
                        break;
                    case "--nordedex" when value != null:
                        options.NordeDex = value;
                        i++;
                        break;
                    case "--roads" when value != null:
                        options.Roads = value;
                        i++;
                        break;
                    case "--traffic" when int.TryParse(value, out var cars) && cars > 0:
                        options.Traffic = cars;
                        i++;
                        break;
                    case "--pedestrians" when int.TryParse(value, out var pedestrians) && pedestrians >= 0:
                        options.Pedestrians = pedestrians;
                        i++;
                        break;
                    case "--select" when value == "traffic" || value == "pedestrians":
                        options.Select = value;
                        i++;
                        break;
                    case "--click" when value != null && value.Split(':') is var click && click.Length == 2 && int.TryParse(click[0], out var frame)
                        && (click[1] == "car" || click[1] == "pedestrian" || TryParsePoint(click[1], out _)):
                        options.Clicks[frame] = click[1];
                        i++;
                        break;
                    case "--car-route" when TryParsePoint(value, out var point):
                        options.CarRoute = point;
                        i++;
                        break;
                    case "--vehicles" when value != null:
                        options.Vehicles = value;
                        i++;
                        break;
                    case "--ped-nodes" when value != null:
                        options.PedestrianNodes = value;
                        i++;
                        break;
                    case "--ped-skins" when value == "gpu" || value == "hybrid-gpu":
                        options.PedestrianSkins = value;
                        i++;
                        break;
                    case "--density" when int.TryParse(value, out var density) && density >= 0:
                        options.Density = density;
                        i++;
                        break;
                    case "--zone" when value != null && GameTrafficRun.ParseZone(value) != null:
                        options.Zone = GameTrafficRun.ParseZone(value);
                        i++;
                        break;
                    case "--avoidance" when value == "simple" || value == "advanced":
                        options.Avoidance = value;
                        i++;
                        break;
                    case "--save-roads":
                        options.SaveRoads = true;
                        break;
                    case "--public":
                        options.Public = true;
                        break;
                    case "--baked":
                        options.Baked = true;
                        break;
                    case "--astar":
                        options.Astar = true;
                        break;
                    case "--custom-physics":
                        options.CustomPhysics = true;
                        break;
                    case "--hull-physics":
                        options.HullPhysics = true;
                        break;
                    case "--sound":
                        options.Sound = true;
                        break;
                    default:
                        return null;
                }
            }

            // Replacing the roads under traffic needs the next-path map, which waits for the
            // pedestrian spawn settings that come with the pedestrians. Density, zone, vehicles, car route, car selection and custom or hull physics need cars.
            if ((options.Density > 0 || options.Zone != null || options.Vehicles != null || options.CarRoute != null || options.Select == "traffic" || options.CustomPhysics || options.HullPhysics) && options.Traffic == 0
                || (options.CustomPhysics && options.HullPhysics)
                || (options.Select == "pedestrians" && options.Pedestrians == 0) || (options.Clicks.Count > 0 && options.Select == null) || (options.Select == "traffic" && options.CarRoute != null))
            {
                return null;
            }

            return (options.Public && !options.Baked) || ((options.PedestrianNodes != null || options.PedestrianSkins != null) && options.Pedestrians == 0) || ((options.SaveRoads || options.Traffic > 0 || options.Pedestrians > 0 || options.Astar || options.Baked) && options.Roads == null) || (options.SaveRoads && options.Traffic > 0 && options.Pedestrians == 0) || (options.Baked && options.SaveRoads) ? null : options;
        }

        /// <summary>
        /// Parses a line of an input file; a malformed one (a word that is not a number or a point x,y,z, a value missing,
        /// an unknown kind) is refused with an InvalidDataException naming the line.
        /// </summary>
        public static T ParseLine<T>(string line, Func<T> parse)
        {
            try
            {
                return parse();
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is System.Collections.Generic.KeyNotFoundException)
            {
                throw new System.IO.InvalidDataException($"malformed line '{line.Trim()}': {e.Message}", e);
            }
        }

        public static bool TryParsePoint(string value, out Vector3 point)
        {
            var parts = value?.Split(',') ?? new string[0];
            var numbers = new float[3];
            point = default;

            if (parts.Length != 3 || !parts.Select((part, i) => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])).All(ok => ok))
            {
                return false;
            }

            point = new Vector3(numbers[0], numbers[1], numbers[2]);
            return true;
        }
    }
}
