// The host's part of the stand-in (see README): builds the world, starts a session in a role,
// plays the players' and the game's events, advances the clock and hands messages over. The
// plugin never calls this class; the example (examples/Host) and the tests drive the game with it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public static class StubWorld
{
    public const ulong SteamIdBase = 76561190000000000UL;

    public static StartOfRound Round;
    public static HUDManager Hud;
    public static Terminal Terminal;
    public static GameNetworkManager Game;
    public static RoundManager Rounds;
    public static TimeOfDay Clock;
    public static StartMatchLever Lever;
    public static NetworkManager Net;
    public static bool IsHostRole = true;

    private static GameObject _prefabs;
    private static readonly Dictionary<string, List<string>> _chats = new Dictionary<string, List<string>>();
    private static string _role = "host";
    private static ulong _nextClientId = 1;

    public static PlayerControllerB LocalPlayer => Game.localPlayerController;

    /// <summary>A fresh world: moons and the Company, the catalogue, suits and decorations, the ship,
    /// the terminal and its shop, the HUD and the host's player. The data folder holds the saves.</summary>
    public static void Build(string dataFolder, string saveName = "LCSaveFile1", string hostName = "Host")
    {
        StubEngine.Reset();
        StubNetwork.Reset();
        Chainloader.PluginInfos.Clear();
        _chats.Clear();
        _role = "host";
        _nextClientId = 1;
        IsHostRole = true;
        Directory.CreateDirectory(dataFolder);
        // Unity's Application.persistentDataPath is read-only. This stub lets it be assigned so
        // the world can point it at the data folder.
        Application.persistentDataPath = dataFolder;
        _prefabs = new GameObject("Prefabs");
        _prefabs.SetActive(false);

        Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // In Netcode for GameObjects, NetworkManager.Singleton has no public setter and the
        // manager sets it itself. The stub takes it by plain assignment.
        NetworkManager.Singleton = Net;
        // Netcode exposes ConnectedClientsIds as a read-only list that the server fills on
        // connect. The stub's list accepts Add and Remove from the caller, as Join and Leave do.
        Net.ConnectedClientsIds.Add(NetworkManager.ServerClientId);
        Game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Game.currentSaveFileName = saveName;
        Game.disableSteam = false;
        Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
        Rounds.VehiclesContainer = new GameObject("Vehicles").transform;
        Clock = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        BuildHud();

        var roundObject = new GameObject("StartOfRound");
        roundObject.AddComponent<NetworkObject>();
        Round = roundObject.AddComponent<StartOfRound>();
        BuildShip();
        BuildLevels();
        BuildCatalogue();
        BuildUnlockables();
        BuildPlayers(hostName);
        BuildTerminal();
        var lever = new GameObject("StartGameLever");
        Lever = lever.AddComponent<StartMatchLever>();
        Lever.playersManager = Round;
        Lever.triggerScript = lever.AddComponent<InteractTrigger>();
        var magnet = new GameObject("MagnetLever");
        Round.magnetLever = magnet.AddComponent<AnimatedObjectTrigger>();
        Round.deskPrefab = Prefab("DepositItemsDesk", typeof(DepositItemsDesk));
        Round.deskPrefab.GetComponent<DepositItemsDesk>().deskObjectsContainer = Child(Round.deskPrefab, "Counter");
        Round.randomMapSeed = 1234;
        Round.currentLevelID = 0;
        Round.currentLevel = Round.levels[0];
        Terminal.groupCredits = Clock.quotaVariables.startingCredits;
    }

    private static void BuildHud()
    {
        var hud = new GameObject("HUD");
        Hud = hud.AddComponent<HUDManager>();
        Hud.chatText = Child(hud, "Chat").AddComponent<TextMeshProUGUI>();
        var popup = Child(hud, "ReachedQuotaPopup");
        Hud.reachedProfitQuotaAnimator = popup.AddComponent<Animator>();
        var header = Child(popup, "Header").AddComponent<TextMeshProUGUI>();
        header.fontSize = 60; header.text = "YOU MET THE PROFIT QUOTA!";
        Hud.newProfitQuotaText = Child(popup, "NewQuota").AddComponent<TextMeshProUGUI>();
        Hud.newProfitQuotaText.fontSize = 40; Hud.newProfitQuotaText.text = "$130";
        Hud.reachedProfitQuotaBonusText = Child(popup, "Bonus").AddComponent<TextMeshProUGUI>();
        Hud.reachedProfitQuotaBonusText.fontSize = 20; Hud.reachedProfitQuotaBonusText.text = "Overtime bonus: $0";
    }

    private static void BuildShip()
    {
        var ship = new GameObject("HangarShip");
        Round.elevatorTransform = ship.transform;
        var floor = Child(ship, "Floor").AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(12f, 1f, 8f);
        var room = Child(ship, "ShipInnerRoomBounds").AddComponent<BoxCollider>();
        room.isTrigger = true;
        room.center = new Vector3(0f, 1.5f, 0f);
        room.size = new Vector3(10f, 3f, 6f);
        Round.shipInnerRoomBounds = room;
        Round.shipDoorNode = Child(ship, "ShipDoorNode").transform;
        Round.shipDoorNode.localPosition = new Vector3(-5f, 0.5f, 0f);
        Round.middleOfShipNode = Child(ship, "MiddleOfShip").transform;
        Round.middleOfShipNode.localPosition = new Vector3(0f, 0.5f, 0f);
        var spawns = new List<Transform>();
        for (int i = 0; i < 4; i++)
        {
            var t = Child(ship, "PlayerSpawn" + i).transform;
            t.localPosition = new Vector3(1f + i * 0.5f, 0.5f, -1f);
            spawns.Add(t);
        }
        Round.playerSpawnPositions = spawns.ToArray();
        Round.maxShipItemCapacity = 45;
        Round.suitPrefab = Prefab("SuitRackSuit", typeof(UnlockableSuit));
    }

    private static void BuildLevels()
    {
        string[] names = { "41 Experimentation", "220 Assurance", "56 Vow", "71 Gordion", "61 March", "85 Rend", "7 Dine", "21 Offense", "8 Titan" };
        Round.levels = names.Select((n, i) =>
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.PlanetName = n; l.levelID = i; l.name = n;
            return l;
        }).ToArray();
    }

    private static void BuildCatalogue()
    {
        Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var shop = new List<Item>();
        void Add(string name, bool scrap, int min, int max, Type kind = null, bool saves = false, bool buy = false)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name; item.name = name; item.isScrap = scrap; item.minValue = min; item.maxValue = max;
            item.saveItemVariable = saves;
            item.restingRotation = new Vector3(0f, 0f, 90f);
            item.spawnPrefab = Prefab(name, kind ?? typeof(GrabbableObject));
            item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
            Child(item.spawnPrefab, "RadarIcon");
            item.spawnPrefab.GetComponent<GrabbableObject>().radarIcon = item.spawnPrefab.transform.Find("RadarIcon");
            Round.allItemsList.itemsList.Add(item);
            if (buy) shop.Add(item);
        }
        Add("Gold bar", true, 102, 210);
        Add("Brass bell", true, 48, 80);
        Add("Large axle", true, 36, 56);
        Add("Cash register", true, 80, 160);
        Add("Airhorn", true, 52, 72);
        Add("Toy robot", true, 56, 88);
        Add("Magnifying glass", true, 44, 60);
        Add("Fire axe", true, 40, 70);
        Add("Jar of pickles", true, 32, 60);
        Add("Shovel", false, 0, 0, buy: true);
        Add("Flashlight", false, 0, 0, buy: true);
        Add("Pro-flashlight", false, 0, 0, buy: true);
        Add("Walkie-talkie", false, 0, 0, buy: true);
        Add("Jetpack", false, 0, 0, buy: true);
        Add("Extension ladder", false, 0, 0, buy: true);
        Add("Belt bag", false, 0, 0, typeof(BeltBagItem), buy: true);
        Add("Shotgun", true, 30, 90, typeof(ShotgunItem), saves: true);
        Add("Ammo", true, 0, 0, typeof(GunAmmo));
        Add("Kitchen knife", true, 35, 35, typeof(KnifeItem));
        Add("Clipboard", false, 0, 0);
        Add("Sticky note", false, 0, 0);
        Add("Body", true, 5, 5, typeof(RagdollGrabbableObject));
        _shop = shop.ToArray();
        Round.allItemsList.itemsList.First(i => i.itemName == "Shotgun").spawnPrefab.GetComponent<ShotgunItem>().safetyOn = false;
    }

    private static Item[] _shop;

    private static void BuildUnlockables()
    {
        Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        var list = Round.unlockablesList.unlockables;
        // Unity's Material has no parameterless constructor and needs a shader or another
        // material. The stub's Material can be created empty.
        void Suit(string name, bool owned) => list.Add(new UnlockableItem
        {
            unlockableName = name, unlockableType = 0, alreadyUnlocked = owned, suitMaterial = new Material()
        });
        void Decor(string name, Type function = null, bool inStock = false)
        {
            var prefab = Prefab(name, typeof(PlaceableShipObject));
            if (function != null) prefab.AddComponent(function);
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = name;
            list.Add(new UnlockableItem
            {
                unlockableName = name, unlockableType = 1, spawnPrefab = true, prefabObject = prefab,
                shopSelectionNode = node, alwaysInStock = inStock
            });
        }
        Suit("Orange suit", true);
        Suit("Green suit", false);
        Suit("Hazard suit", false);
        Suit("Pajama suit", false);
        Decor("Teleporter", typeof(ShipTeleporter), true);
        Decor("Signal translator", typeof(SignalTranslator), true);
        Decor("Alarm cord", typeof(ShipAlarmCord));
        Decor("Record player");
        Decor("Television");
        Decor("Lamp");
        Decor("Lava lamp");
        Decor("Goldfish");
    }

    private static void BuildPlayers(string hostName)
    {
        var players = new List<PlayerControllerB>();
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Player" + i);
            go.AddComponent<NetworkObject>();
            var p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerSteamId = SteamIdBase + (ulong)i;
            p.playersManager = Round;
            p.playerUsername = "Player #" + i;
            go.transform.position = Round.playerSpawnPositions[i].position;
            players.Add(p);
        }
        Round.allPlayerScripts = players.ToArray();
        var host = players[0];
        host.playerUsername = hostName;
        host.isPlayerControlled = true;
        host.actualClientId = 0;
        Round.ClientPlayerList[0] = 0;
        Game.localPlayerController = host;
    }

    private static void BuildTerminal()
    {
        var go = new GameObject("Terminal");
        Terminal = go.AddComponent<Terminal>();
        Terminal.screenText = Child(go, "ScreenText").AddComponent<TMP_InputField>();
        Terminal.screenText.characterLimit = 35;
        Terminal.topRightText = Child(go, "TopRight").AddComponent<TextMeshProUGUI>();
        Terminal.topRightText.enableWordWrapping = true;
        Terminal.buyableItemsList = _shop;
        var cruiser = Prefab("Company Cruiser", typeof(VehicleController));
        cruiser.GetComponent<VehicleController>().magnetedToShip = true;
        Terminal.buyableVehicles = new[] { new BuyableVehicle { vehiclePrefab = cruiser } };
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    /// <summary>A prefab: kept out of the live world, only its copies take part.</summary>
    private static GameObject Prefab(string name, Type kind)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_prefabs.transform);
        go.AddComponent<NetworkObject>();
        go.AddComponent(kind);
        StubEngine.MakePrefab(go);
        return go;
    }

    // ---- the plugin host and the session --------------------------------------------------

    /// <summary>Plugins BepInEx lists as loaded, by GUID (the plugin itself, and the peer plugin if present).</summary>
    public static void ListPlugin(string guid, string name, string version)
    {
        Chainloader.PluginInfos[guid] = new BepInEx.PluginInfo { Metadata = new BepInEx.BepInPlugin(guid, name, version) };
    }

    /// <summary>Loads the save into the world (seed, days, credits, the items aboard).</summary>
    public static void LoadSave() => Game.LoadSaveValues();

    /// <summary>Starts the session (again) as the host or as the joined player named; the world stays,
    /// the plugin registers for that role, and each role keeps its own chat.</summary>
    public static void StartSession(bool host, string playerName = null)
    {
        _chats[_role] = new List<string>(Hud.ChatMessageHistory);
        PlayerControllerB me = host ? Round.allPlayerScripts[0] : Player(playerName);
        if (me == null) throw new ArgumentException("no joined player called " + playerName);
        _role = host ? "host" : "client:" + me.playerUsername;
        IsHostRole = host;
        Hud.ChatMessageHistory.Clear();
        if (_chats.TryGetValue(_role, out var mine)) Hud.ChatMessageHistory.AddRange(mine);
        Hud.chatText.text = string.Join("\n", Hud.ChatMessageHistory);
        StubNetwork.ClearHandlers();
        // In Netcode, IsHost, IsServer and IsClient are read-only and follow from how the manager
        // was started, and LocalClientId has no public setter. The stub lets the role be switched
        // by assigning them directly.
        Net.IsHost = host;
        Net.IsServer = host;
        Net.IsClient = true;
        Net.LocalClientId = host ? 0 : me.actualClientId;
        Game.isHostingGame = host;
        Game.localPlayerController = me;
        // The first start is the engine's own (the frame after the world was built); later ones are
        // the session starting again in the other role.
        if (Round.sessionStarts == 0) StubEngine.Step();
        else typeof(StartOfRound).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Round, null);
        // A joined player's machine then gets the host's sync of the ship's unlockables and items.
        if (!host) Round.SyncShipUnlockablesClientRpc(new int[0], true, new Vector3[0], new Vector3[0], new int[0], new int[0], new int[0], new int[0]);
    }

    /// <summary>Hands over every message the other role sent since the last delivery.</summary>
    public static int Deliver() => StubNetwork.Deliver(IsHostRole, Net.LocalClientId);

    public static void Wait(float seconds) => StubEngine.Advance(seconds);

    public static PlayerControllerB Player(string name) => Round.allPlayerScripts.FirstOrDefault(p =>
        p != null && p.isPlayerControlled && string.Equals(p.playerUsername, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A player joins: the game approves the connection, then the player gets a slot.
    /// Returns why it was refused, or null.</summary>
    public static string Join(string name)
    {
        var slot = Round.allPlayerScripts.FirstOrDefault(p => !p.isPlayerControlled);
        if (slot == null) return "the lobby is full";
        ulong id = _nextClientId++;
        var request = new NetworkManager.ConnectionApprovalRequest { ClientNetworkId = id };
        var response = new NetworkManager.ConnectionApprovalResponse();
        Game.ConnectionApproval(request, response);
        if (!response.Approved) return response.Reason ?? "refused";
        slot.playerUsername = name;
        slot.isPlayerControlled = true;
        slot.isPlayerDead = false;
        slot.actualClientId = id;
        Net.ConnectedClientsIds.Add(id);
        Round.ClientPlayerList[id] = (int)slot.playerClientId;
        Round.OnPlayerConnectedClientRpc(id, Net.ConnectedClientsIds.Count, Net.ConnectedClientsIds.ToArray(), (int)slot.playerClientId,
            Terminal.groupCredits, Round.currentLevelID, Clock.profitQuota, (int)Clock.timeUntilDeadline, Clock.quotaFulfilled, Round.randomMapSeed, false);
        return null;
    }

    public static bool Leave(string name)
    {
        var p = Player(name);
        if (p == null || p.playerClientId == 0) return false;
        p.isPlayerControlled = false;
        Net.ConnectedClientsIds.Remove(p.actualClientId);
        Round.ClientPlayerList.Remove(p.actualClientId);
        typeof(GameNetworkManager).GetMethod("Singleton_OnClientDisconnectCallback", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Game, new object[] { p.actualClientId });
        return true;
    }

    // ---- what the players do ---------------------------------------------------------------

    /// <summary>The local player types a chat line and presses Enter.</summary>
    public static void Chat(string text) => Hud.AddTextToChatOnServer(text, (int)LocalPlayer.playerClientId);

    /// <summary>A joined player's chat line reaches the host.</summary>
    public static void ChatAs(string name, string text)
    {
        var p = Player(name) ?? throw new ArgumentException("no joined player called " + name);
        typeof(HUDManager).GetMethod("AddPlayerChatMessageServerRpc", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Hud, new object[] { text, (int)p.playerClientId });
    }

    /// <summary>The local player at the terminal types a line and presses Enter; returns the page.</summary>
    public static string Type(string text)
    {
        Terminal.terminalInUse = true;
        Terminal.screenText.text += text;
        Terminal.textAdded = text.Length;
        Terminal.OnSubmit();
        return Terminal.screenText.text;
    }

    public static Item FindItem(string name) => Round.allItemsList.itemsList.FirstOrDefault(i =>
        string.Equals(i.itemName, name, StringComparison.OrdinalIgnoreCase))
        ?? Round.allItemsList.itemsList.FirstOrDefault(i => i.itemName.ToLowerInvariant().Contains(name.ToLowerInvariant()));

    /// <summary>An item in the world: on the ship (default), held or pocketed by the local player,
    /// in a belt bag aboard, in the cruiser, or outside the ship.</summary>
    public static GrabbableObject Spawn(string itemName, int value = -1, string where = "ship")
    {
        var item = FindItem(itemName) ?? throw new ArgumentException("no item called " + itemName);
        int n = UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).Length;
        var pos = Round.elevatorTransform.position + new Vector3(-2f + n % 8 * 0.5f, 0.5f, 1.5f - n / 8 % 6 * 0.5f);
        var g = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity).GetComponent<GrabbableObject>();
        if (item.isScrap) g.SetScrapValue(value >= 0 ? value : (item.minValue + item.maxValue) / 2);
        g.NetworkObject.Spawn();
        bool aboard = where != "outside";
        if (aboard && where != "cruiser") g.transform.SetParent(Round.elevatorTransform, true);
        g.isInShipRoom = g.isInElevator = aboard && where != "cruiser";
        g.targetFloorPosition = g.transform.localPosition;
        g.reachedFloorTarget = g.hasHitGround = true;
        switch (where)
        {
            case "held":
            case "pocket":
                g.isHeld = g.heldByPlayerOnServer = true;
                g.isPocketed = where == "pocket";
                g.playerHeldBy = LocalPlayer;
                g.parentObject = LocalPlayer.transform;
                if (where == "held") LocalPlayer.currentlyHeldObjectServer = g;
                break;
            case "bag":
                var bag = UnityEngine.Object.FindObjectsByType<BeltBagItem>(FindObjectsSortMode.None).FirstOrDefault()
                          ?? (BeltBagItem)Spawn("Belt bag");
                bag.objectsInBag.Add(g);
                g.transform.SetParent(bag.transform, true);
                break;
            case "cruiser":
                var vehicle = UnityEngine.Object.FindObjectOfType<VehicleController>() ?? SpawnCruiser();
                g.transform.SetParent(vehicle.transform, true);
                break;
        }
        return g;
    }

    private static VehicleController SpawnCruiser()
    {
        var v = UnityEngine.Object.Instantiate(Terminal.buyableVehicles[0].vehiclePrefab, Vector3.zero, Quaternion.identity, Rounds.VehiclesContainer)
            .GetComponent<VehicleController>();
        v.NetworkObject.Spawn();
        return v;
    }

    /// <summary>Where an item is, in a word.</summary>
    public static string Where(GrabbableObject g)
    {
        if (g.isPocketed) return "pocket";
        if (g.isHeld) return "held";
        if (UnityEngine.Object.FindObjectsByType<BeltBagItem>(FindObjectsSortMode.None).Any(b => b.objectsInBag.Contains(g))) return "bag";
        var v = UnityEngine.Object.FindObjectOfType<VehicleController>();
        if (v != null && g.transform.IsChildOf(v.transform)) return "cruiser";
        return g.isInShipRoom || g.isInElevator ? "ship" : "outside";
    }

    /// <summary>How far an item lies from the ship's door, across the floor (metres).</summary>
    public static float FromDoor(GrabbableObject g)
    {
        var d = g.transform.position - Round.shipDoorNode.position;
        d.y = 0f;
        return d.magnitude;
    }

    public static List<GrabbableObject> Items() =>
        UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None).OrderBy(g => g.NetworkObjectId).ToList();

    /// <summary>Travels to a moon by name.</summary>
    public static bool Route(string moon)
    {
        var level = Round.levels.FirstOrDefault(l => l.PlanetName.ToLowerInvariant().Contains(moon.ToLowerInvariant()));
        if (level == null) return false;
        Round.ChangeLevelServerRpc(level.levelID, Terminal.groupCredits);
        return true;
    }

    public static void PullLever() => Lever.LeverAnimation();

    /// <summary>The ship leaves: props despawned, the day passes, in orbit and ready to land (the game saves).</summary>
    public static void Takeoff() => Round.ShipLeave();

    public static bool Die(string name)
    {
        var who = name == "all" ? Round.allPlayerScripts.Where(p => p.isPlayerControlled).ToList()
                                : new List<PlayerControllerB> { Player(name) }.Where(p => p != null).ToList();
        foreach (var p in who)
            p.KillPlayerClientRpc((int)p.playerClientId, true, Vector3.zero, 0, 0, Vector3.zero);
        return who.Count > 0;
    }

    /// <summary>The local player looks at an item and picks it up; returns the hover tip shown.</summary>
    public static string Grab(GrabbableObject g)
    {
        LocalPlayer.hoveredObject = g;
        LocalPlayer.SetHoverTipAndCurrentInteractTrigger();
        string tip = LocalPlayer.cursorTip;
        LocalPlayer.BeginGrabObject();
        return tip;
    }

    public static void Save() => Game.SaveGameValues();
    public static void Fired() => Game.ResetSavedGameValues();
    public static void SetLobbyPublic(bool isPublic) => Game.lobbyHostSettings.isLobbyPublic = isPublic;
}
