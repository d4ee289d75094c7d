// Stand-in for Unity's audio and particle force fields (AudioModule, ParticleSystemModule): clips keep
// their samples, sources their settings and play state; nothing is heard. Written from the plug-in's calls.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0 || offsetSamples * channels + values.Length > data.Length) return false;
            values.CopyTo(data, offsetSamples * channels);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, even after a non-looping clip would have
        /// ended; in Unity it turns false once playback finishes.
        /// </summary>
        public void Play() { isPlaying = clip; }
        public void Stop() { isPlaying = false; }
    }

    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public float gravity { get; set; }
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
    }
}
