/*
 * Recognizes terminal input naming the neutralizer, optionally led by buy, info or inf, and
 * returns Purchase, Info or None.
 */
using System;

namespace WeatherNeutralizer;

internal static class TerminalCommands
{
    /// <summary>
    /// Lowercases, turns '-' and '_' into spaces and collapses whitespace, e.g. "
    /// Weather_Neutralizer " becomes "weather neutralizer".
    /// </summary>
    internal static string Normalize(string command) =>
        string.Join(" ", command.ToLowerInvariant().Replace('-', ' ').Replace('_', ' ').Split(
            default(char[]), StringSplitOptions.RemoveEmptyEntries));

    internal static NeutralizerCommand Parse(string command)
    {
        // Empty input still yields one empty word, so words[0] exists and the result is None.
        string[] words = Normalize(command).Split(' ');
        int offset = 0;
        NeutralizerCommand action = NeutralizerCommand.Purchase;
        if (words[0] == "buy")
        {
            offset = 1;
        }
        else if (words[0] == "info" || words[0] == "inf")
        {
            offset = 1;
            action = NeutralizerCommand.Info;
        }
        bool matches = false;
        // E.g. "buy weath neut" leaves two words that both match, giving Purchase; "info" alone
        // leaves none, giving None.
        if (words.Length - offset == 1)
        {
            string word = words[offset];
            matches = word == "wn" || Prefix(word, "weather") || Prefix(word, "neutralizer") || Prefix(word, "weatherneutralizer");
        }
        else if (words.Length - offset == 2)
        {
            matches = Prefix(words[offset], "weather") && Prefix(words[offset + 1], "neutralizer");
        }
        return matches ? action : NeutralizerCommand.None;
    }

    /// <summary>
    /// Needs at least three letters that start the full word: "wea" matches "weather", "we" does
    /// not.
    /// </summary>
    private static bool Prefix(string input, string full) =>
        input.Length >= 3 && full.StartsWith(input, StringComparison.Ordinal);
}
