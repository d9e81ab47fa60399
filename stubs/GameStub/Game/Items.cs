// Stand-in for the game's item classes (see README): the catalogue entry (Item), the grabbable
// object in the world and the kinds of it that the plugin tells apart. Plain state, no physics.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public bool saveItemVariable;
    public GameObject spawnPrefab;
    public Vector3 restingRotation;
    public float floorYOffset;
    public int minValue;
    public int maxValue;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public bool isHeldByEnemy;
    public PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool deactivated;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool scrapPersistedThroughRounds;
    public float fallTime;
    public bool reachedFloorTarget;
    public bool hasHitGround;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public int floorYRot;
    public Transform parentObject;
    public Transform radarIcon;
    public bool physicsEnabled = true;
    public bool meshesEnabled = true;
    /// <summary>The item's own saved number (e.g. a shotgun's shells); what LoadItemSaveData set.</summary>
    public int savedData;

    public virtual void SetScrapValue(int setValueTo) { scrapValue = setValueTo; }
    public virtual int GetItemDataToSave() => savedData;
    public virtual void LoadItemSaveData(int saveData) { savedData = saveData; }
    /// <summary>
    /// These two methods only record the flag, while the game's GrabbableObject switches the item's
    /// colliders and renderers on or off.
    /// </summary>
    public void EnablePhysics(bool enable) { physicsEnabled = enable; }
    public void EnableItemMeshes(bool enable) { meshesEnabled = enable; }
    public virtual void SetControlTipsForItem() { }
}

public class ShotgunItem : GrabbableObject
{
    public int shellsLoaded = 2;
    public bool safetyOn;
    public bool isReloading;
    public override int GetItemDataToSave() => shellsLoaded;
    public override void LoadItemSaveData(int saveData) { base.LoadItemSaveData(saveData); shellsLoaded = saveData; }
    public string lastControlTip;
    public override void SetControlTipsForItem() { lastControlTip = safetyOn ? "Turn safety off: [Q]" : "Turn safety on: [Q]"; }
}

public class KnifeItem : GrabbableObject { }
public class GunAmmo : GrabbableObject { public int ammoType; }
public class RagdollGrabbableObject : GrabbableObject { }
public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();
}
