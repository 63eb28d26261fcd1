using UnityEngine;

namespace Rentanix.Extensions
{
    /// <summary>
    /// The mouse as the project reads it.
    /// </summary>
    public static class InputExtension
    {
        public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

        public static Vector3 GetMousePosition() => Input.mousePosition;
    }
}
