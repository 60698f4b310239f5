// Stand-in for Lethal Company's StartOfRound, RoundManager and the round data (the game): the ship's round state with land, leave, the ship items' save, and the level's enemies.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

[System.Serializable]
public class EndOfGameStats
{
    public int daysSpent;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[System.Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public GameObject prefabObject;
    public int unlockableType;
    public bool alreadyUnlocked;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public Camera mapCamera;
    public MeshRenderer mesh;
    public Material onScreenMat;
    public Material offScreenMat;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Camera activeCamera;
    public bool allPlayersDead;
    public int livingPlayers;
    public bool allowLocalPlayerDeath = true;
    public float fearLevel;
    public int collidersAndRoomMaskAndDefault = 2305;

    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool travellingToNewLevel;
    public bool hangarDoorsClosed = true;
    public float leaveSeconds = 2f;
    public int randomMapSeed;
    public int currentLevelID;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public EndOfGameStats gameStats = new EndOfGameStats();
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;

    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipInnerRoomBounds;
    public Collider shipBounds;
    public AudioSource speakerAudioSource;
    public ManualCameraRenderer mapScreen;
    public Volume blackSkyVolume;
    public DissonanceComms voiceChatModule;
    private float updatePlayerVoiceInterval;

    public void Awake() => Instance = this;

    // The voice playback objects are matched to the players again every few seconds, as players come and go.
    public void Update()
    {
        updatePlayerVoiceInterval += Time.deltaTime;
        if (updatePlayerVoiceInterval > 5f)
        {
            updatePlayerVoiceInterval = 0f;
            RefreshPlayerVoicePlaybackObjects();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Instance = this;
        if (localPlayerController == null)
        {
            foreach (PlayerControllerB player in allPlayerScripts)
            {
                if (player != null && player.IsOwner)
                {
                    localPlayerController = player;
                    break;
                }
            }
        }
        if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == null)
        {
            GameNetworkManager.Instance.localPlayerController = localPlayerController;
        }
        livingPlayers = 0;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && player.isPlayerControlled && !player.isPlayerDead)
            {
                livingPlayers++;
            }
        }
        if (activeCamera == null && localPlayerController != null)
        {
            activeCamera = localPlayerController.gameplayCamera;
        }
        if (currentLevel == null && levels.Length > 0)
        {
            currentLevel = levels[Mathf.Clamp(currentLevelID, 0, levels.Length - 1)];
        }
        RefreshPlayerVoicePlaybackObjects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }

    // Routing to a moon while in orbit.
    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.currentLevel = currentLevel;
            TimeOfDay.Instance.currentLevelWeather = currentLevel.currentWeather;
        }
    }

    // The lever: the ship lands on the routed moon (the landing runs to its end here).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase || currentLevel == null)
        {
            return;
        }
        // This stub loads no scene and generates no interior for the moon, unlike the game. Only
        // flags, the map seed, the round and the clock are set before the ship counts as landed.
        inShipPhase = false;
        travellingToNewLevel = false;
        randomMapSeed = Random.Range(1, 100000000);
        RoundManager round = RoundManager.Instance;
        if (round != null)
        {
            round.currentLevel = currentLevel;
            round.scrapCollectedThisRound.Clear();
        }
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            time.currentLevel = currentLevel;
            time.currentLevelWeather = currentLevel.currentWeather;
            time.currentDayTime = 0f;
            time.normalizedTimeOfDay = 0f;
            time.currentDayTimeStarted = true;
        }
        shipHasLanded = true;
        hangarDoorsClosed = false;
        OnShipLandedMiscEvents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        if (TimeOfDay.Instance != null && currentLevel != null)
        {
            TimeOfDay.Instance.SetWeatherEffects(currentLevel.currentWeather);
        }
    }

    // Host-facing: the ship takes off, is in orbit after leaveSeconds, then the day ends and the game saves.
    public void LeaveMoon()
    {
        if (inShipPhase || shipIsLeaving)
        {
            return;
        }
        ShipLeave();
        StartCoroutine(Travel());
    }

    private IEnumerator Travel()
    {
        yield return new WaitForSeconds(leaveSeconds);
        ShipHasLeft();
        EndOfGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipIsLeaving = true;
        hangarDoorsClosed = true;
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.shipLeavingAlertCalled = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && !player.isPlayerDead && !player.isInHangarShipRoom)
            {
                player.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
            }
        }
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.SetWeatherEffects(LevelWeatherType.None);
        }
    }

    /// <summary>
    /// This runs all at once, within the same call. In the game, EndOfGame is a coroutine that
    /// steps through the end-of-round sequence over time.
    /// </summary>
    public void EndOfGame()
    {
        shipIsLeaving = false;
        inShipPhase = true;
        gameStats.daysSpent++;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player != null && player.isPlayerDead)
            {
                Revive(player);
            }
        }
        TimeOfDay time = TimeOfDay.Instance;
        if (time != null)
        {
            time.currentDayTimeStarted = false;
            time.daysUntilDeadline = Mathf.Max(0, time.daysUntilDeadline - 1);
            if (time.daysUntilDeadline == 0 && time.quotaFulfilled >= time.profitQuota && IsServer)
            {
                time.SetNewProfitQuota();
            }
        }
        if (IsServer && GameNetworkManager.Instance != null)
        {
            GameNetworkManager.Instance.SaveGame();
        }
    }

    private void Revive(PlayerControllerB player)
    {
        if (player.deadBody != null)
        {
            Destroy(player.deadBody.gameObject);
        }
        player.deadBody = null;
        player.isPlayerDead = false;
        player.isPlayerControlled = true;
        player.health = 100;
        allPlayersDead = false;
        livingPlayers++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPlayerVoicePlaybackObjects()
    {
        if (voiceChatModule == null)
        {
            return;
        }
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || player == localPlayerController)
            {
                continue;
            }
            VoicePlayerState state = voiceChatModule.FindPlayer(player.playerUsername);
            player.voicePlayerState = state;
            player.currentVoiceChatAudioSource = state?.Playback is Component playback ? playback.GetComponent<AudioSource>() : null;
        }
    }

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAlreadyHeldObjectsClientRpc(NetworkObjectReference[] gObjects, int[] playersHeldBy, int[] itemSlotNumbers, int[] isObjectPocketed, int syncWithClient)
    {
        if (NetworkManager.Singleton == null || (int)NetworkManager.Singleton.LocalClientId != syncWithClient || IsServer)
        {
            return;
        }
        for (int i = 0; i < gObjects.Length; i++)
        {
            if (!gObjects[i].TryGet(out NetworkObject networkObject) || playersHeldBy[i] < 0 || playersHeldBy[i] >= allPlayerScripts.Length)
            {
                continue;
            }
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            PlayerControllerB player = allPlayerScripts[playersHeldBy[i]];
            if (item == null || player == null)
            {
                continue;
            }
            int slot = itemSlotNumbers != null && i < itemSlotNumbers.Length ? itemSlotNumbers[i] : 0;
            if (slot >= 0 && slot < player.ItemSlots.Length)
            {
                player.ItemSlots[slot] = item;
            }
            item.isHeld = true;
            item.heldByPlayerOnServer = true;
            item.isPocketed = isObjectPocketed != null && i < isObjectPocketed.Length && isObjectPocketed[i] == 1;
            item.parentObject = player.serverItemHolder;
            if (item.isPocketed)
            {
                item.EnableItemMeshes(false);
            }
            else
            {
                player.currentlyHeldObjectServer = item;
                player.isHoldingObject = true;
            }
        }
    }

    // The items stored in the ship: those lying in the ship room or carried by a player standing in it.
    public List<GrabbableObject> GetShipItems()
    {
        var items = new List<GrabbableObject>();
        foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
        {
            if (item.isInShipRoom || item.isInElevator)
            {
                items.Add(item);
            }
        }
        return items;
    }

    // The saved ship items come back as the game loads them: spawned in the ship, scrap value set, then LoadItemSaveData before the spawn.
    public void LoadShipGrabbableItems()
    {
        if (!IsServer || GameNetworkManager.Instance == null || allItemsList == null)
        {
            return;
        }
        foreach ((string itemName, int data, int scrap) in GameNetworkManager.Instance.ReadSavedItems())
        {
            Item kind = allItemsList.itemsList.Find(i => i != null && i.itemName == itemName);
            if (kind == null || kind.spawnPrefab == null)
            {
                continue;
            }
            Transform ship = elevatorTransform != null ? elevatorTransform : propsContainer;
            // Each item spawns at the origin of the ship transform, because only the name, the
            // saved data and the scrap value are read back. The game saves each ship item's
            // position and places it there.
            GrabbableObject item = Instantiate(kind.spawnPrefab, ship).GetComponent<GrabbableObject>();
            item.fallTime = 1f;
            item.hasHitGround = true;
            item.reachedFloorTarget = true;
            item.isInElevator = true;
            item.isInShipRoom = true;
            item.targetFloorPosition = item.transform.localPosition;
            if (kind.isScrap)
            {
                item.SetScrapValue(scrap);
            }
            if (kind.saveItemVariable)
            {
                item.LoadItemSaveData(data);
            }
            if (item.NetworkObject != null)
            {
                item.NetworkObject.Spawn();
            }
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    public SelectableLevel currentLevel;
    public StartOfRound playersManager;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<GrabbableObject> scrapCollectedThisRound = new List<GrabbableObject>();
    public Transform spawnedScrapContainer;
    public LocalVolumetricFog indoorFog;
    public AudioClip PressButtonSFX1;
    public AudioClip PressButtonSFX2;

    public void Awake()
    {
        Instance = this;
        if (playersManager == null)
        {
            playersManager = StartOfRound.Instance;
        }
    }

    // Host-facing: an enemy of this type appears at the position (its prefab, else a bare EnemyAI).
    public EnemyAI SpawnEnemy(EnemyType enemyType, Vector3 position)
    {
        GameObject go = enemyType.enemyPrefab != null
            ? Instantiate(enemyType.enemyPrefab, position, Quaternion.identity)
            : new GameObject(enemyType.enemyName);
        go.transform.position = position;
        EnemyAI enemy = go.GetComponent<EnemyAI>();
        if (enemy == null)
        {
            enemy = go.AddComponent<EnemyAI>();
        }
        enemy.enemyType = enemyType;
        SpawnedEnemies.Add(enemy);
        return enemy;
    }
}
