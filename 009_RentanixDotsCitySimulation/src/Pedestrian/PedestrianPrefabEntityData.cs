/*
 * Asset that maps a string key to a list of pedestrian authoring prefabs, editable in the
 * Inspector.
 */
using Rentanix.Collections.Dictionary;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [CreateAssetMenu(fileName = "PedestrianPrefabEntityData", menuName = "Rentanix/City/Configs/Level/Pedestrian/PedestrianPrefabEntityData")]
    public class PedestrianPrefabEntityData : ScriptableObject
    {
        /// <summary>
        /// The list is wrapped in its own Serializable class so that it can be used as a dictionary
        /// value.
        /// </summary>
        [System.Serializable]
        public class PrefabList
        {
            public List<PedestrianAuthoring> List = new List<PedestrianAuthoring>();
        }

        /// <summary>
        /// Concrete subclass that lets the generic dictionary be serialized as the field below.
        /// </summary>
        [System.Serializable] public class PedestrianEntityPrefabDataDictionary : AbstractSerializableDictionary<string, PrefabList> { };

        [SerializeField]
        private PedestrianEntityPrefabDataDictionary pedestrianEntityPrefabData;

        public PedestrianEntityPrefabDataDictionary PedestrianEntityPrefabData => pedestrianEntityPrefabData;
    }
}
