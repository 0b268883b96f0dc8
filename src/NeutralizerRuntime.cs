/*
 * Runs a purchase flow where the host decides, using Netcode named messages. A client asks, and
 * the server checks the request with PurchasePolicy, takes the group credits and times a launch.
 * After that it clears the current level's weather and sends a snapshot so clients copy the set of
 * cleared level keys. Update drives it each frame: it binds handlers when the NetworkManager
 * starts listening and resets when the session changes. It makes the host ready two seconds after
 * a StartOfRound appears, and until host state is known it asks for a snapshot every two seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WeatherNeutralizer;

public sealed class NeutralizerRuntime : MonoBehaviour
{
    /// <summary>
    /// Host and clients register these same names; a handler only gets messages whose name matches
    /// exactly.
    /// </summary>
    private const string RequestMessage = "WeatherNeutralizer.Request.v1";
    private const string StateMessage = "WeatherNeutralizer.State.v1";
    private const string ReplyMessage = "WeatherNeutralizer.Reply.v1";
    private const string SaveKey = "WeatherNeutralizer.Forecasts.v1";
    internal static NeutralizerRuntime? Instance;
    /// <summary>
    /// Price last known from the host: recomputed on the server and overwritten on clients by state
    /// and reply messages; 400 holds only until one of those happens.
    /// </summary>
    internal static int HostPrice = 400;
    /// <summary>
    /// True once the server is ready or a client has received a snapshot; RequestPurchase reports
    /// NotReady until then.
    /// </summary>
    internal static bool HasHostState;
    /// <summary>
    /// Keys built by Key for levels whose weather was neutralized this session; ordinal comparison
    /// keeps keys matching exactly across peers.
    /// </summary>
    private readonly HashSet<string> cleared = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest request number seen from each client id, used to drop repeats; an entry is removed
    /// when that client disconnects.
    /// </summary>
    private readonly Dictionary<ulong, int> lastRequests = [];
    private NetworkManager? network;
    private StartOfRound? session;
    private float sessionSince;
    private float nextSync;
    private bool ready;
    /// <summary>
    /// Local request counter; only the reply carrying the latest number is shown, so answers to
    /// earlier requests stay silent.
    /// </summary>
    private int requestNumber;
    /// <summary>
    /// Server launch counter, raised once per accepted purchase and sent in every snapshot so each
    /// launch's effect plays once per peer.
    /// </summary>
    private int sequence;
    private int playedSequence = -1;
    /// <summary>
    /// Starting at -1 makes the first price check after ready differ, so state is sent again.
    /// </summary>
    private int lastPrice = -1;
    /// <summary>
    /// Pending server-side launch; non-null means Busy and blocks further purchases.
    /// </summary>
    private Launch? launch;
    private bool wasListening;

    internal bool Busy => launch is not null;
    /// <summary>
    /// Joins scene and planet name with '|', e.g. sceneName "A" and PlanetName "B" give "A|B"; this
    /// string is what is sent, saved and compared.
    /// </summary>
    internal static string Key(SelectableLevel level) => level.sceneName + "|" + level.PlanetName;

    /// <summary>
    /// Server time once bound, so a launch start time stamped by the host can be compared on
    /// clients; local real time before that.
    /// </summary>
    private double Now => network is null ? Time.realtimeSinceStartup : network.ServerTime.Time;

    private void Awake() => Instance = this;

    private void Update()
    {
        TerminalIntegration.FlushReply();
        NetworkManager? value = NetworkManager.Singleton;
        if (value is null || !value.IsListening)
        {
            // Session state is reset only on the first frame after listening stops.
            if (wasListening) ResetSession();
            wasListening = false;
            return;
        }
        // Rebinds when the manager instance changes or listening has just resumed; Bind
        // unregisters any earlier handlers first.
        if (network != value || !wasListening) Bind(value);
        wasListening = true;
        if (StartOfRound.Instance is null) return;
        // A new StartOfRound counts as a new session: readiness, host state, the pending launch
        // and cleared keys are dropped, while lastRequests and playedSequence are kept.
        if (session != StartOfRound.Instance)
        {
            session = StartOfRound.Instance;
            sessionSince = Time.realtimeSinceStartup;
            ready = false;
            HasHostState = false;
            launch = null;
            cleared.Clear();
        }
        // The host turns ready only when the session is over two seconds old and TimeOfDay and a
        // Terminal exist; it then restores the saved forecast for this seed and broadcasts.
        if (value.IsServer && !ready && TimeOfDay.Instance is not null &&
            Time.realtimeSinceStartup - sessionSince > 2f && FindTerminal() is not null)
        {
            ready = true;
            HostPrice = PurchasePolicy.Price(Plugin.Cost.Value);
            HasHostState = true;
            LoadForecast();
            SendState();
        }
        // The price is recomputed each frame so a config change reaches clients at once; a ready
        // host never reaches the snapshot request below.
        if (value.IsServer && ready)
        {
            HostPrice = PurchasePolicy.Price(Plugin.Cost.Value);
            if (lastPrice != HostPrice)
            {
                lastPrice = HostPrice;
                SendState();
            }
            UpdateLaunch();
            return;
        }
        // Kind byte 0 is the snapshot request; nextSync limits it to one per two seconds.
        if (!HasHostState && Time.realtimeSinceStartup >= nextSync)
        {
            nextSync = Time.realtimeSinceStartup + 2f;
            using FastBufferWriter writer = new(4, Allocator.Temp);
            writer.WriteValueSafe((byte)0);
            value.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    /// <summary>
    /// Resetting nextSync to 0 lets the first snapshot request go out on the next frame that needs
    /// one.
    /// </summary>
    private void Bind(NetworkManager value)
    {
        Unbind();
        network = value;
        value.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
        value.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage, ReceiveState);
        value.CustomMessagingManager.RegisterNamedMessageHandler(ReplyMessage, ReceiveReply);
        value.OnClientDisconnectCallback += Disconnected;
        nextSync = 0;
    }

    private void Unbind()
    {
        if (network is null) return;
        network.OnClientDisconnectCallback -= Disconnected;
        if (network.CustomMessagingManager is not null)
        {
            network.CustomMessagingManager.UnregisterNamedMessageHandler(RequestMessage);
            network.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
            network.CustomMessagingManager.UnregisterNamedMessageHandler(ReplyMessage);
        }
    }

    private void Disconnected(ulong client) => lastRequests.Remove(client);
    private void OnDestroy() => Unbind();

    /// <summary>
    /// Drops every piece of session and per-client state and stops local effects; requestNumber and
    /// sequence keep counting.
    /// </summary>
    private void ResetSession()
    {
        ready = false;
        HasHostState = false;
        session = null;
        launch = null;
        cleared.Clear();
        lastRequests.Clear();
        playedSequence = -1;
        lastPrice = -1;
        LaunchEffects.Cancel();
    }

    private static Terminal? FindTerminal() => UnityEngine.Object.FindObjectOfType<Terminal>();

    /// <summary>
    /// The quote is the price the player saw, and the host answers PriceChanged if it differs. The
    /// host calls Purchase directly with its own id. Clients send kind 1, then number, quote, level
    /// id and moon name, in a 512-byte buffer matching ReceiveRequest's size limit.
    /// </summary>
    internal void RequestPurchase(int quote, int level, string moon)
    {
        if (network is null || !network.IsListening || !HasHostState)
        {
            TerminalIntegration.Report(PurchasePolicy.Message(PurchaseResult.NotReady));
            return;
        }
        int number = ++requestNumber;
        if (network.IsServer)
        {
            Purchase(network.LocalClientId, number, quote, level, moon);
            return;
        }
        using FastBufferWriter writer = new(512, Allocator.Temp);
        writer.WriteValueSafe((byte)1);
        writer.WriteValueSafe(number);
        writer.WriteValueSafe(quote);
        writer.WriteValueSafe(level);
        writer.WriteValueSafe(moon);
        network.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Server only: oversized payloads are dropped unread. Kind 0 gets a snapshot for that sender
    /// alone once ready, kind 1 is a purchase, other kinds are ignored, and read errors from
    /// truncated data are logged.
    /// </summary>
    private void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        if (network is null || !network.IsServer || reader.Length > 512) return;
        try
        {
            reader.ReadValueSafe(out byte kind);
            if (kind == 0)
            {
                if (ready) SendState(sender);
                return;
            }
            if (kind != 1) return;
            reader.ReadValueSafe(out int number);
            reader.ReadValueSafe(out int quote);
            reader.ReadValueSafe(out int level);
            reader.ReadValueSafe(out string moon);
            Purchase(sender, number, quote, level, moon);
        }
        catch (Exception error)
        {
            Plugin.Log.LogWarning("Ignored malformed purchase request: " + error.Message);
        }
    }

    private void Purchase(ulong sender, int request, int quote, int levelId, string moon)
    {
        if (network is null || !network.IsServer) return;
        // A number not above the last one from that sender is dropped without reply, e.g. after 5,
        // a repeated 5 or a 4. The number is recorded before validation, so a rejected request
        // still uses it up.
        if (lastRequests.TryGetValue(sender, out int last) && request <= last) return;
        lastRequests[sender] = request;
        Terminal? terminal = FindTerminal();
        StartOfRound? round = StartOfRound.Instance;
        PlayerControllerB? buyer = null;
        if (round is not null)
            foreach (PlayerControllerB player in round.allPlayerScripts)
                if (player is not null && player.actualClientId == sender && player.isPlayerControlled)
                { buyer = player; break; }
        // The buyer must be the controlled player with this client id, alive, in the ship room and
        // within 6 units of the terminal.
        bool validBuyer = buyer is not null && !buyer.isPlayerDead && buyer.isInHangarShipRoom &&
            terminal is not null && Vector3.Distance(buyer.transform.position, terminal.transform.position) < 6f;
        SelectableLevel? current = round?.currentLevel;
        // A missing round, or one neither in orbit nor landed, also counts as travelling.
        bool travelling = round is null || round.travellingToNewLevel || round.shipIsLeaving ||
            round.beganLoadingNewLevel || (!round.inShipPhase && !round.shipHasLanded);
        int price = PurchasePolicy.Price(Plugin.Cost.Value);
        PurchaseResult result = PurchasePolicy.Validate(
            ready && terminal is not null && current is not null,
            Busy, validBuyer, travelling,
            current is not null && current.levelID == levelId && current.PlanetName == moon,
            current is not null && current.spawnEnemiesAndScrap && current.planetHasTime,
            current is not null && WeatherControl.Supported(current),
            current is not null && WeatherControl.IsMild(current),
            quote, price, terminal?.groupCredits ?? 0);
        if (result != PurchaseResult.Accepted) { Reply(sender, request, result); return; }
        // Holds what completion or refund needs; FromOrbit lets UpdateLaunch cancel a launch
        // bought after landing if the ship returns to orbit.
        launch = new Launch
        {
            Level = current!,
            Buyer = sender,
            Request = request,
            Paid = price,
            Started = Now,
            FromOrbit = round!.inShipPhase
        };
        // Credits are taken only after acceptance and pushed to every client through the terminal
        // RPC.
        terminal!.groupCredits -= price;
        terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        // The new sequence id makes clients start this launch's effect once; the host plays its
        // own from zero.
        sequence++;
        Reply(sender, request, PurchaseResult.Accepted);
        PlayLaunch(sequence, 0);
        SendState();
        Plugin.Log.LogInfo("Purchased one launch for " + price + " credits targeting " + moon + ".");
    }

    /// <summary>
    /// Cancels with a refund if the level changes, the ship travels or leaves, or a launch bought
    /// on the ground reaches orbit. After ClearSeconds of server time it clears the weather and
    /// records the key. launch is nulled before Reply and SendState, so the snapshot shows no
    /// active launch.
    /// </summary>
    private void UpdateLaunch()
    {
        Launch? active = launch;
        if (active is null || session is null) return;
        if (session.currentLevel != active.Level || session.travellingToNewLevel || session.shipIsLeaving || (!active.FromOrbit && session.inShipPhase))
        {
            CancelLaunch(active);
            return;
        }
        if (Now - active.Started < PurchasePolicy.ClearSeconds) return;
        try
        {
            WeatherControl.Clear(active.Level, true);
            cleared.Add(Key(active.Level));
            launch = null;
            Reply(active.Buyer, active.Request, PurchaseResult.Complete);
            SendState();
            NotifyClear();
        }
        catch (Exception error)
        {
            Plugin.Log.LogError("Weather neutralization failed: " + error);
            CancelLaunch(active);
        }
    }

    /// <summary>
    /// Does nothing unless active is still the pending launch, so each launch is refunded at most
    /// once, for exactly what was paid.
    /// </summary>
    private void CancelLaunch(Launch active)
    {
        if (launch != active) return;
        launch = null;
        Terminal? terminal = FindTerminal();
        if (terminal is not null)
        {
            terminal.groupCredits += active.Paid;
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        }
        LaunchEffects.Cancel();
        Reply(active.Buyer, active.Request, PurchaseResult.Cancelled);
        SendState();
    }

    /// <summary>
    /// The host sees its own message directly, but only for its latest request. Remote clients get
    /// request, result byte, price and credits, 13 bytes in a 24-byte buffer. Clients no longer
    /// connected get nothing.
    /// </summary>
    private void Reply(ulong client, int request, PurchaseResult result)
    {
        if (network is null) return;
        int credits = FindTerminal()?.groupCredits ?? 0;
        HostPrice = PurchasePolicy.Price(Plugin.Cost.Value);
        if (client == network.LocalClientId)
        {
            if (request == requestNumber) TerminalIntegration.Report(PurchasePolicy.Message(result) + "\nGroup credits: $" + credits);
            return;
        }
        if (!network.ConnectedClients.ContainsKey(client)) return;
        using FastBufferWriter writer = new(24, Allocator.Temp);
        writer.WriteValueSafe(request);
        writer.WriteValueSafe((byte)result);
        writer.WriteValueSafe(HostPrice);
        writer.WriteValueSafe(credits);
        network.CustomMessagingManager.SendNamedMessage(ReplyMessage, client, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Accepts replies only from the server; the price is always taken, the text only for the
    /// latest request number.
    /// </summary>
    private void ReceiveReply(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || network is null || network.IsServer) return;
        reader.ReadValueSafe(out int request);
        reader.ReadValueSafe(out byte code);
        reader.ReadValueSafe(out int price);
        reader.ReadValueSafe(out int credits);
        HostPrice = price;
        if (request == requestNumber) TerminalIntegration.Report(PurchasePolicy.Message((PurchaseResult)code) + "\nGroup credits: $" + credits);
    }

    /// <summary>
    /// Layout is sequence, price, active flag, start time (0 if none), key count, then the keys;
    /// ReceiveState reads the same order. With a target it goes to one client, otherwise to all.
    /// </summary>
    private void SendState(ulong? target = null)
    {
        if (network is null || !network.IsServer || !ready) return;
        using FastBufferWriter writer = new(16 * 1024, Allocator.Temp);
        writer.WriteValueSafe(sequence);
        int price = PurchasePolicy.Price(Plugin.Cost.Value);
        writer.WriteValueSafe(price);
        bool active = launch is not null;
        writer.WriteValueSafe(active);
        double started = launch?.Started ?? 0;
        writer.WriteValueSafe(started);
        writer.WriteValueSafe(cleared.Count);
        foreach (string key in cleared) writer.WriteValueSafe(key);
        if (target.HasValue) network.CustomMessagingManager.SendNamedMessage(StateMessage, target.Value, writer, NetworkDelivery.ReliableFragmentedSequenced);
        else network.CustomMessagingManager.SendNamedMessageToAll(StateMessage, writer, NetworkDelivery.ReliableFragmentedSequenced);
    }

    /// <summary>
    /// Counts outside 0..512 are rejected before any key is read. The local set is replaced whole,
    /// and added records whether any key is new.
    /// </summary>
    private void ReceiveState(ulong sender, FastBufferReader reader)
    {
        if (sender != NetworkManager.ServerClientId || network is null || network.IsServer) return;
        reader.ReadValueSafe(out int id);
        reader.ReadValueSafe(out int price);
        reader.ReadValueSafe(out bool active);
        reader.ReadValueSafe(out double started);
        reader.ReadValueSafe(out int count);
        if (count < 0 || count > 512) return;
        HashSet<string> incoming = new(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out string key);
            incoming.Add(key);
        }
        bool added = false;
        foreach (string key in incoming) if (!cleared.Contains(key)) added = true;
        cleared.Clear();
        foreach (string key in incoming) cleared.Add(key);
        HostPrice = price;
        HasHostState = true;
        ApplyForecasts();
        // An active launch plays offset by server time, e.g. started at 100.0, now 102.5, so 2.5 s
        // in. With no launch and no new key, effects stop, which is how a cancel shows. The tip
        // appears only when a new key arrives for a launch this client played.
        if (active) PlayLaunch(id, Math.Max(0, Now - started));
        else if (!added) LaunchEffects.Cancel();
        if (added && id == playedSequence) NotifyClear();
    }

    /// <summary>
    /// Each sequence id plays once, and a client joining after ClearSeconds sees no effect.
    /// </summary>
    private void PlayLaunch(int id, double elapsed)
    {
        if (id == playedSequence || elapsed >= PurchasePolicy.ClearSeconds) return;
        playedSequence = id;
        LaunchEffects.Play(this, elapsed);
    }

    private static void NotifyClear()
    {
        if (HUDManager.Instance is not null) HUDManager.Instance.DisplayTip("Weather Neutralizer", "Launch complete. Current moon weather: MILD.");
    }

    /// <summary>
    /// Clears weather again on each level whose key is in the set; called after loading and after
    /// each snapshot.
    /// </summary>
    private void ApplyForecasts()
    {
        if (StartOfRound.Instance is null) return;
        foreach (SelectableLevel level in StartOfRound.Instance.levels)
            if (level is not null && cleared.Contains(Key(level))) WeatherControl.Clear(level, true);
    }

    /// <summary>
    /// Host only: all cleared keys become void, so any pending launch is refunded first and the
    /// empty set is broadcast.
    /// </summary>
    internal void OnWeatherRoll()
    {
        if (!ready || network is null || !network.IsServer) return;
        if (launch is not null) CancelLaunch(launch);
        cleared.Clear();
        SendState();
    }

    /// <summary>
    /// Saves only on a ready host in orbit: the map seed as invariant text first, then each key.
    /// </summary>
    internal void SaveForecast()
    {
        if (!ready || network is null || !network.IsServer || session is null || !session.inShipPhase || GameNetworkManager.Instance is null) return;
        try
        {
            List<string> values = [session.randomMapSeed.ToString(CultureInfo.InvariantCulture)];
            values.AddRange(cleared);
            ES3.Save(SaveKey, values.ToArray(), GameNetworkManager.Instance.currentSaveFileName);
        }
        catch (Exception error) { Plugin.Log.LogWarning("Could not save neutralized forecasts: " + error.Message); }
    }

    private void LoadForecast()
    {
        if (session is null || GameNetworkManager.Instance is null) return;
        try
        {
            // A missing entry yields an empty array, and a seed mismatch (e.g. saved "123",
            // current 456) restores nothing.
            string[] values = ES3.Load(SaveKey, GameNetworkManager.Instance.currentSaveFileName, Array.Empty<string>());
            if (values.Length == 0 || values[0] != session.randomMapSeed.ToString(CultureInfo.InvariantCulture)) return;
            for (int index = 1; index < values.Length; index++) cleared.Add(values[index]);
            ApplyForecasts();
        }
        catch (Exception error) { Plugin.Log.LogWarning("Could not restore neutralized forecasts: " + error.Message); }
    }

    private sealed class Launch
    {
        internal SelectableLevel Level = null!;
        internal ulong Buyer;
        internal int Request;
        internal int Paid;
        internal double Started;
        internal bool FromOrbit;
    }
}
