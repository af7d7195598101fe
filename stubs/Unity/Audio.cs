// Stand-in for Unity's audio (not the real engine): no sound; AudioSource and AudioClip are data holders with the
// members the code uses.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        bool _playing;
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public float time { get; set; }
        public bool isPlaying => _playing && clip != null && isActiveAndEnabled;
        /// <summary>
        /// Play only sets a flag: no sound plays and time never advances, and isPlaying stays true
        /// until Stop or Pause, where in Unity it turns false once a non-looping clip ends.
        /// </summary>
        public void Play() => _playing = true;
        public void Stop() => _playing = false;
        public void Pause() => _playing = false;
        public void UnPause() => _playing = true;
        /// <summary>
        /// Does nothing here; Unity plays the clip once at the volume scale without changing clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        /// <summary>The curve last set for the type, or null.</summary>
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : null;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
