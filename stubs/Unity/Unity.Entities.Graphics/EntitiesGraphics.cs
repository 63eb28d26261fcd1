// Stand-in for Unity.Entities.Graphics (Entities Graphics): the project imports the namespace and calls nothing in it.
namespace Unity.Entities.Graphics
{
    internal static class EntitiesGraphics
    {
    }
}
