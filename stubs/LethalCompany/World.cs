// Stand-in for Lethal Company's world pieces that src/ reads (the game): scan nodes, interact triggers, the ship TV, build mode, walkie-talkies, enemies, dead bodies and small markers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight = true;
    public int creatureScanID = -1;
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip;
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public bool interactable = true;
    public bool holdInteraction;
    public bool touchTrigger;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public InteractEvent onInteract = new InteractEvent();

    // The player presses interact on it: the game's allowed-item checks, then onInteract.
    public void Interact(Transform playerTransform)
    {
        PlayerControllerB player = playerTransform.GetComponent<PlayerControllerB>();
        if (!interactable || player == null || player.isPlayerDead)
        {
            return;
        }
        if (player.isHoldingObject && (player.twoHanded ? !twoHandedItemAllowed : !oneHandedItemAllowed))
        {
            return;
        }
        onInteract.Invoke(player);
    }
}

/// <summary>
/// Only the open flag is kept; the game's QuickMenuManager also runs the pause menu itself, opening
/// and closing it and handling its buttons.
/// </summary>
public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

/// <summary>
/// Holds only settings and does nothing with them; the game's OccludeAudio muffles its sound with a
/// low-pass filter when the source is hidden from the listener.
/// </summary>
public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
    public bool useReverb;
}

/// <summary>
/// Only the water flag is kept; the game's QuicksandTrigger slows and sinks players who stand in
/// it, and in water it can drown them.
/// </summary>
public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
}

/// <summary>
/// Empty here; in the game, EntranceTeleport moves players between a facility entrance and its
/// matching exit.
/// </summary>
public class EntranceTeleport : NetworkBehaviour { }

/// <summary>
/// Empty here; in the game, AnimatedObjectTrigger flips an animator value with a sound when a
/// player uses things such as doors or switches.
/// </summary>
public class AnimatedObjectTrigger : NetworkBehaviour { }

/// <summary>
/// Empty here; in the game, VehicleController is the drivable vehicle, with its driving, seats and
/// damage.
/// </summary>
public class VehicleController : NetworkBehaviour { }

/// <summary>
/// Empty here; in the game, DoorLock locks and unlocks facility doors and lets enemies open them.
/// </summary>
public class DoorLock : NetworkBehaviour { }

public class TriggerPointToDoor : MonoBehaviour { }

// Keeps an object (a weather effect) on the local player's position.
public class MatchLocalPlayerPosition : MonoBehaviour
{
    public void LateUpdate()
    {
        PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player != null)
        {
            transform.position = player.transform.position;
        }
    }
}

public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public bool placed;

    public void Awake()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship != null && !placed)
        {
            placed = true;
            positionOffset = ship.InverseTransformPoint(transform.position);
            rotationOffset = (Quaternion.Inverse(ship.rotation) * transform.rotation).eulerAngles;
        }
    }

    public void LateUpdate()
    {
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (ship != null && placed)
        {
            transform.SetPositionAndRotation(ship.TransformPoint(positionOffset), ship.rotation * Quaternion.Euler(rotationOffset));
        }
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public MeshFilter mainMesh;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;

    public bool InBuildMode;
    public PlaceableShipObject placingObject;
    public MeshFilter ghostObjectMesh;
    public MeshRenderer ghostObjectRenderer;
    public MeshFilter selectionOutlineMesh;
    public MeshRenderer selectionOutlineRenderer;

    public void Awake() => Instance = this;

    // Host-facing: picks up a ship object to move it.
    public void EnterBuildMode(PlaceableShipObject placeable)
    {
        placingObject = placeable;
        InBuildMode = placeable != null;
        CreateGhostObjectAndHighlight();
    }

    public void CreateGhostObjectAndHighlight()
    {
        if (placingObject == null || placingObject.mainMesh == null)
        {
            return;
        }
        if (ghostObjectMesh != null)
        {
            ghostObjectMesh.sharedMesh = placingObject.mainMesh.sharedMesh;
            ghostObjectMesh.transform.SetPositionAndRotation(placingObject.mainMesh.transform.position, placingObject.mainMesh.transform.rotation);
        }
        if (selectionOutlineMesh != null)
        {
            selectionOutlineMesh.sharedMesh = placingObject.mainMesh.sharedMesh;
            selectionOutlineMesh.transform.SetPositionAndRotation(placingObject.mainMesh.transform.position, placingObject.mainMesh.transform.rotation);
        }
    }

    public void CancelBuildMode()
    {
        InBuildMode = false;
        placingObject = null;
    }

    // Host-facing: the object is set down at this place in the ship.
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject)
    {
        AutoParentToShip parent = placeableObject.parentObject;
        Transform ship = StartOfRound.Instance != null ? StartOfRound.Instance.elevatorTransform : null;
        if (parent != null)
        {
            parent.positionOffset = ship != null ? ship.InverseTransformPoint(placementPosition) : placementPosition;
            parent.rotationOffset = placementRotation;
            parent.placed = true;
            parent.LateUpdate();
        }
        CancelBuildMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ghostObjectRenderer != null)
        {
            ghostObjectRenderer.enabled = InBuildMode;
        }
        if (selectionOutlineRenderer != null)
        {
            selectionOutlineRenderer.enabled = InBuildMode;
        }
    }
}

public class TVScript : NetworkBehaviour
{
    public bool tvOn;
    public bool wasTvOnLastFrame;
    public MeshRenderer tvMesh;
    public Material tvOnMaterial;
    public Material tvOffMaterial;
    public VideoPlayer video;
    public AudioClip[] tvAudioClips = new AudioClip[0];
    public AudioSource tvSFX;
    public Light tvLight;
    public int currentClip;
    public float currentClipTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        if (video != null)
        {
            video.loopPointReached += OnLoopPointReached;
        }
    }

    public void OnDisable()
    {
        if (video != null)
        {
            video.loopPointReached -= OnLoopPointReached;
        }
    }

    // Host-facing: the TV's power button.
    public void TurnTVOnOff(bool on)
    {
        tvOn = on;
        if (tvSFX != null)
        {
            if (on && tvAudioClips.Length > 0)
            {
                tvSFX.clip = tvAudioClips[currentClip % tvAudioClips.Length];
                tvSFX.time = currentClipTime;
                tvSFX.Play();
            }
            else if (!on)
            {
                tvSFX.Stop();
            }
        }
        SetTVScreenMaterial(on);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!tvOn)
        {
            if (wasTvOnLastFrame)
            {
                wasTvOnLastFrame = false;
                SetTVScreenMaterial(false);
                if (video != null)
                {
                    currentClipTime = (float)video.time;
                    video.Stop();
                }
            }
            return;
        }
        if (!wasTvOnLastFrame)
        {
            wasTvOnLastFrame = true;
            SetTVScreenMaterial(true);
            if (video != null)
            {
                video.time = currentClipTime;
                video.Play();
            }
        }
        if (video != null)
        {
            currentClipTime = (float)video.time;
        }
    }

    private void SetTVScreenMaterial(bool on)
    {
        if (tvMesh != null)
        {
            Material[] materials = tvMesh.sharedMaterials;
            if (materials.Length > 1)
            {
                materials[1] = on ? tvOnMaterial : tvOffMaterial;
                tvMesh.sharedMaterials = materials;
            }
        }
        if (tvLight != null)
        {
            tvLight.enabled = on;
        }
    }

    private void OnLoopPointReached(VideoPlayer source)
    {
        currentClip = tvAudioClips.Length > 0 ? (currentClip + 1) % tvAudioClips.Length : 0;
        currentClipTime = 0f;
        wasTvOnLastFrame = false;
    }
}

public class WalkieTalkie : GrabbableObject
{
    public static List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    public AudioSource target;

    public void Awake() => allWalkieTalkies.Add(this);

    public override void OnDestroy()
    {
        allWalkieTalkies.Remove(this);
        base.OnDestroy();
    }

    // A sound near a switched-on walkie-talkie is heard from the other switched-on ones, softer with distance.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null)
        {
            return;
        }
        foreach (WalkieTalkie sender in allWalkieTalkies)
        {
            if (sender == null || !sender.isBeingUsed)
            {
                continue;
            }
            float distance = Vector3.Distance(sender.transform.position, audioSource.transform.position);
            if (distance > audioSource.maxDistance)
            {
                continue;
            }
            foreach (WalkieTalkie receiver in allWalkieTalkies)
            {
                if (receiver != null && receiver != sender && receiver.isBeingUsed && receiver.target != null)
                {
                    receiver.target.PlayOneShot(clip, Mathf.Lerp(vol, 0f, distance / Mathf.Max(0.01f, audioSource.maxDistance)));
                }
            }
        }
    }
}

/// <summary>
/// Only the stop sounds are kept; the game's boombox also holds its music clips and plays them
/// while it is switched on.
/// </summary>
public class BoomboxItem : GrabbableObject
{
    public AudioClip[] stopAudios = new AudioClip[0];
}

public class MicrowaveItem : NetworkBehaviour
{
    public AudioClip microwaveClose;
    public AudioSource whirringAudio;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public GrabbableObject grabBodyObject;
    public CauseOfDeath causeOfDeath;
    public bool isInShip;
    public bool deactivated;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public bool isDaytimeEnemy;
    public bool isOutsideEnemy;
    public bool canDie = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public Animator creatureAnimator;
    public Transform eye;

    public virtual void KillEnemy(bool destroy = false)
    {
        if (enemyType != null && !enemyType.canDie)
        {
            return;
        }
        isEnemyDead = true;
        if (creatureAnimator != null)
        {
            creatureAnimator.SetBool("Stunned", false);
        }
        if (destroy)
        {
            if (RoundManager.Instance != null)
            {
                RoundManager.Instance.SpawnedEnemies.Remove(this);
            }
            Destroy(gameObject);
        }
    }
}

public class DressGirlAI : EnemyAI { }

public class CentipedeAI : EnemyAI
{
    public static List<CentipedeAI> allCentipedes = new List<CentipedeAI>();

    public PlayerControllerB clingingToPlayer;

    public void Awake() => allCentipedes.Add(this);

    public override void OnDestroy()
    {
        allCentipedes.Remove(this);
        base.OnDestroy();
    }

    public override void KillEnemy(bool destroy = false)
    {
        if (clingingToPlayer != null)
        {
            StopClingingToPlayer(false);
        }
        base.KillEnemy(destroy);
    }

    // Host-facing through these: the flea jumps on a player's head, and lets go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClingToPlayer(PlayerControllerB playerScript)
    {
        clingingToPlayer = playerScript;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopClingingToPlayer(bool playerDead)
    {
        clingingToPlayer = null;
    }
}
