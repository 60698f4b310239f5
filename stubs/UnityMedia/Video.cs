// Stand-in for UnityEngine.Video's VideoPlayer (Unity engine): plays a file:// MP4 whose length, frames and size come from the file's own boxes; time advances with the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Video
{
    /// <summary>
    /// A VideoPlayer moves from idle to preparing when Prepare or Play is called. The first Update
    /// on a later frame reads the file through Mp4.Read. It then either raises prepareCompleted,
    /// starting playback if Play asked for it, or raises errorReceived and goes back to idle. While
    /// playing, each Update adds the frame's scaled delta time and raises loopPointReached at the
    /// end.
    /// </summary>
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoAspectRatio { NoScaling, FitVertically, FitHorizontally, FitInside, FitOutside, Stretch }

    public sealed class VideoClip : Object { }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        string _url;
        int _state, _prepareFrame;   // state: 0 idle, 1 preparing, 2 prepared
        bool _playing, _playWhenReady;
        double _time, _length;
        ulong _frames;
        uint _width, _height;
        readonly Dictionary<ushort, AudioSource> _audioTargets = new Dictionary<ushort, AudioSource>();
        readonly Dictionary<ushort, bool> _audioTracks = new Dictionary<ushort, bool>();

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public VideoRenderMode renderMode { get; set; }
        /// <summary>
        /// renderMode, targetTexture, aspectRatio and the audio settings are only stored, so no
        /// frame is drawn and no sound is played, unlike Unity, which renders video into the target
        /// and plays its audio.
        /// </summary>
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitVertically;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;

        public string url
        {
            get => _url;
            set { if (_url != value) { _url = value; _state = 0; _playing = false; } }
        }

        public bool isPrepared => _state == 2;
        public bool isPlaying => _playing;
        public double length => _state == 2 ? _length : 0;
        public ulong frameCount => _state == 2 ? _frames : 0;
        public float frameRate => _state == 2 && _length > 0 ? (float)(_frames / _length) : 0f;
        public long frame => _state == 2 ? (long)(_time * frameRate) : -1;
        public uint width => _state == 2 ? _width : 0;
        public uint height => _state == 2 ? _height : 0;

        public double time
        {
            get => _time;
            set => _time = Math.Max(0, _state == 2 ? Math.Min(value, _length) : value);
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) => _audioTargets[trackIndex] = source;
        public void EnableAudioTrack(ushort trackIndex, bool enabled) => _audioTracks[trackIndex] = enabled;

        // Completes at a later frame: prepareCompleted if the file is an MP4 that can be read, else errorReceived.
        public void Prepare()
        {
            if (_state != 0) return;
            _state = 1;
            _prepareFrame = Time.frameCount;
        }

        public void Play()
        {
            if (_state == 2) _playing = true;
            else { _playWhenReady = true; Prepare(); }
        }

        public void Pause() => _playing = _playWhenReady = false;

        public void Stop()
        {
            _state = 0;
            _playing = _playWhenReady = false;
            _time = 0;
        }

        void Update()
        {
            if (_state == 1 && Time.frameCount > _prepareFrame) Resolve();
            else if (_state == 2 && _playing) Advance(Time.deltaTime * playbackSpeed);
        }

        void Resolve()
        {
            string path = _url ?? "";
            if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = Uri.UnescapeDataString(path.Substring(7));
            if (source != VideoSource.Url || path.Length == 0 || !File.Exists(path)
                || !Mp4.Read(path, out _length, out _frames, out _width, out _height))
            {
                _state = 0;
                _playing = _playWhenReady = false;
                errorReceived?.Invoke(this, $"Can't play movie [{_url}]");
                return;
            }
            _state = 2;
            _time = Math.Min(_time, _length);
            prepareCompleted?.Invoke(this);
            if (_playWhenReady && _state == 2)
            {
                _playWhenReady = false;
                _playing = true;
            }
        }

        void Advance(double step)
        {
            _time += step;
            if (_time < _length) return;
            if (isLooping) _time = _length > 0 ? _time % _length : 0;
            else { _time = _length; _playing = false; }
            loopPointReached?.Invoke(this);
        }
    }

    // A small MP4 box walker: the movie's length from moov/mvhd, and from the first video track ('vide' in
    // mdia/hdlr) its size from tkhd and its frame count from stbl/stts.
    internal static class Mp4
    {
        internal static bool Read(string path, out double length, out ulong frames, out uint width, out uint height)
        {
            length = 0; frames = 0; width = height = 0;
            byte[] moov = null;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var head = new byte[16];
                    for (long at = 0; at + 8 <= fs.Length && moov == null;)
                    {
                        fs.Position = at;
                        int got = fs.Read(head, 0, 16);
                        long size = U32(head, 0), body = 8;
                        if (size == 1 && got == 16) { size = (long)U64(head, 8); body = 16; }
                        else if (size == 0) size = fs.Length - at;
                        if (size < body) return false;
                        if (Encoding.ASCII.GetString(head, 4, 4) == "moov")
                        {
                            moov = new byte[size - body];
                            fs.Position = at + body;
                            if (fs.Read(moov, 0, moov.Length) != moov.Length) return false;
                        }
                        at += size;
                    }
                }
            }
            catch (IOException) { return false; }
            if (moov == null) return false;
            try { return Walk(moov, ref length, ref frames, ref width, ref height); }
            catch (IndexOutOfRangeException) { return false; }
        }

        static bool Walk(byte[] moov, ref double length, ref ulong frames, ref uint width, ref uint height)
        {
            bool haveLength = false;
            foreach (var (type, s, e) in Boxes(moov, 0, moov.Length))
            {
                if (type == "mvhd")
                {
                    bool v1 = moov[s] == 1;
                    uint scale = U32(moov, s + (v1 ? 20 : 12));
                    ulong duration = v1 ? U64(moov, s + 24) : U32(moov, s + 16);
                    if (scale == 0) return false;
                    length = (double)duration / scale;
                    haveLength = true;
                }
                else if (type == "trak" && frames == 0)
                {
                    uint w = 0, h = 0;
                    ulong count = 0;
                    bool video = false;
                    foreach (var (t2, s2, e2) in Boxes(moov, s, e))
                    {
                        if (t2 == "tkhd" && e2 - s2 >= 8) { w = U32(moov, e2 - 8) >> 16; h = U32(moov, e2 - 4) >> 16; }
                        if (t2 != "mdia") continue;
                        foreach (var (t3, s3, e3) in Boxes(moov, s2, e2))
                        {
                            if (t3 == "hdlr") video = Encoding.ASCII.GetString(moov, s3 + 8, 4) == "vide";
                            if (t3 != "minf") continue;
                            foreach (var (t4, s4, e4) in Boxes(moov, s3, e3))
                                if (t4 == "stbl")
                                    foreach (var (t5, s5, _) in Boxes(moov, s4, e4))
                                        if (t5 == "stts")
                                            for (uint i = 0, n = U32(moov, s5 + 4); i < n; i++) count += U32(moov, s5 + 8 + (int)i * 8);
                        }
                    }
                    if (video) { frames = count; width = w; height = h; }
                }
            }
            return haveLength;
        }

        // (type, body start, end) of each box between start and end.
        static IEnumerable<(string, int, int)> Boxes(byte[] b, int start, int end)
        {
            for (int at = start; at + 8 <= end;)
            {
                long size = U32(b, at);
                int body = 8;
                if (size == 1 && at + 16 <= end) { size = (long)U64(b, at + 8); body = 16; }
                else if (size == 0) size = end - at;
                if (size < body || at + size > end) yield break;
                yield return (Encoding.ASCII.GetString(b, at + 4, 4), at + body, (int)(at + size));
                at += (int)size;
            }
        }

        static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        static ulong U64(byte[] b, int i) => (ulong)U32(b, i) << 32 | U32(b, i + 4);
    }
}
