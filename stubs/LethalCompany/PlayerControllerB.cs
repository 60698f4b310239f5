// Stand-in for Lethal Company's PlayerControllerB (the game): a player with item slots who grabs, switches slots, drops, places, takes damage and dies, firing the item's virtual methods the way the game does.
using System.Runtime.CompilerServices;
using Dissonance;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public const int ItemOnlySlotNumber = 50;

        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public int health = 100;
        public bool criticallyInjured;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool isGrabbingObjectAnimation;
        public float grabDistance = 3f;
        public float carryWeight = 1f;

        public Camera gameplayCamera;
        public Transform playerEye;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Transform thisPlayerBody;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform playerModelArmsMetarig;
        public Transform localArmsTransform;
        public Transform localArmsRotationTarget;
        public bool localArmsMatchCamera;
        public Rig rightArmProceduralRig;
        public Animator playerBodyAnimator;
        public CharacterController thisController;
        public Light nightVision;
        public Light nightVisionRadar;
        public QuickMenuManager quickMenuManager;
        public InteractTrigger currentTriggerInAnimationWith;
        public Collider underwaterCollider;
        public AudioSource currentVoiceChatAudioSource;
        public VoicePlayerState voicePlayerState;

        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isInsideFactory;
        public bool isUnderwater;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public bool inVehicleAnimation;
        public bool isClimbingLadder;
        public bool isWalking;
        public bool performingEmote;
        public bool isTypingChat;
        public bool speakingToWalkieTalkie;
        public bool voiceMuffledByEnemy;
        public bool IsInspectingItem;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            if (gameplayCamera != null && playerEye == null)
            {
                playerEye = gameplayCamera.transform;
            }
        }

        /// <summary>
        /// This LateUpdate is empty and does nothing each frame. In the game, LateUpdate runs the
        /// player's per-frame updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }

        public bool AllowPlayerDeath() => StartOfRound.Instance == null || StartOfRound.Instance.allowLocalPlayerDeath && !StartOfRound.Instance.inShipPhase;

        public int FirstEmptyItemSlot()
        {
            if (currentItemSlot < ItemSlots.Length && ItemSlots[currentItemSlot] == null)
            {
                return currentItemSlot;
            }
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == null)
                {
                    return i;
                }
            }
            return -1;
        }

        // Host-facing: the grab the game does after BeginGrabObject and the grab RPCs, in one call.
        public bool GrabObject(GrabbableObject item)
        {
            int slot = FirstEmptyItemSlot();
            if (item == null || !item.grabbable || item.isHeld || isPlayerDead || twoHanded || slot < 0)
            {
                return false;
            }
            item.InteractItem();
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.hasHitGround = false;
            item.heldByPlayerOnServer = true;
            item.isInFactory = isInsideFactory;
            item.EnablePhysics(false);
            SetItemInElevator(isInHangarShipRoom, isInElevator, item);
            item.GrabItem();
            carryWeight += item.itemProperties != null ? Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f) : 0f;
            SwitchToItemSlot(slot, item);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            HUDManager hud = HUDManager.Instance;
            if (fillSlotWithItem != null)
            {
                if (slot == ItemOnlySlotNumber)
                {
                    ItemOnlySlot = fillSlotWithItem;
                }
                else
                {
                    ItemSlots[slot] = fillSlotWithItem;
                }
                if (IsOwner && hud != null && fillSlotWithItem.itemProperties != null)
                {
                    Image icon = slot == ItemOnlySlotNumber ? hud.itemOnlySlotIcon : slot < hud.itemSlotIcons.Length ? hud.itemSlotIcons[slot] : null;
                    if (icon != null)
                    {
                        icon.sprite = fillSlotWithItem.itemProperties.itemIcon;
                        icon.enabled = true;
                    }
                }
            }
            GrabbableObject next = slot == ItemOnlySlotNumber ? ItemOnlySlot : ItemSlots[slot];
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != next)
            {
                currentlyHeldObjectServer.playerHeldBy = this;
                currentlyHeldObjectServer.PocketItem();
            }
            currentItemSlot = slot;
            if (next != null)
            {
                next.playerHeldBy = this;
                next.EquipItem();
                twoHanded = next.itemProperties != null && next.itemProperties.twoHanded;
                twoHandedAnimation = next.itemProperties != null && next.itemProperties.twoHandedAnimation;
                isHoldingObject = true;
                currentlyHeldObjectServer = next;
                currentlyHeldObject = IsOwner ? next : null;
            }
            else
            {
                twoHanded = false;
                twoHandedAnimation = false;
                isHoldingObject = false;
                currentlyHeldObjectServer = null;
                currentlyHeldObject = null;
            }
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom)
            {
                return;
            }
            gObject.isInShipRoom = droppedInShipRoom;
            if (droppedInShipRoom)
            {
                gObject.OnBroughtToShip();
            }
        }

        // Drop the held item where the player stands: it leaves the hand and falls to the floor.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null)
            {
                return;
            }
            if (placeObject && parentObjectTo != null)
            {
                PlaceGrabbableObject(parentObjectTo.transform, placePosition, matchRotationOfParent, item);
                item.DiscardItem();
                return;
            }
            Transform container = ContainerFor(isInElevator);
            Vector3 floor = placeObject ? placePosition : item.GetItemFloorPosition();
            Vector3 target = container != null ? container.InverseTransformPoint(floor) : floor;
            SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, target, item, (int)transform.localEulerAngles.y);
            item.DiscardItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            ClearSlotOf(dropObject);
            dropObject.heldByPlayerOnServer = false;
            dropObject.parentObject = null;
            dropObject.transform.SetParent(ContainerFor(droppedInElevator), true);
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            dropObject.EnablePhysics(true);
            dropObject.EnableItemMeshes(true);
            dropObject.transform.localScale = dropObject.originalScale;
            dropObject.isHeld = false;
            dropObject.isPocketed = false;
            dropObject.fallTime = 0f;
            dropObject.startFallingPosition = dropObject.transform.parent != null
                ? dropObject.transform.parent.InverseTransformPoint(dropObject.transform.position)
                : dropObject.transform.position;
            dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.floorYRot = floorYRot;
            LetGo(dropObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            placeObject.EnablePhysics(true);
            placeObject.EnableItemMeshes(true);
            placeObject.isHeld = false;
            placeObject.isPocketed = false;
            placeObject.heldByPlayerOnServer = false;
            SetItemInElevator(isInHangarShipRoom, isInElevator, placeObject);
            placeObject.parentObject = null;
            placeObject.transform.SetParent(parentObject, true);
            placeObject.startFallingPosition = placeObject.transform.localPosition;
            placeObject.transform.localScale = placeObject.originalScale;
            placeObject.transform.localPosition = positionOffset;
            placeObject.targetFloorPosition = positionOffset;
            if (!matchRotationOfParent)
            {
                placeObject.fallTime = 0f;
            }
            else
            {
                placeObject.transform.localEulerAngles = Vector3.zero;
                placeObject.fallTime = 1.1f;
            }
            placeObject.OnPlaceObject();
            ClearSlotOf(placeObject);
            LetGo(placeObject);
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            HUDManager hud = HUDManager.Instance;
            for (int i = 0; i <= ItemSlots.Length; i++)
            {
                GrabbableObject item = i < ItemSlots.Length ? ItemSlots[i] : ItemOnlySlot;
                if (item == null)
                {
                    continue;
                }
                if (itemsFall)
                {
                    item.parentObject = null;
                    item.heldByPlayerOnServer = false;
                    item.transform.SetParent(ContainerFor(isInElevator), true);
                    SetItemInElevator(isInHangarShipRoom, isInElevator, item);
                    item.EnablePhysics(true);
                    item.EnableItemMeshes(true);
                    item.transform.localScale = item.originalScale;
                    item.isHeld = false;
                    item.isPocketed = false;
                    item.FallToGround(true);
                    if (IsOwner)
                    {
                        item.DiscardItem();
                    }
                    else
                    {
                        item.playerHeldBy = null;
                    }
                }
                if (IsOwner && !disconnecting && hud != null && i < hud.itemSlotIcons.Length && hud.itemSlotIcons[i] != null)
                {
                    hud.itemSlotIcons[i].enabled = false;
                }
            }
            ItemSlots = new GrabbableObject[ItemSlots.Length];
            ItemOnlySlot = null;
            LetGo(null);
            carryWeight = 1f;
        }

        /// <summary>
        /// Nothing is synced in this stub. The call only destroys the item on this machine, while
        /// the game also sends the destroy to the other clients.
        /// </summary>
        public void DestroyItemInSlotAndSync(int itemSlot) => DestroyItemInSlot(itemSlot);

        public void DestroyItemInSlot(int itemSlot)
        {
            GrabbableObject item = itemSlot == ItemOnlySlotNumber ? ItemOnlySlot : ItemSlots[itemSlot];
            if (item == null)
            {
                return;
            }
            if (item == currentlyHeldObjectServer)
            {
                item.DiscardItem();
                LetGo(null);
            }
            ClearSlotOf(item);
            HUDManager hud = HUDManager.Instance;
            if (IsOwner && hud != null && itemSlot < hud.itemSlotIcons.Length && hud.itemSlotIcons[itemSlot] != null)
            {
                hud.itemSlotIcons[itemSlot].enabled = false;
            }
            Object.Destroy(item.gameObject);
        }

        /// <summary>
        /// This stub ignores hasDamageSFX, callRPC and fallDamage. No hurt sound plays and no
        /// damage is sent to other clients, both of which the game does. Only the owner's health
        /// changes. For example, 100 health taking 95 damage gives 5, which sets criticallyInjured.
        /// Taking 100 or more clamps health to 0 and kills the player.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            criticallyInjured = health > 0 && health < 10;
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
            }
        }

        /// <summary>
        /// The death is handled only on this machine. No server RPC tells the host and the other
        /// clients, as it does in the game. Any change to the round's living count happens only in
        /// the local StartOfRound.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath())
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            DropAllHeldItems();
            if (spawnBody)
            {
                // The body here is a bare GameObject carrying a DeadBodyInfo, with no ragdoll. The
                // game instantiates a ragdoll prefab for the dead player.
                GameObject body = new GameObject(playerUsername + " body");
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.causeOfDeath = causeOfDeath;
            }
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                round.livingPlayers = Mathf.Max(0, round.livingPlayers - 1);
                round.allPlayersDead = round.livingPlayers == 0;
            }
        }

        private Transform ContainerFor(bool inElevator)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return null;
            }
            return inElevator && round.elevatorTransform != null ? round.elevatorTransform : round.propsContainer;
        }

        private void ClearSlotOf(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] == item)
                {
                    ItemSlots[i] = null;
                }
            }
            if (ItemOnlySlot == item)
            {
                ItemOnlySlot = null;
            }
        }

        private void LetGo(GrabbableObject item)
        {
            if (item != null && item.itemProperties != null)
            {
                carryWeight = Mathf.Max(1f, carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f));
            }
            twoHanded = false;
            twoHandedAnimation = false;
            isHoldingObject = false;
            currentlyHeldObject = null;
            currentlyHeldObjectServer = null;
        }
    }
}
