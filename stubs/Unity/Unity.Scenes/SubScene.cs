// Stand-in for Unity.Scenes (Unity engine): just what this project calls.
using UnityEngine;

namespace Unity.Scenes
{
    /// <summary>The scene object that holds a sub-scene's baked entities.</summary>
    public class SubScene : MonoBehaviour
    {
    }
}
