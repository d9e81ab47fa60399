// Stand-in for the game's network manager (see README): the save written and read with ES3, the
// lobby's settings, connection approval and the disconnect callback.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;
    public bool gameHasStarted;
    public bool disableSteam;
    public HostSettings lobbyHostSettings = new HostSettings();
    public bool lobbyJoinable = true;

    private void Awake() { Instance = this; }

    /// <summary>Writes the save: seed, days, credits and the items aboard with their scrap values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        var sor = StartOfRound.Instance;
        if (sor == null || !sor.inShipPhase) return;
        string file = currentSaveFileName;
        var terminal = Object.FindObjectOfType<Terminal>();
        // Only the seed, days, credits, ship items and unlocked objects are written. The game's
        // own save also keeps the quota, the amount fulfilled and the deadline, so after a reload
        // those start from TimeOfDay's field defaults.
        ES3.Save("RandomSeed", sor.randomMapSeed, file);
        ES3.Save("Stats_DaysSpent", sor.gameStats.daysSpent, file);
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, file);
        var all = sor.allItemsList.itemsList;
        var aboard = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None)
            .Where(o => o.itemProperties != null && !o.deactivated && (o.isInShipRoom || o.isInElevator))
            .ToList();
        ES3.Save("shipGrabbableItemIDs", aboard.Select(o => all.IndexOf(o.itemProperties)).ToArray(), file);
        ES3.Save("shipScrapValues", aboard.Where(o => o.itemProperties.isScrap).Select(o => o.scrapValue).ToArray(), file);
        ES3.Save("shipItemSaveData", aboard.Select(o => o.itemProperties.saveItemVariable ? o.GetItemDataToSave() : 0).ToArray(), file);
        // The suits and furniture the crew bought (by unlockable index).
        var unlockables = sor.unlockablesList != null ? sor.unlockablesList.unlockables : new List<UnlockableItem>();
        ES3.Save("UnlockedShipObjects", Enumerable.Range(0, unlockables.Count).Where(i => unlockables[i].hasBeenUnlockedByPlayer).ToArray(), file);
    }

    /// <summary>Reads the save back: seed, days, credits, and the items put aboard again.</summary>
    public void LoadSaveValues()
    {
        var sor = StartOfRound.Instance;
        string file = currentSaveFileName;
        sor.randomMapSeed = ES3.Load("RandomSeed", file, sor.randomMapSeed);
        sor.gameStats.daysSpent = ES3.Load("Stats_DaysSpent", file, 0);
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = ES3.Load("GroupCredits", file, terminal.groupCredits);
        int[] ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        int[] values = ES3.Load("shipScrapValues", file, new int[0]);
        int[] data = ES3.Load("shipItemSaveData", file, new int[0]);
        var all = sor.allItemsList.itemsList;
        int v = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= all.Count || all[ids[i]].spawnPrefab == null) continue;
            var item = all[ids[i]];
            var pos = sor.playerSpawnPositions.Length > 0 ? sor.playerSpawnPositions[0].position : Vector3.zero;
            var go = Object.Instantiate(item.spawnPrefab, pos + new Vector3(i % 5 * 0.3f, 0.5f, i / 5 * 0.3f), Quaternion.identity);
            var g = go.GetComponent<GrabbableObject>();
            g.transform.SetParent(sor.elevatorTransform);
            g.isInShipRoom = true;
            g.isInElevator = true;
            g.scrapPersistedThroughRounds = true;
            if (item.isScrap && v < values.Length) g.SetScrapValue(values[v++]);
            if (item.saveItemVariable && i < data.Length) g.LoadItemSaveData(data[i]);
            g.NetworkObject.Spawn();
        }
    }

    /// <summary>The crew was fired: the save goes back to a new run's values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSavedGameValues()
    {
        if (!isHostingGame) return;
        var sor = StartOfRound.Instance;
        string file = currentSaveFileName;
        ES3.Save("Stats_DaysSpent", 0, file);
        ES3.Save("shipGrabbableItemIDs", new int[0], file);
        ES3.Save("shipScrapValues", new int[0], file);
        ES3.Save("GroupCredits", TimeOfDay.Instance != null ? TimeOfDay.Instance.quotaVariables.startingCredits : 60, file);
        if (sor != null) sor.gameStats.daysSpent = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // Every request is approved here, with no check on version or free slots. The game's own
        // approval can refuse a connection, so a refusal message is never produced through this
        // stub.
        response.Approved = true;
        response.CreatePlayerObject = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Singleton_OnClientDisconnectCallback(ulong clientId) { }

    public void SetLobbyJoinable(bool joinable) { lobbyJoinable = joinable; }
}
