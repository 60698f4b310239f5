// Stand-in for loaforcsSoundAPI (loaforc): sound packs replace the game's clips by name; a source that starts a replaced clip plays the replacement from where it was, and its additional data tells the clip really on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using loaforcsSoundAPI.Core;
using UnityEngine;

namespace loaforcsSoundAPI
{
    [BepInPlugin("me.loaforc.soundapi", "loaforcsSoundAPI", "2.0.5")]
    public sealed class SoundAPIPlugin : BaseUnityPlugin
    {
        private static readonly Dictionary<string, AudioClip> replacements = new Dictionary<string, AudioClip>();

        // Host-facing: a sound pack's rule, the game's clip of this name sounds as the replacement.
        public static void AddReplacement(string clipName, AudioClip replacement) => replacements[clipName] = replacement;

        private void LateUpdate()
        {
            if (replacements.Count == 0) return;
            foreach (AudioSource source in FindObjectsOfType<AudioSource>())
            {
                AudioClip clip = source.clip;
                if (clip == null || !source.isPlaying || !replacements.TryGetValue(clip.name, out AudioClip with) || with == null || with == clip) continue;
                AudioSourceAdditionalData.GetOrCreate(source).OriginalClip = clip;
                float at = source.time;
                source.clip = with;
                source.time = Mathf.Min(at, with.length);
                source.Play();
            }
        }
    }
}

namespace loaforcsSoundAPI.Core
{
    public sealed class AudioSourceAdditionalData
    {
        private static readonly ConditionalWeakTable<AudioSource, AudioSourceAdditionalData> table = new ConditionalWeakTable<AudioSource, AudioSourceAdditionalData>();
        private readonly AudioSource source;

        private AudioSourceAdditionalData(AudioSource source) => this.source = source;

        public static AudioSourceAdditionalData GetOrCreate(AudioSource source) => table.GetValue(source, s => new AudioSourceAdditionalData(s));

        // The game's clip that a replacement stands for, and the clip really on the source.
        public AudioClip OriginalClip { get; internal set; }
        public AudioClip RealClip => source != null ? source.clip : null;
    }
}
