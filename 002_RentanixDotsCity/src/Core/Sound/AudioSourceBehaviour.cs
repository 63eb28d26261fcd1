using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Core.Sound
{
    /// <summary>
    /// A pooled audio source that a sound entity plays through. Nothing plays until Play or Replay;
    /// with auto release it goes back to its pool once it has played to the end.
    /// </summary>
    public class AudioSourceBehaviour : MonoBehaviour
    {
        [SerializeField] private float fadeoutDuration = 0.5f;

        private AudioSource audioSource;
        private float volume = 1f;
        private bool fading;
        private bool autoRelease;
        private bool started;

        public Transform Transform => transform;

        public AudioSource AudioSource => audioSource;

        private void Awake()
        {
            audioSource = GetComponent<AudioSource>();

            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }
        }

        public void Initialize(SoundData soundData, bool autoRelease)
        {
            audioSource.clip = soundData.Clip;
            audioSource.loop = soundData.Loop;
            this.autoRelease = autoRelease;
            started = false;
            fading = false;
        }

        public void Play()
        {
            fading = false;
            audioSource.volume = volume;
            audioSource.Play();
            started = true;
        }

        public void Stop()
        {
            fading = false;
            audioSource.Stop();
        }

        /// <summary>
        /// Lowers the volume to silence over the fade-out duration, then stops.
        /// </summary>
        public void StopFadeout()
        {
            fading = audioSource.isPlaying;
        }

        public void Replay()
        {
            audioSource.Stop();
            Play();
        }

        public void SetVolume(float volume)
        {
            this.volume = volume;

            if (!fading)
            {
                audioSource.volume = volume;
            }
        }

        public void SetPitch(float pitch)
        {
            audioSource.pitch = pitch;
        }

        /// <summary>
        /// Stops and hands the source back to its pool.
        /// </summary>
        public void Release()
        {
            Stop();
            started = false;
            gameObject.ReturnToPool();
        }

        private void Update()
        {
            if (fading)
            {
                audioSource.volume -= volume * Time.deltaTime / fadeoutDuration;

                if (audioSource.volume <= 0)
                {
                    Stop();
                }
            }

            if (autoRelease && started && !audioSource.isPlaying)
            {
                Release();
            }
        }
    }
}
