/*
 * Answers the Weather Neutralizer's terminal sentences through a Harmony prefix on the terminal's
 * sentence parser and lets every other sentence through. A purchase command stores a quote with
 * the price, level id and moon name, and only the next sentence can confirm or deny it. Replies
 * that arrive from elsewhere are stored by Report and shown by FlushReply once a terminal exists.
 */
using HarmonyLib;

namespace WeatherNeutralizer;

/// <summary>
/// Answers the neutralizer's sentences before the terminal parses them. Every other sentence reaches
/// the terminal untouched.
/// </summary>
[HarmonyPatch]
internal static class TerminalIntegration
{
    private static Quote? quote;
    private static string? reply;

    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    [HarmonyPrefix]
    private static bool ParsePlayerSentence(Terminal __instance, ref TerminalNode __result)
    {
        string text = __instance.screenText.text;
        // The sentence is the trailing textAdded characters of the screen text, so only what the
        // player just typed is read.
        string sentence = text.Substring(text.Length - __instance.textAdded);
        // A quote answers only the sentence right after it. Anything else drops it and goes on as
        // usual.
        Quote? pending = quote;
        // The quote is cleared before any check, so even an unrelated sentence drops it.
        quote = null;
        string answer = TerminalCommands.Normalize(sentence);
        if (pending is not null && (answer == "confirm" || answer == "c"))
        {
            // The quoted values are sent, not the current level or price.
            NeutralizerRuntime.Instance?.RequestPurchase(pending.Price, pending.LevelId, pending.Moon);
            return Show(ref __result, "Requesting the launch from the host...");
        }
        if (pending is not null && (answer == "deny" || answer == "d")) return Show(ref __result, "Cancelled the Weather Neutralizer order.");
        NeutralizerCommand command = TerminalCommands.Parse(sentence);
        // Returning true lets the game's own parser handle the sentence.
        if (command == NeutralizerCommand.None) return true;
        SelectableLevel? level = StartOfRound.Instance?.currentLevel;
        if (level is null) return Show(ref __result, PurchasePolicy.Message(PurchaseResult.NotReady));
        int price = NeutralizerRuntime.HostPrice;
        if (command == NeutralizerCommand.Info)
            return Show(ref __result, "WEATHER NEUTRALIZER\n\nThe ship fires a single-use launch that turns the current moon's weather MILD. No item is delivered.\n\nPrice: $" + price + " (set by the host)\nCurrent moon: " + level.PlanetName + " (" + Weather(level) + ")");
        // Any command other than Info is treated as a purchase and opens a quote.
        quote = new Quote(price, level.levelID, level.PlanetName);
        return Show(ref __result, "You have requested a Weather Neutralizer launch for " + level.PlanetName + " (" + Weather(level) + ").\nTotal cost: $" + price + ".\n\nPlease CONFIRM or DENY.");
    }

    private static string Weather(SelectableLevel level) => WeatherControl.IsMild(level) ? "MILD" : level.currentWeather.ToString();

    private static bool Show(ref TerminalNode result, string text)
    {
        result = Node(text);
        // Returning false makes Harmony skip the original parser, and the game uses the node set
        // in __result.
        return false;
    }

    private static TerminalNode Node(string text) => new() { displayText = text + "\n\n", clearPreviousText = true };

    internal static void Report(string text) => reply = text;

    /// <summary>
    /// Called every frame. Replies may arrive outside the terminal's own parsing, so they are shown
    /// on the next frame.
    /// </summary>
    internal static void FlushReply()
    {
        if (reply is null) return;
        Terminal? terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // Without a terminal the reply stays stored and is tried again on the next frame.
        if (terminal == null) return;
        terminal.LoadNewNode(Node(reply));
        reply = null;
    }

    private sealed record Quote(int Price, int LevelId, string Moon);
}
