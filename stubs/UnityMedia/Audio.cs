// Stand-in for UnityEngine's audio (Unity engine): AudioClip with real samples, AudioSource playback (3D sources fading with their distance to the listener), AudioListener, the filter components, AudioSettings, and a mixer thread that runs OnAudioFilterRead.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }
    public enum AudioReverbPreset { Off, Generic, User = 27 }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        float[] data = new float[0];
        PCMReaderCallback reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }
        /// <summary>
        /// Every clip reports Loaded, and LoadAudioData does nothing but return true, unlike Unity,
        /// where a clip whose data is not yet loaded reports Unloaded or Loading.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            var clip = new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[Math.Max(0, lengthSamples * channels)],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
            };
            if (pcmreadercallback != null)
            {
                if (stream) clip.reader = pcmreadercallback;
                else pcmreadercallback(clip.data);
            }
            return clip;
        }

        // Both wrap around the end of the clip, as Unity's do.
        public bool GetData(float[] data, int offsetSamples)
        {
            int n = this.data.Length;
            if (reader != null || n == 0) return false;
            for (int i = 0, at = offsetSamples * channels; i < data.Length; i++) data[i] = this.data[(at + i) % n];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int n = this.data.Length;
            if (n == 0) return false;
            for (int i = 0, at = offsetSamples * channels; i < data.Length; i++) this.data[(at + i) % n] = data[i];
            return true;
        }

        // Adds frames into a stereo buffer from pos (in clip frames), stepping by step; false once a clip that does not loop has ended.
        internal bool Mix(ref double pos, double step, bool loop, float gain, float[] buf, int frames)
        {
            int n = samples, ch = channels;
            if (n <= 0 || ch <= 0) return false;
            if (reader != null)
            {
                var chunk = new float[((int)Math.Ceiling(frames * step) + 1) * ch];
                reader(chunk);
                for (int f = 0; f < frames; f++)
                {
                    int i = (int)(f * step) * ch;
                    buf[2 * f] += chunk[i] * gain;
                    buf[2 * f + 1] += chunk[ch > 1 ? i + 1 : i] * gain;
                }
                pos += frames * step;
            }
            else
            {
                var d = data;
                for (int f = 0; f < frames; f++)
                {
                    if (pos >= n)
                    {
                        if (!loop) return false;
                        pos %= n;
                    }
                    int i = (int)pos, j = i + 1 < n ? i + 1 : (loop ? 0 : i);
                    float t = (float)(pos - i);
                    float l = d[i * ch] + (d[j * ch] - d[i * ch]) * t;
                    float r = ch > 1 ? d[i * ch + 1] + (d[j * ch + 1] - d[i * ch + 1]) * t : l;
                    buf[2 * f] += l * gain;
                    buf[2 * f + 1] += r * gain;
                    pos += step;
                }
            }
            if (pos < n) return true;
            if (!loop) return false;
            pos %= n;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Play state lives outside the fields so that Instantiate does not copy it.
        internal sealed class Voice
        {
            internal double pos;
            internal bool playing, paused;
            // How loud the listener hears it where it stands (3D rolloff), taken on the main thread.
            internal float heard = 1f;
            internal readonly List<Shot> shots = new List<Shot>();
            internal Action<float[], int>[] filters = AudioOutput.None;
        }

        internal sealed class Shot
        {
            internal AudioClip clip;
            internal float scale;
            internal double pos;
        }

        static readonly ConditionalWeakTable<AudioSource, Voice> voices = new ConditionalWeakTable<AudioSource, Voice>();
        internal Voice V => voices.GetValue(this, _ => new Voice());

        AudioClip _clip;
        float _spatialBlend, _spread;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool spatialize { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Setting the plain value drops a custom curve of the same kind, as in Unity.
        public float spatialBlend { get => _spatialBlend; set { _spatialBlend = value; _curves.Remove(AudioSourceCurveType.SpatialBlend); } }
        public float spread { get => _spread; set { _spread = value; _curves.Remove(AudioSourceCurveType.Spread); } }

        // A new clip starts from its beginning and is not playing.
        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (ReferenceEquals(_clip, value)) return;
                lock (AudioOutput.Gate) { _clip = value; V.pos = 0; V.playing = false; }
            }
        }

        public bool isPlaying
        {
            get { lock (AudioOutput.Gate) { var v = V; return !v.paused && (v.playing || v.shots.Count > 0); } }
        }

        public float time
        {
            get { var c = _clip; return c != null && c.frequency > 0 ? (float)(V.pos / c.frequency) : 0f; }
            set { var c = _clip; if (c != null) timeSamples = (int)(value * c.frequency); }
        }

        public int timeSamples
        {
            get => (int)V.pos;
            set { var c = _clip; if (c != null) lock (AudioOutput.Gate) V.pos = Math.Max(0, Math.Min(value, c.samples)); }
        }

        public void Play()
        {
            if (_clip == null || !isActiveAndEnabled) return;
            // A source that is already playing goes on from its current position, unlike Unity,
            // whose Play restarts the clip from the beginning.
            lock (AudioOutput.Gate) { V.playing = true; V.paused = false; }
            Started();
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            lock (AudioOutput.Gate) V.shots.Add(new Shot { clip = clip, scale = volumeScale });
            Started();
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * Math.Max(0.01f, Time.timeScale));
        }

        public void Stop()
        {
            lock (AudioOutput.Gate) { var v = V; v.playing = v.paused = false; v.pos = 0; v.shots.Clear(); }
        }

        public void Pause() { lock (AudioOutput.Gate) V.paused = true; }
        public void UnPause() { lock (AudioOutput.Gate) V.paused = false; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = Copy(curve);

        // Each read hands back a copy; without a custom curve, the one key of the plain value (rolloff: 1 to 0).
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (_curves.TryGetValue(type, out var curve)) return Copy(curve);
            switch (type)
            {
                case AudioSourceCurveType.CustomRolloff: return new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                case AudioSourceCurveType.SpatialBlend: return new AnimationCurve(new Keyframe(0f, _spatialBlend));
                case AudioSourceCurveType.Spread: return new AnimationCurve(new Keyframe(0f, _spread / 360f));
                default: return new AnimationCurve(new Keyframe(0f, reverbZoneMix));
            }
        }

        static AnimationCurve Copy(AnimationCurve c) => c == null ? null : new AnimationCurve((Keyframe[])c.keys.Clone());

        void Started()
        {
            V.filters = AudioOutput.FiltersOf(gameObject);
            V.heard = Heard();
            AudioOutput.Start();
        }

        // A 3D source fades with its distance to the listener by its rolloff, blended in by spatialBlend.
        float Heard()
        {
            var listener = AudioOutput.Listener;
            if (_spatialBlend <= 0f || listener == null) return 1f;
            float d = Vector3.Distance(transform.position, listener.transform.position), rolloff;
            if (rolloffMode == AudioRolloffMode.Custom) rolloff = GetCustomCurve(AudioSourceCurveType.CustomRolloff).Evaluate(maxDistance > 0f ? d / maxDistance : 1f);
            else if (d <= minDistance) rolloff = 1f;
            else if (rolloffMode == AudioRolloffMode.Linear) rolloff = Mathf.Clamp01((maxDistance - d) / (maxDistance - minDistance));
            else rolloff = minDistance / Mathf.Min(d, maxDistance);
            return Mathf.Lerp(1f, Mathf.Clamp01(rolloff), _spatialBlend);
        }

        void OnEnable()
        {
            AudioOutput.Add(this);
            if (playOnAwake) Play();
        }

        /// <summary>
        /// Disabling only takes the source out of the mix: its play state stays, so isPlaying can
        /// still read true and playback carries on when it is enabled again, unlike Unity, which
        /// stops a disabled source.
        /// </summary>
        void OnDisable() => AudioOutput.Remove(this);

        void OnDestroy() => AudioOutput.Remove(this);

        void Update()
        {
            if (!isPlaying) return;
            V.filters = AudioOutput.FiltersOf(gameObject);
            V.heard = Heard();
        }

        // Renders this block of the clip and the one-shots into buf (stereo); false when nothing plays.
        internal bool Render(float[] buf, int frames)
        {
            lock (AudioOutput.Gate)
            {
                var v = V;
                var c = _clip;
                bool main = v.playing && c != null;
                if (v.paused || (!main && v.shots.Count == 0)) return false;
                Array.Clear(buf, 0, frames * 2);
                if (AudioListener.pause && !ignoreListenerPause) return true;
                // Only distance fades a 3D source here: panStereo, the direction to the listener,
                // spread, doppler and the mixer group leave the sound unchanged, and a negative
                // pitch is taken as zero, so the position stops moving, unlike Unity, which pans
                // and plays a negative pitch backwards.
                float gain = mute ? 0f : volume * v.heard, rate = Math.Max(0f, pitch) / AudioOutput.Rate;
                if (main && !c.Mix(ref v.pos, rate * c.frequency, loop, gain, buf, frames))
                {
                    v.playing = false;
                    v.pos = 0;
                }
                for (int i = v.shots.Count - 1; i >= 0; i--)
                {
                    var s = v.shots[i];
                    if (!s.clip.Mix(ref s.pos, rate * s.clip.frequency, false, gain * s.scale, buf, frames)) v.shots.RemoveAt(i);
                }
                return true;
            }
        }
    }

    public sealed class AudioListener : Behaviour
    {
        static float _volume = 1f;

        /// <summary>
        /// The value is stored but never scales the mix in this stub, unlike Unity, where it sets
        /// the master volume.
        /// </summary>
        public static float volume
        {
            get { AudioOutput.Start(); return _volume; }
            set => _volume = value;
        }

        public static bool pause { get; set; }

        void OnEnable()
        {
            AudioOutput.SetListener(this, true);
            AudioOutput.Start();
        }

        void OnDisable() => AudioOutput.SetListener(this, false);

        void Update() => AudioOutput.ListenerFilters(this);
    }

    /// <summary>
    /// Only holds its settings: the mixer runs OnAudioFilterRead of MonoBehaviours alone, so this
    /// filter, like the high-pass and reverb filters below, leaves the sound unchanged, unlike
    /// Unity's, which filter it.
    /// </summary>
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float room { get; set; } = -1000f;
        public float decayTime { get; set; } = 1.49f;
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
        public int dspBufferSize, sampleRate, numRealVoices, numVirtualVoices;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Always 48000 and stereo in this stub, unlike Unity, where both follow the output device
        /// and the audio settings.
        /// </summary>
        public static int outputSampleRate => AudioOutput.Rate;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;

        public static AudioConfiguration GetConfiguration() => new AudioConfiguration
        {
            speakerMode = speakerMode, dspBufferSize = AudioOutput.Block, sampleRate = AudioOutput.Rate, numRealVoices = 32, numVirtualVoices = 512,
        };
    }

    // The mixer thread: every ~10 ms of real time it mixes the due 48 kHz stereo blocks. Each enabled, playing source
    // renders into its own buffer at the level the listener hears it (a 3D source fades with distance), its object's
    // OnAudioFilterRead behaviours run in component order, and the buffer joins the plain sum; then the listener object's
    // behaviours run on the sum.
    internal static class AudioOutput
    {
        internal const int Rate = 48000, Block = 512;
        internal static readonly object Gate = new object();
        internal static readonly Action<float[], int>[] None = new Action<float[], int>[0];
        static readonly List<AudioSource> sources = new List<AudioSource>();
        static readonly Dictionary<Type, MethodInfo> methods = new Dictionary<Type, MethodInfo>();
        static readonly ConditionalWeakTable<MonoBehaviour, Action<float[], int>> bound = new ConditionalWeakTable<MonoBehaviour, Action<float[], int>>();
        static AudioListener listener;
        internal static AudioListener Listener => listener;
        static Action<float[], int>[] listenerFilters = None;
        static bool running;

        internal static void Start()
        {
            lock (Gate)
            {
                if (running) return;
                running = true;
                new Thread(Run) { IsBackground = true, Name = "Audio mixer" }.Start();
            }
        }

        internal static void Add(AudioSource s) { lock (Gate) if (!sources.Contains(s)) sources.Add(s); }
        internal static void Remove(AudioSource s) { lock (Gate) sources.Remove(s); }

        internal static void SetListener(AudioListener l, bool on)
        {
            lock (Gate)
            {
                if (on) listener = l;
                else if (listener == l) { listener = null; listenerFilters = None; }
            }
            if (on) ListenerFilters(l);
        }

        internal static void ListenerFilters(AudioListener l)
        {
            var filters = FiltersOf(l.gameObject);
            lock (Gate) if (ReferenceEquals(listener, l)) listenerFilters = filters;
        }

        // The enabled behaviours of the object that have OnAudioFilterRead(float[], int), in component order.
        internal static Action<float[], int>[] FiltersOf(GameObject go)
        {
            var list = new List<Action<float[], int>>();
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled) continue;
                var m = FilterMethod(mb.GetType());
                if (m != null) list.Add(bound.GetValue(mb, b => (Action<float[], int>)m.CreateDelegate(typeof(Action<float[], int>), b)));
            }
            return list.Count == 0 ? None : list.ToArray();
        }

        static MethodInfo FilterMethod(Type type)
        {
            lock (methods)
            {
                if (methods.TryGetValue(type, out var known)) return known;
                MethodInfo found = null;
                for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, new[] { typeof(float[]), typeof(int) }, null);
                return methods[type] = found;
            }
        }

        static void Run()
        {
            var clock = Stopwatch.StartNew();
            var mix = new float[Block * 2];
            var buf = new float[Block * 2];
            var playing = new List<AudioSource>();
            long done = 0;
            while (true)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * Rate);
                if (due - done > Rate / 4) done = due - Block;
                for (; due - done >= Block; done += Block)
                {
                    MixBlock(mix, buf, playing);
                }
                Thread.Sleep(10);
            }
        }

        static void MixBlock(float[] mix, float[] buf, List<AudioSource> list)
        {
            Action<float[], int>[] onListener;
            lock (Gate)
            {
                list.Clear();
                list.AddRange(sources);
                onListener = listenerFilters;
            }
            Array.Clear(mix, 0, mix.Length);
            foreach (var s in list)
            {
                if (!s.Render(buf, Block)) continue;
                foreach (var f in s.V.filters) Filter(f, buf);
                for (int i = 0; i < mix.Length; i++) mix[i] += buf[i];
            }
            // The finished mix is sent to no device, so nothing is heard, unlike Unity, which
            // plays it through the output.
            foreach (var f in onListener) Filter(f, mix);
        }

        static void Filter(Action<float[], int> f, float[] data)
        {
            try { f(data, 2); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
