// Stand-in for the host game's own classes: plain holders of what the plug-in reads and writes, the
// methods that its patches hook, and a terminal screen that prints each node it loads. GameWorld builds
// them into a world.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum ScreenShakeType { Big, Small, Long, VeryStrong }

public class SelectableLevel
{
    public int levelID;
    public string PlanetName = "";
    public string sceneName = "";
    public bool spawnEnemiesAndScrap = true;
    public bool planetHasTime = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class StartOfRound
{
    public static StartOfRound? Instance;
    public SelectableLevel[] levels = [];
    public SelectableLevel currentLevel = null!;
    public PlayerControllerB[] allPlayerScripts = [];
    public Transform elevatorTransform = null!;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool travellingToNewLevel;
    public bool shipIsLeaving;
    public bool beganLoadingNewLevel;
    public bool IsServer => NetworkManager.Singleton is { IsServer: true };

    /// <summary>Rolls each playable moon's weather from the map seed, so every peer rolls the same.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetsWeather(int connectedPlayersOnServer = 0)
    {
        System.Random random = new(randomMapSeed);
        foreach (SelectableLevel level in levels)
            level.currentWeather = level.spawnEnemiesAndScrap ? (LevelWeatherType)random.Next(-1, 6) : LevelWeatherType.None;
    }
}

public class TerminalNode
{
    public string displayText = "";
    public bool clearPreviousText;
}

public class Terminal : MonoBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;
    public TMP_InputField screenText = new();
    public int textAdded;

    /// <summary>What the player does: types a sentence and presses enter.</summary>
    public void Submit(string sentence)
    {
        screenText.text += "\n\n" + sentence;
        textAdded = sentence.Length;
        LoadNewNode(ParsePlayerSentence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        // Every sentence gives the same unknown-command node in this stub; the game's terminal
        // matches the typed words against its keywords.
        string sentence = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        return new TerminalNode { displayText = "The terminal knows no command \"" + sentence + "\".", clearPreviousText = true };
    }

    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n" + node.displayText;
        textAdded = 0;
        Console.WriteLine("[Terminal] " + node.displayText.TrimEnd().Replace("\n", "\n           "));
    }

    /// <summary>
    /// Here this only sets the fields on the calling peer and, on the host, calls GameWorld.Sync;
    /// in the game it is an RPC that the host sends to every client.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
        if (NetworkManager.Singleton is { IsServer: true }) GameWorld.Sync();
    }
}

public class TimeOfDay
{
    public static TimeOfDay? Instance;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
}

public class HUDManager
{
    public static HUDManager? Instance;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "") =>
        Console.WriteLine($"[Tip] {headerText}: {bodyText}");

    public void ShakeCamera(ScreenShakeType shakeType) => Console.WriteLine($"[Camera shake] {shakeType}");
}

public class RoundManager
{
    public static RoundManager? Instance;

    /// <summary>
    /// This stub only prints; in the game this noise also alerts enemies within range.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Console.WriteLine($"[Creature noise] at {noisePosition}, range {noiseRange}, loudness {noiseLoudness}");
}

public class GameNetworkManager
{
    public static GameNetworkManager? Instance;
    public PlayerControllerB localPlayerController = null!;
    public string currentSaveFileName = "";

    /// <summary>The host saves the day's map seed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        if (StartOfRound.Instance is { IsServer: true } round) ES3.Save("RandomSeed", round.randomMapSeed, currentSaveFileName);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInHangarShipRoom;
        public bool isInsideFactory;
        public PlayerControllerB? spectatedPlayerScript;
    }
}
