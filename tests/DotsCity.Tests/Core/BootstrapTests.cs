/*
 * Runs the scene bootstrap in a test world and checks three things: the order of its start-up
 * calls, how settings are looked up, and the destruction of entities whose lifetime has run out.
 * The test initializers record into one static list, so a test that reads the list clears it
 * first.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Core.Destroy;
using Rentanix.DotsCity.Core.Settings;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class BootstrapTests
    {
        /// <summary>
        /// It is static so that initializers created by the world can write to it, and every test
        /// in this class shares it.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        public class RecordingInitializer : InitializerBase
        {
            public override void Initialize() => Calls.Add("initializer");
        }

        public class RecordingSettingsInitializer : CitySettingsInitializerBase<GeneralSettingDataCore>
        {
            public override void Initialize() => Calls.Add("settings");
        }

        public class OtherSettings : GeneralSettingDataCore { }

        [Fact]
        public void BootstrapInitializesSettingsFirstThenRaisesEntityLoadedOnce()
        {
            using var city = new CityWorld();
            // It is cleared after the world is built so that entries left by earlier tests don't
            // count.
            Calls.Clear();
            System.Action loaded = () => Calls.Add("loaded");
            SceneBootstrapBase.OnEntityLoaded += loaded;

            try
            {
                // The objects are added as initializer, settings, bootstrap, yet the expected
                // order below puts settings first.
                CityWorld.Add<RecordingInitializer>("Initializer");
                CityWorld.Add<RecordingSettingsInitializer>("Settings");
                CityWorld.Add<SceneBootstrapBase>("Bootstrap");
                city.Frames(3);
            }
            finally
            {
                // The event is static, so the handler is removed even when the body throws;
                // otherwise it would fire in later tests.
                SceneBootstrapBase.OnEntityLoaded -= loaded;
            }

            Assert.Equal(new[] { "settings", "initializer", "loaded" }, Calls);
            Assert.NotEqual(default, city.World.GetExistingSystem<LifeTimeEntitySystem>());
            Assert.NotEqual(default, city.World.GetExistingSystem<CalcCameraCustomCullingPreinitSystem>());
        }

        [Fact]
        public void SettingsAreReadThroughTheInitializer()
        {
            using var city = new CityWorld();
            var settings = ScriptableObject.CreateInstance<GeneralSettingDataCore>();
            settings.DOTSSimulation = false;
            var initializer = CityWorld.Add<CitySettingsInitializerBase<GeneralSettingDataCore>>("Settings", i => i.Settings = settings);

            // GetSettings returns the stored object when asked for its own type. It returns null
            // for OtherSettings, a subclass that the stored object is not an instance of.
            Assert.Same(settings, initializer.GetSettings<GeneralSettingDataCore>());
            Assert.Null(initializer.GetSettings<OtherSettings>());
            Assert.False(initializer.DOTSSimulation);
        }

        [Fact]
        public void EntitiesWhoseLifetimeRanOutAreDestroyed()
        {
            using var city = new CityWorld();
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var manager = city.EntityManager;
            var shortLived = manager.CreateEntity();
            manager.AddComponentData(shortLived, new LifeTimeComponent { DestroyTimeStamp = 0.5f });
            var longLived = manager.CreateEntity();
            manager.AddComponentData(longLived, new LifeTimeComponent { DestroyTimeStamp = 100f });

            // 20 frames of 0.02 s make 0.4 s, short of the 0.5 s stamp. The next 10 frames reach
            // 0.6 s, past the stamp, while the entity stamped 100 s remains.
            city.Frames(20, 0.02f);
            Assert.True(manager.Exists(shortLived));

            city.Frames(10, 0.02f);
            Assert.False(manager.Exists(shortLived));
            Assert.True(manager.Exists(longLived));
        }
    }
}
