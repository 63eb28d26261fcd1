// Stand-in for UnityEngine.Screen (Unity engine): the size of the screen that nothing is drawn to.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
