// Stand-in for UnityEngine's audio (the Unity engine can't be had here): clips, sources, the DSP clock,
// the listener's pause and the mixer groups. Nothing is heard; what a source reports (isPlaying,
// timeSamples) is computed from its clip, its pitch and the audio clock since Play.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        internal float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Stores interleaved samples from a frame offset; false when the clip is gone or they don't fit.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (!this || data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > this.data.Length) return false;
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock, running with the frame clock.</summary>
        public static double dspTime => Time.timeAsDouble;
        public static int outputSampleRate { get; internal set; } = 48000;
        internal static int bufferLength = 1024, numBuffers = 4;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = AudioSettings.bufferLength; numBuffers = AudioSettings.numBuffers; }
    }

    public static class AudioListener
    {
        private static bool paused;
        private static double pausedSince, pausedTotal;
        /// <summary>While paused, no source advances.</summary>
        public static bool pause
        {
            get => paused;
            set
            {
                if (value == paused) return;
                if (value) pausedSince = AudioSettings.dspTime; else pausedTotal += AudioSettings.dspTime - pausedSince;
                paused = value;
            }
        }
        /// <summary>The DSP time less the time spent paused: the clock sources play by.</summary>
        internal static double running => (paused ? pausedSince : AudioSettings.dspTime) - pausedTotal;
    }

    /// <summary>An engine component: its play state is worked out from the audio clock whenever it is read.</summary>
    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private double startPosition, startClock; // samples into the clip, audio clock at that point
        private int seek;
        private float pitchValue = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }

        private double position => startPosition + (AudioListener.running - startClock) * clip.frequency * pitchValue;

        public float pitch
        {
            get => pitchValue;
            set { if (isPlaying) { startPosition = position; startClock = AudioListener.running; } pitchValue = value; }
        }

        /// <summary>From Play until the clip's end at the pitch (never, when looping), unless stopped, disabled or destroyed.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && (!this || !enabled || !gameObject || !clip || (!loop && position >= clip.samples))) playing = false;
                return playing;
            }
        }

        /// <summary>The play position in sample frames; set while playing to seek, before Play to choose the start.</summary>
        public int timeSamples
        {
            get => isPlaying ? (int)(loop ? position % clip.samples : position) : seek;
            set { if (isPlaying) { startPosition = value; startClock = AudioListener.running; } else seek = value; }
        }

        public void Play()
        {
            startPosition = seek; seek = 0;
            startClock = AudioListener.running;
            playing = true;
        }

        public void Stop() { playing = false; seek = 0; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        /// <summary>Every mixer has its root group "Master"; the named groups sit under it ("A/B" nests deeper).</summary>
        internal AudioMixer(string name, params string[] groupNames)
        {
            this.name = name;
            groups.Add(new AudioMixerGroup("Master"));
            foreach (string group in groupNames) if (group != "Master") groups.Add(new AudioMixerGroup("Master/" + group));
        }

        /// <summary>The groups whose path contains subPath, ignoring case ("" matches all).</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g && g.path.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public sealed class AudioMixerGroup : Object
    {
        internal readonly string path;
        internal AudioMixerGroup(string path) { this.path = path; name = path.Substring(path.LastIndexOf('/') + 1); }
    }
}
