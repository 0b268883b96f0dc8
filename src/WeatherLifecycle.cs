/*
 * Harmony postfixes pass two game events on to the neutralizer runtime: one after the weather is
 * rolled and one after a save. With no runtime instance they do nothing.
 */
using HarmonyLib;

namespace WeatherNeutralizer;

[HarmonyPatch]
internal static class WeatherLifecycle
{
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetPlanetsWeather))]
    [HarmonyPostfix]
    private static void AfterWeatherRoll() => NeutralizerRuntime.Instance?.OnWeatherRoll();

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
    [HarmonyPostfix]
    private static void AfterSave() => NeutralizerRuntime.Instance?.SaveForecast();
}
