// Stand-in for UnityEngine.AudioSource (Unity engine): keeps its clip, volume, pitch, loop and play
// state; a clip that does not loop stops playing once its length (at this pitch) has passed. Plays nothing.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float startTime;
        private float volumeValue = 1f;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;

        public float volume
        {
            get => volumeValue;
            set => volumeValue = Mathf.Clamp01(value);
        }

        public bool isPlaying => playing && (loop || clip == null || (Time.time - startTime) * Mathf.Abs(pitch) < clip.length);

        public void Play()
        {
            playing = true;
            startTime = Time.time;
        }

        public void Stop() => playing = false;
    }
}
