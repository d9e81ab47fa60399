// Stand-in for the game's player controller (see README): who a player is, what they hold, and the
// two calls the plugin patches (grab, hover tip) or hooks (death).
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInHangarShipRoom = true;
        public bool isInElevator = true;
        public int currentSuitID;
        public GrabbableObject currentlyHeldObjectServer;
        public Transform physicsParent;
        public Transform overridePhysicsParent;
        public StartOfRound playersManager;
        public string cursorTip = "";
        public GrabbableObject hoveredObject;
        public InteractTrigger currentTriggerInAnimationWith;

        /// <summary>Drops everything the player holds where they stand.</summary>
        public void DropAllHeldItemsAndSyncNonexact()
        {
            foreach (var obj in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                if (obj.playerHeldBy != this) continue;
                obj.isHeld = false; obj.isPocketed = false; obj.heldByPlayerOnServer = false;
                obj.playerHeldBy = null; obj.parentObject = null;
            }
            currentlyHeldObjectServer = null;
        }

        /// <summary>Picks up the hovered object; the game only lets a player grab once it has started.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (GameNetworkManager.Instance == null || !GameNetworkManager.Instance.gameHasStarted) return;
            var obj = hoveredObject;
            if (obj == null || !obj.grabbable || obj.isHeld) return;
            obj.isHeld = true;
            obj.heldByPlayerOnServer = true;
            obj.playerHeldBy = this;
            obj.parentObject = transform;
            currentlyHeldObjectServer = obj;
        }

        /// <summary>Sets the hover tip for what the player looks at; grab tips only once the game has started.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHoverTipAndCurrentInteractTrigger()
        {
            cursorTip = hoveredObject == null ? ""
                : GameNetworkManager.Instance != null && GameNetworkManager.Instance.gameHasStarted
                    ? "Grab " + hoveredObject.itemProperties?.itemName + ": [E]"
                    : "(Cannot hold until ship has landed)";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || playerId < 0 || playerId >= sor.allPlayerScripts.Length) return;
            var p = sor.allPlayerScripts[playerId];
            p.isPlayerDead = true;
            sor.allPlayersDead = true;
            foreach (var other in sor.allPlayerScripts)
                if (other != null && other.isPlayerControlled && !other.isPlayerDead) sor.allPlayersDead = false;
        }

        /// <summary>Drops an item at a floor spot (local to the ship when inElevator).</summary>
        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
        {
            if (!grabbedObject.TryGet(out NetworkObject no)) return;
            var obj = no.GetComponent<GrabbableObject>();
            if (obj == null) return;
            obj.isHeld = false; obj.heldByPlayerOnServer = false; obj.playerHeldBy = null; obj.isPocketed = false;
            obj.isInElevator = droppedInElevator;
            obj.isInShipRoom = droppedInShipRoom;
            obj.targetFloorPosition = targetFloorPosition;
            obj.floorYRot = floorYRot;
            if (currentlyHeldObjectServer == obj) currentlyHeldObjectServer = null;
        }
    }
}
