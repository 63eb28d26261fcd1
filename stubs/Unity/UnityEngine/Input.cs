// Stand-in for UnityEngine.Input (Unity engine): the mouse the project reads. There is no device:
// the host presses a button at a screen position with PressMouseButton (stand-in only), and it
// reads as down during the next frame.
namespace UnityEngine
{
    public static class Input
    {
        private static int s_pressedButton = -1;
        private static int s_pressedFrame = -1;

        public static Vector3 mousePosition { get; private set; }

        public static bool GetMouseButtonDown(int button) => button == s_pressedButton && Time.frameCount == s_pressedFrame;

        public static void PressMouseButton(int button, Vector3 screenPosition)
        {
            mousePosition = screenPosition;
            s_pressedButton = button;
            s_pressedFrame = Time.frameCount + 1;
        }
    }
}
