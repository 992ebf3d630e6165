// Stand-in for Unity's audio types (AudioSource, AudioClip, AudioListener, AudioType): values kept, no sound output.
namespace UnityEngine
{
    public enum AudioType { MPEG = 13, WAV = 20 }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    // Playing is tracked by time: isPlaying stays true for the clip's length unless looping or stopped.
    public sealed class AudioSource : Behaviour
    {
        float _startedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => _startedAt >= 0f && clip != null && (loop || Time.unscaledTime - _startedAt < clip.length);
        public void Play() => _startedAt = Time.unscaledTime;
        public void Stop() => _startedAt = -1f;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour { }
}
