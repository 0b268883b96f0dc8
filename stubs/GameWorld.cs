// The stand-in game's world, the one place that builds it for the tests and stubs/Host: loads the
// plug-ins as the BepInEx loader does, starts the network as host or client, builds the ship with its
// terminal and the moons, and plays the game's own events. The host's events reach the clients in one
// named message, as the game syncs them; a client sends where its player stands.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public static class GameWorld
{
    private const string SyncMessage = "StandInGame.Sync";
    private static float leavingSince = -1;
    public static NetworkManager Network { get; private set; } = null!;
    public static Terminal Terminal { get; private set; } = null!;
    public static StartOfRound Round => StartOfRound.Instance!;
    public static PlayerControllerB LocalPlayer => GameNetworkManager.Instance!.localPlayerController;

    /// <summary>The host takes the map seed from the save when it has one; the ship starts in orbit.</summary>
    public static void Start(Assembly plugins, bool host, int port, string saveFile)
    {
        GameObject manager = new("BepInEx_Manager");
        foreach (Type type in plugins.GetTypes())
            if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() is not null) manager.AddComponent(type);
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.Port = port;
        if (host) Network.StartHost(); else Network.StartClient();
        Network.CustomMessagingManager.RegisterNamedMessageHandler(SyncMessage, Receive);
        Network.OnClientConnectedCallback += client => { AddPlayer(client); Sync(); };
        Network.OnClientDisconnectCallback += client =>
        {
            UnityEngine.Object.Destroy(Round.allPlayerScripts.First(player => player.actualClientId == client).gameObject);
            Round.allPlayerScripts = [.. Round.allPlayerScripts.Where(player => player)];
        };
        GameObject ship = new("Ship");
        Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Terminal.transform.SetParent(ship.transform, false);
        Terminal.transform.localPosition = new Vector3(2, 1, 0);
        Terminal.groupCredits = 1000;
        TimeOfDay.Instance = new TimeOfDay();
        HUDManager.Instance = new HUDManager();
        RoundManager.Instance = new RoundManager();
        GameNetworkManager.Instance = new GameNetworkManager { currentSaveFileName = saveFile };
        StartOfRound.Instance = new StartOfRound
        {
            elevatorTransform = ship.transform,
            levels = [Moon(0, "1 Quarry"), Moon(1, "2 Marsh"), Moon(2, "3 Ridge"),
                new SelectableLevel { levelID = 3, PlanetName = "Company", sceneName = "CompanyBuilding", spawnEnemiesAndScrap = false, planetHasTime = false }]
        };
        Round.currentLevel = Round.levels[0];
        GameNetworkManager.Instance.localPlayerController = AddPlayer(Network.LocalClientId);
        if (!host) return;
        Round.randomMapSeed = ES3.Load("RandomSeed", saveFile, Random.Shared.Next(1, 100000000));
        Round.SetPlanetsWeather();
    }

    private static SelectableLevel Moon(int id, string name) => new() { levelID = id, PlanetName = name, sceneName = "Level" + name[2..] };

    public static void Stop()
    {
        Network.Shutdown();
        Engine.DestroyAll();
        StartOfRound.Instance = null;
        TimeOfDay.Instance = null;
        HUDManager.Instance = null;
        RoundManager.Instance = null;
        GameNetworkManager.Instance = null;
        leavingSince = -1;
    }

    /// <summary>One frame of the game; a leaving ship reaches orbit after a second.</summary>
    public static void Frame()
    {
        Engine.Frame();
        if (leavingSince < 0 || Time.realtimeSinceStartup - leavingSince < 1) return;
        // Back in orbit a new day begins: a new map seed and weather roll, then the game saves.
        leavingSince = -1;
        Round.shipIsLeaving = Round.shipHasLanded = false;
        Round.inShipPhase = true;
        Round.randomMapSeed++;
        Round.SetPlanetsWeather();
        GameNetworkManager.Instance!.SaveGame();
        Sync();
    }

    private static bool HostCan(bool inOrbit)
    {
        if (Network.IsServer && Round.inShipPhase == inOrbit && !Round.shipIsLeaving) return true;
        Console.WriteLine("[Game] Only the host flies the ship: route and land in orbit, leave when landed.");
        return false;
    }

    public static void Route(string name)
    {
        SelectableLevel? level = Round.levels.FirstOrDefault(level => level.PlanetName.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (level is null) Console.WriteLine("[Game] No moon called " + name);
        else if (HostCan(true)) { Round.currentLevel = level; Sync(); }
    }

    public static void Land()
    {
        if (!HostCan(true)) return;
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Sync();
    }

    public static void Leave()
    {
        if (!HostCan(false)) return;
        Round.shipIsLeaving = true;
        leavingSince = Time.realtimeSinceStartup;
        Sync();
    }

    /// <summary>The local player leaves the ship, or goes back to the terminal.</summary>
    public static void Walk()
    {
        Place(LocalPlayer, !LocalPlayer.isInHangarShipRoom);
        if (Network.IsServer) return;
        using FastBufferWriter writer = new(1, Allocator.Temp);
        writer.WriteValueSafe(LocalPlayer.isInHangarShipRoom);
        Network.CustomMessagingManager.SendNamedMessage(SyncMessage, NetworkManager.ServerClientId, writer);
    }

    private static PlayerControllerB AddPlayer(ulong client)
    {
        PlayerControllerB player = new GameObject("Player " + client).AddComponent<PlayerControllerB>();
        player.actualClientId = client;
        player.isPlayerControlled = true;
        Place(player, true);
        Round.allPlayerScripts = [.. Round.allPlayerScripts, player];
        return player;
    }

    private static void Place(PlayerControllerB player, bool inShip)
    {
        player.isInHangarShipRoom = inShip;
        player.transform.localPosition = inShip ? Terminal.transform.position + new Vector3(0, 0, 1) : new Vector3(40, 0, 0);
    }

    /// <summary>Sends the host's ship, day and credits to every client.</summary>
    public static void Sync()
    {
        // On every peer the running round takes the weather of the moon the ship has landed on.
        if (TimeOfDay.Instance is not null && Round.shipHasLanded) TimeOfDay.Instance.currentLevelWeather = Round.currentLevel.currentWeather;
        if (!Network.IsServer) return;
        using FastBufferWriter writer = new(64, Allocator.Temp);
        writer.WriteValueSafe(Round.randomMapSeed);
        writer.WriteValueSafe(Round.currentLevel.levelID);
        writer.WriteValueSafe(Round.inShipPhase);
        writer.WriteValueSafe(Round.shipHasLanded);
        writer.WriteValueSafe(Round.travellingToNewLevel);
        writer.WriteValueSafe(Round.shipIsLeaving);
        writer.WriteValueSafe(Terminal.groupCredits);
        writer.WriteValueSafe(Terminal.numberOfItemsInDropship);
        Network.CustomMessagingManager.SendNamedMessageToAll(SyncMessage, writer);
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        if (sender == Network.LocalClientId) return;
        if (Network.IsServer)
        {
            reader.ReadValueSafe(out bool inShip);
            Place(Round.allPlayerScripts.First(player => player.actualClientId == sender), inShip);
            return;
        }
        reader.ReadValueSafe(out int seed);
        reader.ReadValueSafe(out int level);
        reader.ReadValueSafe(out Round.inShipPhase);
        reader.ReadValueSafe(out Round.shipHasLanded);
        reader.ReadValueSafe(out Round.travellingToNewLevel);
        reader.ReadValueSafe(out Round.shipIsLeaving);
        reader.ReadValueSafe(out int credits);
        reader.ReadValueSafe(out Terminal.numberOfItemsInDropship);
        Terminal.groupCredits = credits;
        Round.currentLevel = Round.levels.First(moon => moon.levelID == level);
        // Clients roll the day's weather from the host's seed, as the game does.
        if (seed != Round.randomMapSeed)
        {
            Round.randomMapSeed = seed;
            Round.SetPlanetsWeather();
        }
        Sync();
    }
}
