// Stand-in for the game's ship parts (see README): the lever, triggers, the Company desk, the
// cruiser, suits and the functional ship objects. Plain state; each method does only the part of
// the game that the plugin's code relies on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
    public bool initialBoolState;
    public bool setInitialState;
    public void SetInitialState() { if (setInitialState) { boolValue = initialBoolState; setInitialState = false; } }
    public void UpdateAnimClientRpc(bool setBool, bool playSecondaryAudios = false, int playerWhoTriggered = -1) { boolValue = setBool; }
}

public class StartMatchLever : NetworkBehaviour
{
    public StartOfRound playersManager;
    public InteractTrigger triggerScript;

    /// <summary>Pulling the lever: in orbit it lands on the routed moon; once landed it sends the ship off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeverAnimation()
    {
        if (playersManager == null) return;
        if (playersManager.inShipPhase) playersManager.StartGame();
        else if (playersManager.shipHasLanded) playersManager.ShipLeave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (triggerScript == null || playersManager == null) return;
        triggerScript.hoverTip = playersManager.inShipPhase ? "Land ship : [LMB]" : "Start ship : [LMB]";
    }

    public void CancelStartGameClientRpc() { }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public bool inSellingItemsAnimation;
    public bool attacking;
    public List<GrabbableObject> itemsOnCounter = new List<GrabbableObject>();
    public int itemsOnCounterAmount;
    public GameObject deskObjectsContainer;

    /// <summary>The sale reaching everyone: the credits become the new total and the quota counts the profit.</summary>
    public void SellItemsClientRpc(int itemProfit, int newGroupCredits, int itemsSold, float buyingRate)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCredits;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.quotaFulfilled += itemProfit;
        itemsOnCounterAmount = 0;
    }

    /// <summary>Shows the profit on the ship's screen, then the desk is free again.</summary>
    public void SellAndDisplayItemProfits(int profit, int newGroupCredits)
    {
        inSellingItemsAnimation = false;
    }
}

public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public PlayerControllerB currentDriver;
    public PlayerControllerB currentPassenger;
    public Rigidbody ragdollPhysicsBody;
    public Rigidbody windwiperPhysicsBody1;
    public Rigidbody windwiperPhysicsBody2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }
}

public class BuyableVehicle
{
    public GameObject vehiclePrefab;
    public GameObject secondaryPrefab;
}

public class ShipTeleporter : NetworkBehaviour { }
public class SignalTranslator : NetworkBehaviour { }
public class ShipAlarmCord : NetworkBehaviour { }

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public GameObject parentObject;
}

public class UnlockableSuit : NetworkBehaviour
{
    public NetworkVariable<int> syncedSuitID = new NetworkVariable<int>();
    public int suitID;

    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID, bool playAudio = true)
    {
        if (player != null) player.currentSuitID = suitID;
    }
}
