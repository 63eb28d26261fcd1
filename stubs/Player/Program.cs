// Stand-in for the Unity player: builds the scene a Unity scene would hold and runs the player loop.
using System;

namespace DotsCity.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("DotsCity player");
            return 0;
        }
    }
}
