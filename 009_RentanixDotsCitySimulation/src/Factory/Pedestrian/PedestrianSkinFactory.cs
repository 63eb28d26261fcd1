using System.Collections.Generic;
using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Factory.Pedestrian
{
    /// <summary>
    /// The pedestrians' hybrid skins: a pooled GameObject (with its PedestrianEntityRef and Animator) for each skin
    /// index of the pedestrian prefabs.
    /// </summary>
    public class PedestrianSkinFactory : MonoBehaviour
    {
        [SerializeField] private List<GameObject> skins = new List<GameObject>();

        public GameObject SpawnSkin(int skinIndex)
        {
            return PoolManager.Instance.PoolForObject(skins[skinIndex % skins.Count]).Pop(null);
        }
    }
}
