#if UNITY_2021_2_OR_NEWER
namespace Unity.Entities.CodeGeneratedRegistry
{
    [UnityEngine.Scripting.Preserve]
    public class AssemblyTypeRegistry
    {
        static public readonly TypeRegistry TypeRegistry;
    }
}
#endif
