namespace Rentanix.Extensions
{
    public static class EditorSaver
    {
        /// <summary>
        /// Marks an edited object for saving in the editor; a player build has nothing to save.
        /// </summary>
        public static void SetObjectDirty(this UnityEngine.Object obj)
        {
        }
    }
}
