// Stand-in for the game's moons, weathers and unlockables (see README): catalogue data only.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds = 0, Rainy = 1, Stormy = 2, Foggy = 3, Flooded = 4, Eclipsed = 5 }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public bool overrideWeather;
    public LevelWeatherType overrideWeatherType = LevelWeatherType.None;
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    /// <summary>0 = suit, 1 = ship decoration or furniture.</summary>
    public int unlockableType;
    public bool spawnPrefab;
    public GameObject prefabObject;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool hasBeenMoved;
    public bool inStorage;
    public bool alwaysInStock;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
    public TerminalNode shopSelectionNode;
    public Material suitMaterial;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class EndOfGameStats
{
    public int daysSpent;
    public int deaths;
}

[Serializable]
public class QuotaSettings
{
    public int startingQuota = 130;
    public int startingCredits = 60;
    public int deadlineDaysAmount = 3;
    public float baseIncrease = 100f;
    public float increaseSteepness = 16f;
}

public class HostSettings
{
    public bool isLobbyPublic;
}
