// Stand-in for the Unity player: the sound part of the scene (the sound service with its audio
// source prefab and sound assets) and what a person hears.
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Sound;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Sound.Pedestrian;
using UnityEngine;

namespace DotsCity.Player
{
    public static class SoundScene
    {
        public const int CrowdSoundId = 1;
        public const int EngineSoundId = 2;
        public const int HornSoundId = 3;

        /// <summary>The sound settings of the sub-scene: the crowd ambience, the car sound distance and the vehicle collection (car model 0, the engine sound).</summary>
        public static void BuildSubScene(Transform content)
        {
            var crowd = new GameObject("Crowd Sound");
            crowd.transform.SetParent(content, false);
            crowd.AddComponent<CrowdSoundAuthoring>().SoundId = CrowdSoundId;
            crowd.AddComponent<CarSoundCommonConfigAuthoring>();
            var vehicles = ScriptableObject.CreateInstance<VehicleDataCollection>();
            vehicles.VehicleDataList.Add(new VehicleData { ID = 0 });
            vehicles.SharedCarSoundData[CarSoundType.EngineLoop] = Sound(EngineSoundId, "engine", 2f, true);
            crowd.AddComponent<VehicleDataHolder>().SetConfig(vehicles);

            // The crowd follows the pedestrians of the NPC hash map, which the traffic settings register when there are cars.
            if (content.GetComponentsInChildren<NpcCommonConfigAuthoring>(true).Length == 0) AddNpcHashMap(crowd);
        }

        /// <summary>The NPC settings with the NPC hash map registered.</summary>
        public static void AddNpcHashMap(GameObject owner)
        {
            var npc = ScriptableObject.CreateInstance<NpcCommonSettingsConfig>();
            RoadScene.SetField(npc, "registerHashmap", true);
            RoadScene.SetField(owner.AddComponent<NpcCommonConfigAuthoring>(), "npcCommonSettingsConfig", npc);
        }

        /// <summary>The sound service with an audio source prefab and three sounds: crowd ambience and engine (looping), a horn of one second.</summary>
        public static BuiltInSoundService AddSoundService()
        {
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var prefab = new GameObject("Audio Source").AddComponent<AudioSourceBehaviour>();
            prefab.transform.SetParent(prefabs.transform, false);

            return CityPlayer.AddInactive<BuiltInSoundService>("Sound Service", service =>
            {
                service.SourcePrefab = prefab;
                service.Sounds.Add(Sound(CrowdSoundId, "crowd", 10f, true));
                service.Sounds.Add(Sound(EngineSoundId, "engine", 2f, true));
                service.Sounds.Add(Sound(HornSoundId, "horn", 1f, false));
            });
        }

        /// <summary>The player: a scene object at the cull point whose entity (RuntimeEntityAuthoring) is a player pedestrian.</summary>
        public static RuntimeEntityAuthoring AddPlayer() =>
            CityPlayer.AddInactive<RuntimeEntityAuthoring>("Player", player => player.HybridComponents.Add(ScriptableObject.CreateInstance<Rentanix.DotsCity.Simulation.Hybrid.PlayerNpcHybridComponent>()));

        private static SoundData Sound(int id, string name, float seconds, bool loop)
        {
            var sound = ScriptableObject.CreateInstance<SoundData>();
            sound.Id = id;
            sound.Clip = AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
            sound.Loop = loop;
            return sound;
        }

        /// <summary>The audio sources of the service that are playing, with their clip, volume and place.</summary>
        public static AudioSourceBehaviour[] Playing(BuiltInSoundService service) =>
            service.GetComponentsInChildren<AudioSourceBehaviour>(true).Where(s => s.AudioSource != null && s.AudioSource.isPlaying).ToArray();

        public static void Print(TextWriter output, BuiltInSoundService service)
        {
            var playing = Playing(service);
            output.WriteLine($"  sounds playing: {playing.Length}");

            foreach (var source in playing)
            {
                output.WriteLine($"  sound {source.AudioSource.clip.name} volume {source.AudioSource.volume:0.00} at {source.Transform.position}{(source.AudioSource.loop ? " loop" : "")}");
            }
        }
    }
}
