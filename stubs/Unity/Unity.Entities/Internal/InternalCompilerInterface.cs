// Stand-in for Unity.Entities.Internal (Unity Entities): the namespace the project names in a using; the source
// generator's helpers it holds are not needed without the generator.
namespace Unity.Entities.Internal
{
    public static class InternalCompilerInterface
    {
    }
}
