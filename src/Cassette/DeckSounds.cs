/*
 * Fills four static sound slots for the deck from the game's own assets. Keys come from the round
 * manager, Load and Motor from the first microwave unlockable found, and Eject from the boombox
 * item. A second pass looks up each slot that is still empty by clip name among all loaded clips
 * and logs every name it can't find. The clips that were found have their audio data loaded ahead
 * of use. Slots can stay null and Keys can stay empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Operator.Cassette
{
    /// <summary>
    /// Vanilla sound cues for the deck, resolved once on first use. Key presses use the round
    /// manager's button sounds. Load uses the microwave's close sound and the motor uses its
    /// whirring sound. Eject uses the boombox's first stop sound. Any clip still missing is
    /// looked up by its clip name.
    /// </summary>
    internal static class DeckSounds
    {
        private static bool _resolved;
        /// <summary>
        /// Starts as an empty array rather than null, so callers can check Length without a null
        /// test.
        /// </summary>
        internal static AudioClip[] Keys { get; private set; } = Array.Empty<AudioClip>();
        internal static AudioClip Load { get; private set; }
        internal static AudioClip Eject { get; private set; }
        internal static AudioClip Motor { get; private set; }

        internal static void Init()
        {
            if (_resolved)
            {
                return;
            }

            StartOfRound start = StartOfRound.Instance;
            // Marked resolved before any lookup, so the lookups run once even when some clips are
            // never found.
            _resolved = true;
            RoundManager round = RoundManager.Instance;
            if (round.PressButtonSFX1 != null && round.PressButtonSFX2 != null)
            {
                // Takes both button sounds or neither. If either one is missing, Keys stays empty
                // and falls to the name lookup.
                Keys = new[] { round.PressButtonSFX1, round.PressButtonSFX2 };
            }

            if (start.unlockablesList != null)
            {
                foreach (UnlockableItem unlockable in start.unlockablesList.unlockables)
                {
                    if (unlockable is null || unlockable.unlockableName != Constants.Television.MicrowaveUnlockable || unlockable.prefabObject == null)
                    {
                        continue;
                    }

                    // Searches the unlockable's prefab including inactive children. The first
                    // matching entry with a microwave fills both Load and Motor and ends the loop.
                    MicrowaveItem microwave = unlockable.prefabObject.GetComponentInChildren<MicrowaveItem>(true);
                    if (microwave != null)
                    {
                        Load = microwave.microwaveClose;
                        Motor = microwave.whirringAudio != null ? microwave.whirringAudio.clip : null;
                        break;
                    }
                }
            }

            if (start.allItemsList != null)
            {
                foreach (Item item in start.allItemsList.itemsList)
                {
                    if (item == null || item.itemName != Constants.Television.BoomboxItem || item.spawnPrefab == null)
                    {
                        continue;
                    }

                    BoomboxItem boombox = item.spawnPrefab.GetComponent<BoomboxItem>();
                    if (boombox != null && boombox.stopAudios != null && boombox.stopAudios.Length > 0)
                    {
                        Eject = boombox.stopAudios[0];
                    }

                    // Stops at the first item with the boombox name, whether or not that item had
                    // stop sounds.
                    break;
                }
            }

            if (Keys.Length == 0 || Load == null || Eject == null || Motor == null)
            {
                // Runs only if some slot is still empty, and fills only the empty slots.
                FindByName();
            }

            // Pre-load sample data so the first keypress doesn't hitch on a disk read.
            List<AudioClip> clips = new List<AudioClip>(Keys) { Load, Eject, Motor };
            // Load, Eject and Motor follow the key clips in this list, and any null slot is
            // skipped.
            foreach (AudioClip clip in clips)
            {
                if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
                {
                    clip.LoadAudioData();
                }
            }
        }

        private static void FindByName()
        {
            Dictionary<string, AudioClip> byName = new Dictionary<string, AudioClip>();
            // FindObjectsOfTypeAll also returns loaded assets that are not in a scene. When two
            // clips share a name, the first one seen is kept.
            foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip != null && !byName.ContainsKey(clip.name))
                {
                    byName[clip.name] = clip;
                }
            }

            if (Keys.Length == 0)
            {
                List<AudioClip> keys = new List<AudioClip>();
                // Names from KeyClips that can't be found are left out, so Keys may end up shorter
                // than that list, or empty.
                foreach (string clipName in Constants.Television.KeyClips)
                {
                    AudioClip clip = Lookup(byName, clipName);
                    if (clip != null)
                    {
                        keys.Add(clip);
                    }
                }

                Keys = keys.ToArray();
            }

            if (Load == null)
            {
                Load = Lookup(byName, Constants.Television.LoadClip);
            }

            if (Eject == null)
            {
                Eject = Lookup(byName, Constants.Television.EjectClip);
            }

            if (Motor == null)
            {
                Motor = Lookup(byName, Constants.Television.MotorClip);
            }
        }

        private static AudioClip Lookup(Dictionary<string, AudioClip> byName, string name)
        {
            if (byName.TryGetValue(name, out AudioClip clip))
            {
                return clip;
            }

            Plugin.Log.LogWarning($"Could not find vanilla sound '{name}'. The deck plays without it.");
            return null;
        }
    }
}
