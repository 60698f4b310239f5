// Stand-in for Dissonance Voice (Placeholder Software): the comms component with its players and playback prefab (a remote player who joins gets a voice playback that plays what the host writes into their speech session), and the microphone, a device that hands its subscribers silent 20 ms frames of 48 kHz mono paced in real time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dissonance.Audio.Capture;
using Dissonance.Audio.Playback;
using NAudio.Wave;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public const int MicrophoneRate = 48000;
        public const int FrameSize = 960;

        private readonly List<IMicrophoneSubscriber> _subscribers = new List<IMicrophoneSubscriber>();
        private readonly List<VoicePlayerState> _players = new List<VoicePlayerState>();
        private readonly VoicePlayerState _local = new VoicePlayerState("Player", null);
        private readonly float[] _frame = new float[FrameSize];
        private readonly WaveFormat _format = new WaveFormat(MicrophoneRate, 1);
        private readonly Stopwatch _clock = new Stopwatch();
        private long _delivered;

        public DissonanceComms()
        {
            _players.Add(_local);
        }

        public GameObject PlaybackPrefab { get; set; }
        public bool IsMuted { get; set; }
        public string LocalPlayerName { get => _local.Name; set => _local.Name = value; }

        public VoicePlayerState FindPlayer(string playerId) => _players.Find(p => p.Name == playerId);

        public void SubscribeToRecordedAudio(IMicrophoneSubscriber listener)
        {
            _subscribers.Add(listener);
        }

        public bool UnsubscribeFromRecordedAudio(IMicrophoneSubscriber listener)
        {
            return _subscribers.Remove(listener);
        }

        // A remote player joins the voice chat: a playback object is made from the playback prefab.
        public VoicePlayerState AddRemotePlayer(string name)
        {
            GameObject go = PlaybackPrefab != null ? Instantiate(PlaybackPrefab) : new GameObject();
            go.name = "Player " + name + " voice";
            if (!go.TryGetComponent(out VoicePlayback playback))
            {
                playback = go.AddComponent<VoicePlayback>();
            }
            playback.Begin(name);
            var state = new VoicePlayerState(name, playback);
            _players.Add(state);
            return state;
        }

        private void Update()
        {
            if (_subscribers.Count == 0)
            {
                _clock.Reset();
                _delivered = 0;
                return;
            }
            _clock.Start();
            // The frames are always silence, paced by a stopwatch: at 48000 / 960 = 50 frames a
            // second, 25 are due after 0.5 s, and the reset below fires once more than 50 are
            // owed. Dissonance itself passes on audio its microphone captured.
            long due = (long)(_clock.Elapsed.TotalSeconds * MicrophoneRate / FrameSize);
            IMicrophoneSubscriber[] subscribers = _subscribers.ToArray();
            if (due - _delivered > MicrophoneRate / FrameSize)
            {
                // Over a second unread: the device's buffer overran, so the stream restarts.
                _delivered = due;
                foreach (IMicrophoneSubscriber subscriber in subscribers)
                {
                    subscriber.Reset();
                }
                return;
            }
            for (; _delivered < due; _delivered++)
            {
                foreach (IMicrophoneSubscriber subscriber in subscribers)
                {
                    Array.Clear(_frame, 0, FrameSize);
                    subscriber.ReceiveMicrophoneData(new ArraySegment<float>(_frame), _format);
                }
            }
        }
    }

    public interface IVoicePlayback
    {
        string PlayerName { get; }
        bool IsSpeaking { get; }
    }

    public class VoicePlayerState
    {
        private bool _speaking;

        public VoicePlayerState(string name, IVoicePlayback playback)
        {
            Name = name;
            Playback = playback;
        }

        public string Name { get; internal set; }
        public IVoicePlayback Playback { get; }
        /// <summary>
        /// This stub only stores Volume and nothing here applies it to the playback, whereas in
        /// Dissonance it scales how loudly that player is heard.
        /// </summary>
        public float Volume { get; set; } = 1f;

        // A remote player speaks while voice waits in the playback; the host says when the local one does.
        public bool IsSpeaking
        {
            get => Playback?.IsSpeaking ?? _speaking;
            // The setter exists only in this stub; Dissonance's IsSpeaking can only be read.
            set => _speaking = value;
        }
    }
}

namespace Dissonance.Audio.Capture
{
    public interface IMicrophoneSubscriber
    {
        void ReceiveMicrophoneData(ArraySegment<float> buffer, WaveFormat format);
        void Reset();
    }
}

namespace NAudio.Wave
{
    public sealed class WaveFormat
    {
        public WaveFormat(int sampleRate, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int Channels { get; }
    }
}

namespace Dissonance.Audio.Playback
{
    // The decoded voice of one remote player, 48 kHz mono, waiting to be played; the network side writes it.
    public sealed class SpeechSession
    {
        private readonly Queue<float> _samples = new Queue<float>();

        public bool HasVoice
        {
            get
            {
                lock (_samples)
                {
                    return _samples.Count > 0;
                }
            }
        }

        public void Write(float[] samples, int count)
        {
            lock (_samples)
            {
                for (int i = 0; i < count; i++)
                {
                    _samples.Enqueue(samples[i]);
                }
            }
        }

        public int Read(float[] into, int count)
        {
            lock (_samples)
            {
                int n = Math.Min(count, _samples.Count);
                for (int i = 0; i < n; i++)
                {
                    into[i] = _samples.Dequeue();
                }
                return n;
            }
        }
    }

    // Plays a session: its AudioSource loops a clip of ones and the filter multiplies in the voice.
    public class SamplePlaybackComponent : MonoBehaviour
    {
        private float[] _temp = new float[4096];

        public SpeechSession Session { get; set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnAudioFilterRead(float[] data, int channels)
        {
            int frames = data.Length / channels;
            if (_temp.Length < frames)
            {
                _temp = new float[frames];
            }
            Filter(Session, data, channels, _temp);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Filter(SpeechSession session, float[] output, int channels, float[] temp)
        {
            int frames = output.Length / channels;
            int read = session?.Read(temp, frames) ?? 0;
            Array.Clear(temp, read, frames - read);
            for (int i = 0; i < frames; i++)
            {
                for (int c = 0; c < channels; c++)
                {
                    output[i * channels + c] *= temp[i];
                }
            }
        }
    }

    public class VoicePlayback : MonoBehaviour, IVoicePlayback
    {
        public string PlayerName { get; private set; }
        public bool IsSpeaking => Session != null && Session.HasVoice;
        public SpeechSession Session { get; private set; }
        public AudioSource AudioSource { get; private set; }

        internal void Begin(string playerName)
        {
            PlayerName = playerName;
            Session = new SpeechSession();
            if (!TryGetComponent(out AudioSource source))
            {
                source = gameObject.AddComponent<AudioSource>();
            }
            if (!TryGetComponent(out SamplePlaybackComponent sample))
            {
                sample = gameObject.AddComponent<SamplePlaybackComponent>();
            }
            sample.Session = Session;
            float[] ones = new float[DissonanceComms.MicrophoneRate];
            Array.Fill(ones, 1f);
            AudioClip flatline = AudioClip.Create("Flatline", ones.Length, 1, DissonanceComms.MicrophoneRate, false);
            flatline.SetData(ones, 0);
            source.clip = flatline;
            source.loop = true;
            source.Play();
            AudioSource = source;
        }
    }
}
