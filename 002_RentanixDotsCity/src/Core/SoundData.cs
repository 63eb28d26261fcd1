using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// A sound asset: the id sound entities and configs name it by, its clip and whether the clip loops.
    /// </summary>
    public class SoundData : ScriptableObject
    {
        [SerializeField] private int id;
        [SerializeField] private AudioClip clip;
        [SerializeField] private bool loop;

        public int Id { get => id; set => id = value; }
        public AudioClip Clip { get => clip; set => clip = value; }
        public bool Loop { get => loop; set => loop = value; }
    }
}
