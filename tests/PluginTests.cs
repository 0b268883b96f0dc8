/*
 * Drives the plug-in inside a World (the game running as host) by typing terminal sentences,
 * stepping frames and changing moon weather, routing, credits and settings, then reads the screen,
 * the captured log, the credits and the save. The tests cover loading and unloading, quotes and
 * their one-sentence lifetime, launches that end or are cancelled with a refund, refusals that
 * spend nothing, saved forecasts keyed to the random seed, and the named-message protocol seen
 * from a raw network client.
 */
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using WeatherNeutralizer;
using Xunit;

public sealed class PluginTests
{
    private const string Cancelled = "Launch cancelled because the destination or flight state changed. Credits refunded.";
    /// <summary>
    /// Reads the forecast list the plug-in stores in the world's save file, or an empty array if it
    /// is absent.
    /// </summary>
    private static string[] Saved(World world) => ES3.Load("WeatherNeutralizer.Forecasts.v1", world.Save, Array.Empty<string>());

    [Fact]
    public void Loader_starts_the_plugin_with_its_settings_and_patches()
    {
        MethodBase[] hooked = [AccessTools.Method(typeof(Terminal), "ParsePlayerSentence"), AccessTools.Method(typeof(StartOfRound), "SetPlanetsWeather"), AccessTools.Method(typeof(GameNetworkManager), "SaveGame")];
        using (World world = new(ready: false))
        {
            Assert.Contains("[Info   :Weather Neutralizer] Weather Neutralizer loaded.", world.Output);
            Assert.Matches(@"Cost = 400[\s\S]*EffectVolume = 0.7[\s\S]*CameraShake = True", File.ReadAllText(Path.Combine(world.Folder, "torvilix.weatherneutralizer.cfg")));
            Assert.True(NeutralizerRuntime.Instance);
            Assert.All(hooked, method => Assert.Single(Harmony.GetPatchInfo(method)!.Owners));
        }
        // After the world is disposed, none of the three hooked methods keeps an owner, so
        // stopping the game removes every patch.
        Assert.All(hooked, method => Assert.Empty(Harmony.GetPatchInfo(method)!.Owners));
    }

    [Fact]
    public void Info_shows_the_hosts_price_and_the_moons_weather()
    {
        using World world = new();
        Plugin.Cost.Value = 250;
        // A short run gives the changed price time to reach the host state before info is typed.
        World.Run(0.1);
        foreach (string sentence in new[] { "info weather neutralizer", "inf wn" })
            Assert.Matches(@"MILD[\s\S]*Price: \$250[\s\S]*1 Quarry \(Rainy\)", World.Type(sentence));
    }

    [Fact]
    public void A_quote_is_answered_by_the_next_sentence_only()
    {
        using World world = new();
        Assert.Contains("1 Quarry (Rainy).\nTotal cost: $400.\n\nPlease CONFIRM or DENY.", World.Type("weather neutralizer"));
        Assert.Contains("Cancelled the Weather Neutralizer order.", World.Type("deny"));
        // Once a quote has been answered, confirm has nothing to answer and is shown as an unknown
        // command.
        Assert.Contains("knows no command \"confirm\"", World.Type("confirm"));
        World.Type("wn");
        // A sentence other than the two answers also drops the pending quote and shows the
        // unknown-command text; credits stay at 1000.
        Assert.Contains("knows no command \"moons\"", World.Type("moons"));
        Assert.Contains("knows no command \"c\"", World.Type("c"));
        Assert.Equal(1000, World.Credits);
    }

    [Fact]
    public void Buying_on_a_rainy_moon_launches_and_clears_the_weather()
    {
        using World world = new();
        Assert.Contains("Please CONFIRM or DENY.", World.Type("weather neutralizer"));
        // With the default cost of 400, 1000 credits become 600.
        Assert.Contains("Purchase accepted. Charging the ship launcher...\nGroup credits: $600", World.Type("confirm"));
        Assert.Equal(600, World.Credits);
        World.Until(() => World.Moon.currentWeather == LevelWeatherType.None);
        World.Run(0.1);
        Assert.Contains("Launch complete. Weather neutralized: MILD.", World.Screen);
        Assert.Equal(LevelWeatherType.None, TimeOfDay.Instance!.currentLevelWeather);
        // The charge sound plays at 0.70, the default EffectVolume from the config.
        foreach (string effect in new[] { "WeatherNeutralizer_Charge from 0.00 s at volume 0.70", "[Camera shake] Big", "WeatherNeutralizer_Launch from 0.0", "[Camera shake] VeryStrong", "[Creature noise]", "[Tip] Weather Neutralizer: Launch complete." })
            Assert.Contains(effect, world.Output);
    }

    [Fact]
    public void Host_refuses_without_spending_credits()
    {
        using World world = new(landed: false, ready: false);
        // With ready false the host state is not there yet, so the first purchase is turned away
        // before anything else is checked.
        Assert.Contains("Waiting for the host. Try again shortly.", World.Buy());
        World.Until(() => NeutralizerRuntime.HasHostState);
        // Each refusal is checked to leave the credits exactly as they were.
        void Refused(string message)
        {
            int credits = World.Credits;
            Assert.Contains(message, World.Buy());
            Assert.Equal(credits, World.Credits);
        }
        // 399 is one below the default price of 400.
        GameWorld.Terminal.groupCredits = 399;
        Refused("Not enough group credits. No credits spent.");
        GameWorld.Terminal.groupCredits = 1000;
        World.Moon.currentWeather = LevelWeatherType.None;
        Refused("Weather is already mild. No launch needed; no credits spent.");
        World.Moon.currentWeather = (LevelWeatherType)7;
        Refused("This custom weather is not supported. No credits spent.");
        World.Moon.currentWeather = LevelWeatherType.Rainy;
        GameWorld.Walk();
        // Walking leaves the player unable to buy; the second Walk restores it, since the later
        // checks get past this rule.
        Refused("Use the ship terminal while alive and inside the ship. No credits spent.");
        GameWorld.Walk();
        GameWorld.Route("Company");
        Refused("The destination changed or cannot be neutralized. Request a new quote. No credits spent.");
        // A quote taken at the Company is bound to that moon, so confirming after routing to
        // Quarry is refused.
        World.Type("wn");
        GameWorld.Route("Quarry");
        Assert.Contains("The destination changed", World.Type("confirm"));
        World.Type("wn");
        Plugin.Cost.Value = 500;
        // A quote holds the price it was given at, so raising the cost before confirming is
        // refused.
        Assert.Contains("The host's price changed. Request a new quote. No credits spent.", World.Type("confirm"));
        Plugin.Cost.Value = 400;
        GameWorld.Round.travellingToNewLevel = true;
        Refused("Wait until routing, landing or takeoff has finished. No credits spent.");
        GameWorld.Round.travellingToNewLevel = false;
        Assert.Contains("Purchase accepted", World.Buy());
        // The second purchase is refused while the first launch runs, so credits show a single
        // charge of 400.
        Assert.Contains("A Weather Neutralizer launch is already in progress. No credits spent.", World.Buy());
        Assert.Equal(600, World.Credits);
    }

    [Fact]
    public void Leaving_during_a_launch_refunds_once_and_stops_the_effects()
    {
        using World world = new();
        World.Buy();
        GameWorld.Leave();
        World.Until(() => GameWorld.Round.inShipPhase);
        World.Run(0.1);
        Assert.Contains(Cancelled, World.Screen);
        // The 400 spent is returned once, back to 1000, and no audio source is left.
        Assert.Equal(1000, World.Credits);
        Assert.False(World.Launching);
    }

    [Fact]
    public void Routing_away_cancels_a_launch_bought_in_orbit()
    {
        using World world = new(landed: false);
        World.Buy();
        GameWorld.Route("Marsh");
        World.Run(0.1);
        Assert.Contains(Cancelled, World.Screen);
        Assert.Equal(1000, World.Credits);
    }

    [Fact]
    public void A_launch_bought_in_orbit_finishes_there_with_the_settings()
    {
        using World world = new(landed: false);
        // Turning shake off and volume down before buying checks that the launch reads the
        // settings when it runs.
        Plugin.CameraShake.Value = false;
        Plugin.EffectVolume.Value = 0.3f;
        World.Buy();
        World.Until(() => World.Moon.currentWeather == LevelWeatherType.None);
        World.Run(0.5);
        Assert.Contains("WeatherNeutralizer_Launch from 0.0", world.Output);
        Assert.Contains("WeatherNeutralizer_Charge from 0.00 s at volume 0.30", world.Output);
        Assert.DoesNotContain("[Camera shake]", world.Output);
        Assert.DoesNotContain("[Creature noise]", world.Output);
    }

    [Fact]
    public void Weather_roll_refunds_the_launch_and_forgets_cleared_moons()
    {
        using World world = new(landed: false);
        World.Buy();
        // The first launch clears Quarry and leaves 600; the second, bought at Marsh, is cancelled
        // by the weather roll and refunded, so credits stay at 600.
        World.Until(() => World.Moon.currentWeather == LevelWeatherType.None);
        World.Run(0.1);
        GameWorld.Route("Marsh");
        World.Moon.currentWeather = LevelWeatherType.Rainy;
        World.Buy();
        GameWorld.Round.SetPlanetsWeather();
        World.Run(0.1);
        Assert.Contains(Cancelled, World.Screen);
        Assert.Equal(600, World.Credits);
        GameNetworkManager.Instance!.SaveGame();
        // Only one forecast string is saved after the roll.
        Assert.Single(Saved(world));
    }

    [Fact]
    public void Cleared_moons_come_back_with_the_same_seed_only()
    {
        string folder = Directory.CreateTempSubdirectory().FullName, save = Path.Combine(folder, "save");
        // Saved forecasts are kept only for the seed they were made under: seed 3 again keeps
        // Quarry cleared, seed 4 brings back Rainy.
        ES3.Save("RandomSeed", 3, save);
        using (World first = new(landed: false, save: save))
        {
            World.Buy();
            World.Until(() => World.Moon.currentWeather == LevelWeatherType.None);
            GameNetworkManager.Instance!.SaveGame();
        }
        using (World again = new(landed: false, save: save))
            Assert.Equal(LevelWeatherType.None, World.Moon.currentWeather);
        ES3.Save("RandomSeed", 4, save);
        using (World otherDay = new(landed: false, save: save))
            Assert.Equal(LevelWeatherType.Rainy, World.Moon.currentWeather);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Client_requests_get_one_reply_each_and_follow_the_price()
    {
        using World world = new(weather: LevelWeatherType.None);
        NetworkManager client = new GameObject("Client").AddComponent<NetworkManager>();
        client.Port = GameWorld.Network.Port;
        client.StartClient();
        List<string> replies = [];
        List<int> prices = [];
        client.CustomMessagingManager.RegisterNamedMessageHandler("WeatherNeutralizer.Reply.v1", (_, reader) =>
        {
            reader.ReadValueSafe(out int request);
            reader.ReadValueSafe(out byte result);
            replies.Add(request + " " + (PurchaseResult)result);
        });
        client.CustomMessagingManager.RegisterNamedMessageHandler("WeatherNeutralizer.State.v1", (_, reader) =>
        {
            reader.ReadValueSafe(out int sequence);
            reader.ReadValueSafe(out int price);
            prices.Add(price);
        });
        // Writes a kind byte, then the integers, then the moon name if given, sends it to the
        // server and runs 0.2 s for the reply.
        void Request(byte kind, int[] numbers, string? moon = null)
        {
            using FastBufferWriter writer = new(512, Allocator.Temp);
            writer.WriteValueSafe(kind);
            foreach (int number in numbers) writer.WriteValueSafe(number);
            if (moon is not null) writer.WriteValueSafe(moon);
            client.CustomMessagingManager.SendNamedMessage("WeatherNeutralizer.Request.v1", NetworkManager.ServerClientId, writer);
            World.Run(0.2);
        }
        // Kind 0 asks for state only; the host answers with the current price of 400.
        Request(0, []);
        Assert.Equal([400], prices);
        // Request numbers 5, 5, 4, 6 get replies only for 5 and 6: a repeated or lower number is
        // dropped.
        foreach (int number in new[] { 5, 5, 4, 6 }) Request(1, [number, 400, 0], "1 Quarry");
        // A purchase with one integer and no moon is malformed; it gets no reply and a warning is
        // logged.
        Request(1, [7]);
        Assert.Equal(["5 AlreadyMild", "6 AlreadyMild"], replies);
        Assert.Contains("[Warning:Weather Neutralizer] Ignored malformed purchase request", world.Output);
        // Changing the cost makes the host send a fresh state carrying 250 to the client.
        Plugin.Cost.Value = 250;
        World.Run(0.2);
        Assert.Equal(250, prices[^1]);
    }

    [Fact]
    public void Stopping_the_network_forgets_the_session_and_the_effects()
    {
        using World world = new();
        World.Buy();
        Assert.True(World.Launching);
        GameWorld.Network.Shutdown();
        World.Run(0.1);
        Assert.False(World.Launching);
        Assert.False(NeutralizerRuntime.HasHostState);
    }
}
