/*
 * Holds a transparent material reachable through the static Instance set in Awake.
 */
using UnityEngine;

public class MaterialRegistry : MonoBehaviour
{
    public Material transparentMaterial;

    public static MaterialRegistry Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}
