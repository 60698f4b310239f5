// Stand-in for Lethal Company's HUDManager and SoundManager (the game): the tips, control tips, item slot icons and screen-filter volumes the HUD holds, and the sound manager's audio sources.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public Camera UICamera;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public Image[] itemSlotIcons = new Image[0];
    public Image[] itemSlotIconFrames = new Image[0];
    public Image itemOnlySlotIcon;
    public AudioSource UIAudio;
    public AudioClip[] dialogueBleeps = new AudioClip[0];
    public Volume playerGraphicsVolume;
    public Volume drunknessFilter;
    public Volume poisonFilter;
    public Volume insanityScreenFilter;
    public Volume flashbangScreenFilter;
    public Volume CadaverBloomFilter;
    public Volume underwaterScreenFilter;
    public Animator scanEffectAnimator;
    public bool nearDepthOfFieldEnabled = true;

    // Raised with header, body and warning flag when a tip shows, for the host to print.
    public event Action<string, string, bool> TipDisplayed;

    public void Awake() => Instance = this;

    /// <summary>
    /// useSave and prefsKey are ignored here, so every call shows the tip. In the game, useSave
    /// shows a tip only once per prefs key, and the panel is animated, with a sound for warnings.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null)
        {
            tipsPanelHeader.text = headerText;
        }
        if (tipsPanelBody != null)
        {
            tipsPanelBody.text = bodyText;
        }
        TipDisplayed?.Invoke(headerText, bodyText, isWarning);
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int line = 0;
        if (holdingItem && itemProperties != null && controlTipLines.Length > 0)
        {
            controlTipLines[line++].text = "Drop " + itemProperties.itemName + " : [G]";
        }
        if (allLines == null)
        {
            return;
        }
        for (int i = 0; i < allLines.Length && line < controlTipLines.Length; i++)
        {
            controlTipLines[line++].text = allLines[i];
        }
    }

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI tip in controlTipLines)
        {
            if (tip != null)
            {
                tip.text = string.Empty;
            }
        }
    }

    // The near blur of the player's view: far (3) when on, short (0.2) when off.
    public void SetNearDepthOfFieldEnabled(bool enabled)
    {
        nearDepthOfFieldEnabled = enabled;
        if (playerGraphicsVolume != null && playerGraphicsVolume.sharedProfile != null
            && playerGraphicsVolume.sharedProfile.TryGet(out DepthOfField depthOfField))
        {
            depthOfField.nearFocusEnd.value = enabled ? 3f : 0.2f;
        }
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;

    public AudioSource ambienceAudioNonDiagetic;
    public AudioSource musicSource;
    public AudioSource highAction1;
    public AudioSource highAction2;
    public AudioSource lowAction;
    public AudioSource heartbeatSFX;
    public AudioSource poisonAudio;
    public AudioSource ringingEarsAudio;
    public AudioSource ringingEarsAudio2;
    public AudioSource tempAudio1;
    public AudioSource tempAudio2;
    public float[] playerVoicePitches = { 1f, 1f, 1f, 1f };

    public void Awake() => Instance = this;
}
