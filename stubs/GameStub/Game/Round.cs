// Stand-in for the game's round and clock (see README): StartOfRound (the ship, landing, leaving,
// the day passing, routing, unlockables), RoundManager (scrap despawn and value sync), TimeOfDay
// (quota and deadline) and ShipBuildModeManager. GameNetworkManager is in Network.cs.
// Each method does only the part of the game that the plugin's code and comments rely on.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public bool travellingToNewLevel;
    public bool beganLoadingNewLevel;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public bool isChallengeFile;
    public bool overrideRandomSeed;
    public int overrideSeedNumber;
    public int randomMapSeed;
    public int currentLevelID;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public int maxShipItemCapacity = 999;
    public int suitsPlaced;
    public int collidersAndRoomMaskAndDefault = -1;
    public float companyBuyingRate = 1f;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();
    public Transform elevatorTransform;
    public Transform shipDoorNode;
    public Transform middleOfShipNode;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipInnerRoomBounds;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public AnimatedObjectTrigger magnetLever;
    public bool magnetOn;
    public bool isObjectAttachedToMagnet;
    public VehicleController attachedVehicle;
    /// <summary>Prefab the suit rack spawns for each suit; the decorations bring their own.</summary>
    public GameObject suitPrefab;
    /// <summary>The Company's sell desk, placed while landed there.</summary>
    public GameObject deskPrefab;
    /// <summary>Seconds a landing and a route take.</summary>
    public float travelSeconds = 1f;
    /// <summary>The sync calls made, by name, for the host's part to read.</summary>
    public List<string> Rpcs = new List<string>();

    private GameObject _desk;

    private void Awake() { Instance = this; }

    /// <summary>The session starts (the plugin hooks this to register for the session's role).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { Instance = this; sessionStarts++; }

    /// <summary>How many times a session has started on this world.</summary>
    public int sessionStarts;

    /// <summary>Lands on the routed moon: loading begins now, the ship is down after travelSeconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase || travellingToNewLevel || beganLoadingNewLevel) return;
        beganLoadingNewLevel = true;
        inShipPhase = false;
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.gameHasStarted = true;
        StartCoroutine(Land());
    }

    private IEnumerator Land()
    {
        yield return new WaitForSeconds(travelSeconds);
        shipHasLanded = true;
        if (currentLevel != null && currentLevel.PlanetName.Contains("Gordion") && deskPrefab != null && _desk == null)
            _desk = Object.Instantiate(deskPrefab);
    }

    /// <summary>The ship takes off: the round ends (props despawned), the day passes and the ship is set ready in orbit.</summary>
    public void ShipLeave()
    {
        shipIsLeaving = true;
        if (RoundManager.Instance != null) RoundManager.Instance.DespawnPropsAtEndOfRound(allPlayersDead);
        if (_desk != null) { Object.Destroy(_desk); _desk = null; }
        PassTimeToNextDay(allPlayerScripts.Count(p => p != null && p.isPlayerControlled));
        shipHasLanded = false;
        shipIsLeaving = false;
        beganLoadingNewLevel = false;
        inShipPhase = true;
        foreach (var p in allPlayerScripts) if (p != null) p.isPlayerDead = false;
        allPlayersDead = false;
        SetShipReadyToLand();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay(int connectedPlayersOnServer = 0)
    {
        gameStats.daysSpent++;
        var tod = TimeOfDay.Instance;
        if (tod != null)
        {
            tod.timeUntilDeadline -= tod.totalTime;
            tod.UpdateProfitQuotaCurrentTime();
        }
    }

    /// <summary>In orbit and ready for the next landing; the game saves here when hosting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        var gnm = GameNetworkManager.Instance;
        if (gnm != null && gnm.isHostingGame) gnm.SaveGameValues();
    }

    /// <summary>Travels to another moon; currentLevelID is set once there.</summary>
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (levelID < 0 || levelID >= levels.Length) return;
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCreditsAmount;
        travellingToNewLevel = true;
        StartCoroutine(Travel(levelID));
    }

    private IEnumerator Travel(int levelID)
    {
        yield return new WaitForSeconds(travelSeconds);
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        travellingToNewLevel = false;
    }

    public void UnlockShipObject(int unlockableID)
    {
        var u = unlockablesList.unlockables[unlockableID];
        u.hasBeenUnlockedByPlayer = true;
        SpawnUnlockable(unlockableID, true);
    }

    /// <summary>Puts an unlockable on the ship: a suit on the rack, a decoration at its spot.</summary>
    public void SpawnUnlockable(int unlockableIndex, bool spawnLocally = true)
    {
        var u = unlockablesList.unlockables[unlockableIndex];
        GameObject prefab = u.unlockableType == 0 ? suitPrefab : u.prefabObject;
        if (prefab == null || SpawnedShipUnlockables.ContainsKey(unlockableIndex)) return;
        var go = Object.Instantiate(prefab, elevatorTransform != null ? elevatorTransform.position : Vector3.zero, Quaternion.identity);
        go.name = u.unlockableName;
        var suit = go.GetComponent<UnlockableSuit>();
        if (suit != null) { suit.suitID = unlockableIndex; suit.syncedSuitID.Value = unlockableIndex; suitsPlaced++; }
        foreach (var placeable in go.GetComponentsInChildren<PlaceableShipObject>(true)) placeable.unlockableID = unlockableIndex;
        go.GetComponent<NetworkObject>()?.Spawn();
        SpawnedShipUnlockables[unlockableIndex] = go;
    }

    /// <summary>Takes the bought furniture off the ship (a reset of the ship).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShipFurniture(bool onlyClearBoughtFurniture = false, bool despawnProfitQuotaFurniture = true)
    {
        foreach (var kv in SpawnedShipUnlockables.ToList())
        {
            var u = unlockablesList.unlockables[kv.Key];
            if (u.unlockableType != 1 || u.alreadyUnlocked) continue;
            var no = kv.Value != null ? kv.Value.GetComponent<NetworkObject>() : null;
            if (no != null && no.IsSpawned) no.Despawn(true);
            else if (kv.Value != null) Object.Destroy(kv.Value);
            SpawnedShipUnlockables.Remove(kv.Key);
            u.hasBeenUnlockedByPlayer = false;
            u.inStorage = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId, int serverMoneyAmount, int levelID, int profitQuota, int timeUntilDeadline, int quotaFulfilled, int randomSeed, bool isChallenge)
    {
        Rpcs.Add("OnPlayerConnectedClientRpc");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncShipUnlockablesClientRpc(int[] playerSuitIDs, bool shipLightsOn, Vector3[] placeableObjectPositions, Vector3[] placeableObjectRotations, int[] placeableObjects, int[] storedItems, int[] scrapValues, int[] itemSaveData)
    {
        Rpcs.Add("SyncShipUnlockablesClientRpc");
    }

    public void SyncSuitsServerRpc() { Rpcs.Add("SyncSuitsServerRpc"); }
    public void SyncShipUnlockablesServerRpc() { Rpcs.Add("SyncShipUnlockablesServerRpc"); }
    public void SetMapScreenInfoToCurrentLevel() { Rpcs.Add("SetMapScreenInfoToCurrentLevel"); }
    public void SetMagnetOnClientRpc(bool on) { magnetOn = on; Rpcs.Add("SetMagnetOnClientRpc"); }
    public void ReturnUnlockableFromStorageClientRpc(int itemID) { Rpcs.Add("ReturnUnlockableFromStorageClientRpc"); }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public float totalScrapValueInLevel;
    public int scrapCollectedInLevel;
    public int valueOfFoundScrapItems;
    public Transform VehiclesContainer;

    private void Awake() { Instance = this; }

    /// <summary>The round's end: scrap left off the ship goes (every item when despawnAllItems).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var o in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            bool aboard = o.isInShipRoom || o.isInElevator;
            if (!despawnAllItems && aboard) continue;
            if (o.NetworkObject != null && o.NetworkObject.IsSpawned) o.NetworkObject.Despawn(true);
            else Object.Destroy(o.gameObject);
        }
    }

    /// <summary>Sets each item's value and counts it into the day's scrap totals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject no)) continue;
            var g = no.GetComponent<GrabbableObject>();
            if (g == null) continue;
            g.SetScrapValue(allScrapValue[i]);
            totalScrapValueInLevel += allScrapValue[i];
            valueOfFoundScrapItems += allScrapValue[i];
        }
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    public float timeUntilDeadline = 3240f;
    public float totalTime = 1080f;
    public float globalTime;
    public int daysUntilDeadline = 3;
    public QuotaSettings quotaVariables = new QuotaSettings();
    public List<int> furniturePlacedAtQuotaStart = new List<int>();
    public float luckValue;

    private void Awake() { Instance = this; }

    public void UpdateProfitQuotaCurrentTime()
    {
        daysUntilDeadline = totalTime > 0 ? (int)(timeUntilDeadline / totalTime) : 0;
    }

    public void SyncTimeClientRpc(float time, int deadline)
    {
        globalTime = time;
        timeUntilDeadline = deadline;
        UpdateProfitQuotaCurrentTime();
    }

    /// <summary>The next quota: raised by the base increase, growing with each quota met.</summary>
    public void SetNewProfitQuota()
    {
        timesFulfilledQuota++;
        int overtime = Mathf.Max(0, (quotaFulfilled - profitQuota) / 5);
        int next = profitQuota + (int)(quotaVariables.baseIncrease * (1f + timesFulfilledQuota * timesFulfilledQuota / quotaVariables.increaseSteepness));
        SyncNewProfitQuotaClientRpc(next, overtime, timesFulfilledQuota);
    }

    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int overtimeBonus, int fulfilledQuotaCount)
    {
        profitQuota = newProfitQuota;
        timesFulfilledQuota = fulfilledQuotaCount;
        quotaFulfilled = 0;
        timeUntilDeadline = totalTime * quotaVariables.deadlineDaysAmount;
        UpdateProfitQuotaCurrentTime();
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits += overtimeBonus;
    }

    public void CalculateLuckValue() { luckValue = furniturePlacedAtQuotaStart.Count * 0.01f; }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public PlaceableShipObject placingObject;
    private void Awake() { Instance = this; }
    public void CancelBuildMode(bool cancelBeforePlacement = true) { InBuildMode = false; placingObject = null; }
}
