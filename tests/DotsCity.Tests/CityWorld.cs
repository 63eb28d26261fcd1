using System;
using Unity.Entities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotsCity.Tests
{
    /// <summary>
    /// The default world as the player creates it, with scene objects added the way a loaded
    /// scene has them, and frames of the player loop.
    /// </summary>
    public sealed class CityWorld : IDisposable
    {
        public CityWorld()
        {
            PlayerLoopHost.Reset();
            World = DefaultWorldInitialization.Initialize("Default World");
            PlayerLoopHost.RunLoadMethods();
        }

        public World World { get; }
        public EntityManager EntityManager => World.EntityManager;

        /// <summary>A scene object: created inactive, given its serialized values, then activated.</summary>
        public static T Add<T>(string name, Action<T> setup = null) where T : Component => DotsCity.Player.CityPlayer.AddInactive(name, setup);

        public void Frames(int count, float frameTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) PlayerLoopHost.RunFrame(frameTime);
        }

        public void Dispose()
        {
            World.Dispose();
            PlayerLoopHost.Reset();
        }
    }
}
