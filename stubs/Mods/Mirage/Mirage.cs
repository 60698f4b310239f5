// Stand-in for Mirage (qwbarch): a mimic speaks a player's recorded voice through an audio stream on the enemy, written into its clip a little ahead of playback, and muted for a local player on the other side of the facility door or when voice mimicking is muted in its settings.
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace Mirage
{
    [BepInPlugin("qwbarch.Mirage", "Mirage", "1.18.0")]
    public sealed class MiragePlugin : BaseUnityPlugin
    {
        internal static MiragePlugin Instance;
        private static Type streamType;
        internal ConfigEntry<bool> MuteVoiceMimic;

        // Mirage is written in F#: its stream class is the type AudioStream inside the module Mirage.Unity.AudioStream,
        // which C# cannot declare, so it is made when the mod loads (and so it exists only once Mirage is installed).
        internal static Type StreamType => streamType ?? (streamType = EmitStreamType());

        private void Awake()
        {
            Instance = this;
            MuteVoiceMimic = Config.Bind("General", "Mute voice mimic", false, "Mimics make no sound.");
            Logger.LogInfo("Loaded " + StreamType.FullName);
        }

        private static Type EmitStreamType()
        {
            AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Mirage"), AssemblyBuilderAccess.Run);
            ModuleBuilder module = assembly.DefineDynamicModule("Mirage");
            TypeBuilder outer = module.DefineType("Mirage.Unity.AudioStream", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            TypeBuilder inner = outer.DefineNestedType("AudioStream", TypeAttributes.NestedPublic, typeof(Unity.VoiceStream));
            inner.DefineDefaultConstructor(MethodAttributes.Public);
            outer.CreateTypeInfo();
            return inner.CreateTypeInfo().AsType();
        }
    }
}

namespace Mirage.Unity
{
    // The work of Mirage.Unity.AudioStream+AudioStream, which only names it.
    public class VoiceStream : MonoBehaviour
    {
        private AudioSource source;
        private AudioClip clip;
        private float[] voice;
        private int written;

        // Host-facing: the mimic (an enemy) speaks the recording.
        public static VoiceStream Mimic(EnemyAI enemy, AudioClip recording)
        {
            if (enemy == null || recording == null) return null;
            var stream = (VoiceStream)enemy.GetComponentInChildren(MiragePlugin.StreamType);
            if (stream == null)
            {
                var go = new GameObject("MirageVoice");
                go.transform.SetParent(enemy.transform, false);
                go.transform.localPosition = new Vector3(0f, 1.5f, 0f);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1f;
                stream = (VoiceStream)go.AddComponent(MiragePlugin.StreamType);
            }
            stream.Stream(recording);
            return stream;
        }

        /// <summary>
        /// The whole recording is local here, while Mirage itself sends the voice from the host to
        /// other players over the network.
        /// </summary>
        public void Stream(AudioClip recording)
        {
            source = GetComponent<AudioSource>();
            voice = new float[recording.samples * recording.channels];
            recording.GetData(voice, 0);
            clip = AudioClip.Create("MirageVoice", recording.samples, recording.channels, recording.frequency, false);
            written = 0;
            Fill(recording.frequency / 4);
            source.clip = clip;
            source.Play();
            Update();
        }

        private void Update()
        {
            if (clip == null || source == null) return;
            Fill(source.timeSamples + clip.frequency / 4);
            PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            EnemyAI mimic = GetComponentInParent<EnemyAI>();
            source.mute = Domain.Setting.getSettings().muteVoiceMimic
                          || (player != null && mimic != null && player.isInsideFactory == mimic.isOutside);
        }

        private void Fill(int upTo)
        {
            upTo = Math.Min(upTo, clip.samples);
            if (upTo <= written) return;
            var chunk = new float[(upTo - written) * clip.channels];
            Array.Copy(voice, written * clip.channels, chunk, 0, chunk.Length);
            clip.SetData(chunk, written);
            written = upTo;
        }
    }
}

namespace Mirage.Domain
{
    public sealed class Settings
    {
        public bool muteVoiceMimic => MiragePlugin.Instance.MuteVoiceMimic.Value;
    }

    public static class Setting
    {
        private static readonly Settings settings = new Settings();

        public static Settings getSettings() => settings;
    }
}
