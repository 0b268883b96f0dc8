/*
 * BepInEx entry point: binds the three settings, attaches NeutralizerRuntime to the plugin object
 * and applies the Harmony patches in TerminalIntegration and WeatherLifecycle, which OnDestroy
 * removes again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace WeatherNeutralizer;

/// <summary>
/// The soft dependency affects load order only when that plugin is present; it is not required.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "torvilix.weatherneutralizer";
    public const string Name = "Weather Neutralizer";
    public const string Version = "1.1.0";
    internal static ConfigEntry<int> Cost = null!;
    internal static ConfigEntry<float> EffectVolume = null!;
    internal static ConfigEntry<bool> CameraShake = null!;
    internal static ManualLogSource Log = null!;
    private Harmony? harmony;

    private void Awake()
    {
        Log = Logger;
        // The config range 0..100000 matches the bounds Price clamps to, so the host sends the
        // same value that is stored.
        Cost = Config.Bind("General", "Cost", 400, new ConfigDescription("Credits per single-use launch. The host's price applies to everyone. No inventory item is delivered.", new AcceptableValueRange<int>(0, 100000)));
        EffectVolume = Config.Bind("Audio", "EffectVolume", 0.7f, new ConfigDescription("Local playback volume for the charge-up and launch effects.", new AcceptableValueRange<float>(0f, 1f)));
        CameraShake = Config.Bind("Effects", "CameraShake", true, "Shake the local camera during charging and launch near the ship. Strongest inside or close to the ship; no shake inside the facility.");
        gameObject.AddComponent<NeutralizerRuntime>();
        harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(TerminalIntegration));
        harmony.PatchAll(typeof(WeatherLifecycle));
        Log.LogInfo("Weather Neutralizer loaded. Terminal: weather neutralizer. Default cost: 400 credits per launch.");
    }

    private void OnDestroy() => harmony?.UnpatchSelf();
}
