// Stand-in for Lethal Company's GrabbableObject, Item and Battery (the game): an item held in the hand, pocketed, dropped and falling to the floor, with its save value.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[System.Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public int creditsWorth;
    public float weight = 1f;
    public bool isScrap;
    public int minValue;
    public int maxValue;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool canBeGrabbedBeforeGameStart;
    public bool requiresBattery;
    public float batteryUsage;
    public bool saveItemVariable;
    public bool itemSpawnsOnGround = true;
    public string[] toolTips;
    public Sprite itemIcon;
    public AudioClip dropSFX;
    public float verticalOffset;
    public int floorYOffset;
    public Vector3 restingRotation;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery = new Battery(false, 1f);
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Transform radarIcon;
    public Renderer mainObjectRenderer;
    public Collider[] propColliders;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool deactivated;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public bool hasHitGround;
    public bool reachedFloorTarget;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory = true;
    public bool isBeingUsed;
    public float currentUseCooldown;
    public int scrapValue;
    public int floorYRot = -1;
    public float fallTime;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public Vector3 originalScale = Vector3.one;

    public virtual void Start()
    {
        if (propColliders == null || propColliders.Length == 0)
        {
            propColliders = GetComponentsInChildren<Collider>();
        }
        originalScale = transform.localScale;
        if (itemProperties != null && itemProperties.itemSpawnsOnGround && !isHeld)
        {
            FallToGround();
        }
        else
        {
            fallTime = 1f;
            hasHitGround = true;
            reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (currentUseCooldown >= 0f)
        {
            currentUseCooldown -= Time.deltaTime;
        }
        if (IsOwner && isBeingUsed && itemProperties != null && itemProperties.requiresBattery)
        {
            if (insertedBattery.charge > 0f)
            {
                insertedBattery.charge -= Time.deltaTime / Mathf.Max(0.01f, itemProperties.batteryUsage);
            }
            else if (!insertedBattery.empty)
            {
                insertedBattery.empty = true;
                isBeingUsed = false;
                UseUpBatteries();
            }
        }
        if (isHeld || isHeldByEnemy || parentObject != null)
        {
            reachedFloorTarget = false;
            return;
        }
        // In this stub the fall always takes half a second, because fallTime rises by 2 a second,
        // and it follows fallTime squared: at 0.25 s the item is a quarter of the way down. The
        // game instead eases along StartOfRound's fall curve, at a speed set by the drop height.
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 2f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
            if (fallTime >= 1f && !hasHitGround)
            {
                PlayDropSFX();
                OnHitGround();
            }
        }
        else if (!reachedFloorTarget)
        {
            reachedFloorTarget = true;
            transform.localPosition = targetFloorPosition;
            // With floorYRot at -1 this stub leaves the rotation as it is, whereas the game still
            // levels the item to its resting x and z rotation and keeps its current y.
            if (floorYRot != -1 && itemProperties != null)
            {
                transform.rotation = Quaternion.Euler(itemProperties.restingRotation.x, floorYRot + itemProperties.floorYOffset + 90f, itemProperties.restingRotation.z);
            }
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            Vector3 rotationOffset = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
            Vector3 positionOffset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
            transform.rotation = parentObject.rotation * Quaternion.Euler(rotationOffset);
            transform.position = parentObject.position + parentObject.rotation * positionOffset;
        }
        if (radarIcon != null)
        {
            radarIcon.position = transform.position;
        }
    }

    public virtual void InteractItem() { }

    public virtual void GrabItem() { }

    public virtual void EquipItem()
    {
        if (IsOwner && HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
            SetControlTipsForItem();
        }
        EnableItemMeshes(true);
        isPocketed = false;
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        if (IsOwner && HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
        }
        playerHeldBy = null;
    }

    public virtual void OnHitGround() => hasHitGround = true;

    public virtual void OnPlaceObject() { }

    public virtual void OnBroughtToShip() { }

    public virtual void SetControlTipsForItem()
    {
        if (itemProperties != null && HUDManager.Instance != null)
        {
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
        }
    }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
    }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }

    public virtual void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null)
        {
            node.scrapValue = setValueTo;
            node.subText = "Value: $" + setValueTo;
        }
    }

    public void PlayDropSFX()
    {
        AudioSource audio = GetComponent<AudioSource>();
        if (itemProperties != null && itemProperties.dropSFX != null && audio != null)
        {
            audio.PlayOneShot(itemProperties.dropSFX);
        }
        hasHitGround = true;
    }

    public void EnablePhysics(bool enable)
    {
        if (propColliders == null)
        {
            return;
        }
        foreach (Collider collider in propColliders)
        {
            if (collider != null)
            {
                collider.enabled = enable;
            }
        }
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
        {
            renderer.enabled = enable;
        }
    }

    // Where the item comes to rest below a point (a ray down through the world's colliders); without a floor it stays.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        Vector3 origin = startPosition == Vector3.zero ? transform.position + Vector3.up * 0.15f : startPosition;
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 80f, 268437761, QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * (0.04f + (itemProperties != null ? itemProperties.verticalOffset : 0f));
        }
        // With no floor hit, this stub gives the item's own position without the 0.15 lift,
        // whereas the game returns the lifted start point.
        return startPosition == Vector3.zero ? transform.position : startPosition;
    }

    public void FallToGround(bool randomizePosition = false)
    {
        fallTime = 0f;
        Vector3 floor = GetItemFloorPosition();
        if (randomizePosition)
        {
            floor += new Vector3(Random.Range(-0.3f, 0.3f), 0f, Random.Range(-0.3f, 0.3f));
        }
        startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }
}
