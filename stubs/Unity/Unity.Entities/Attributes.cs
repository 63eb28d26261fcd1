// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;

namespace Unity.Entities
{
    /// <summary>
    /// These attributes only store their constructor arguments; any effect on system order, world
    /// filtering or job queries comes from the code that reads them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType) { GroupType = groupType; }
        public Type GroupType { get; }
        public bool OrderFirst { get; set; }
        public bool OrderLast { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType) { SystemType = systemType; }
        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType) { SystemType = systemType; }
        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Assembly)]
    public sealed class DisableAutoCreationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class DisableAutoTypeRegistrationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class RequireMatchingQueriesForUpdateAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class InternalBufferCapacityAttribute : Attribute
    {
        public InternalBufferCapacityAttribute(int capacity) { Capacity = capacity; }
        public int Capacity { get; }
    }

    /// <summary>A component that exists only while baking and is stripped from the result.</summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class TemporaryBakingTypeAttribute : Attribute { }

    [Flags]
    public enum WorldSystemFilterFlags : uint
    {
        Default = 1 << 0,
        Disabled = 1 << 1,
        Editor = 1 << 2,
        LocalSimulation = 1 << 3,
        ServerSimulation = 1 << 4,
        ClientSimulation = 1 << 5,
        ThinClientSimulation = 1 << 6,
        Streaming = 1 << 7,
        ProcessAfterLoad = 1 << 8,
        EntitySceneOptimizations = 1 << 9,
        BakingSystem = 1 << 10,
        PostBakingSystem = 1 << 11,
        Baking = BakingSystem | PostBakingSystem,
        Presentation = 1 << 12,
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class WorldSystemFilterAttribute : Attribute
    {
        public WorldSystemFilterAttribute(WorldSystemFilterFlags flags, WorldSystemFilterFlags childDefaults = WorldSystemFilterFlags.Default)
        {
            FilterFlags = flags;
            ChildDefaultFilterFlags = childDefaults;
        }

        public WorldSystemFilterFlags FilterFlags { get; }
        public WorldSystemFilterFlags ChildDefaultFilterFlags { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithAllAttribute : Attribute
    {
        public WithAllAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithNoneAttribute : Attribute
    {
        public WithNoneAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithAnyAttribute : Attribute
    {
        public WithAnyAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithDisabledAttribute : Attribute
    {
        public WithDisabledAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithPresentAttribute : Attribute
    {
        public WithPresentAttribute(params Type[] types) { Types = types; }
        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class WithOptionsAttribute : Attribute
    {
        public WithOptionsAttribute(EntityQueryOptions options) { Options = options; }
        public EntityQueryOptions Options { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityIndexInQueryAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ChunkIndexInQueryAttribute : Attribute { }
}
