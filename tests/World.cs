/*
 * Starts the game as host with the plug-in in a fresh temporary folder, captures everything
 * written to the console and offers static helpers to type sentences, buy, step frames and wait.
 * Because GameWorld, Console.Out and Paths.ConfigPath are shared static state, test parallelism is
 * switched off and each World must be disposed before the next one starts.
 */
using BepInEx;
using UnityEngine;
using WeatherNeutralizer;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in game as host with the plug-in loaded, in a folder of its own; what it prints is kept.</summary>
internal sealed class World : IDisposable
{
    private readonly StringWriter output = new();
    private readonly TextWriter console = Console.Out;
    internal readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    internal string Save => Path.Combine(Folder, "save");

    internal World(bool landed = true, LevelWeatherType weather = LevelWeatherType.Rainy, string? save = null, bool ready = true)
    {
        // The config file is written under Folder, so each World starts from default settings.
        Paths.ConfigPath = Folder;
        Console.SetOut(output);
        GameWorld.Start(typeof(Plugin).Assembly, true, 0, save ?? Save);
        Moon.currentWeather = weather;
        if (landed) GameWorld.Land();
        // Without ready, callers see the state before the host has published its state.
        if (ready) Until(() => NeutralizerRuntime.HasHostState);
    }

    internal static SelectableLevel Moon => GameWorld.Round.currentLevel;
    internal static int Credits => GameWorld.Terminal.groupCredits;
    internal string Output => output.ToString();
    internal static string Screen => GameWorld.Terminal.screenText.text;

    /// <summary>Types a sentence and returns the screen a frame later, when replies have been shown.</summary>
    internal static string Type(string sentence)
    {
        GameWorld.Terminal.Submit(sentence);
        GameWorld.Frame();
        return Screen;
    }

    /// <summary>
    /// Confirms only when the reply is a quote; otherwise the refusal text is returned as it is.
    /// </summary>
    internal static string Buy() => Type("wn") is var quote && quote.Contains("CONFIRM") ? Type("confirm") : quote;

    /// <summary>
    /// Steps at least one frame before checking, and throws once the time limit passes.
    /// </summary>
    internal static void Until(Func<bool> condition, double seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            GameWorld.Frame();
            Thread.Sleep(5);
        } while (!condition());
    }

    internal static void Run(double seconds)
    {
        float end = Time.realtimeSinceStartup + (float)seconds;
        // Waits on game time, with five seconds extra before the frame loop gives up.
        Until(() => Time.realtimeSinceStartup > end, seconds + 5);
    }

    /// <summary>
    /// Any remaining AudioSource counts as a running launch.
    /// </summary>
    internal static bool Launching => UnityEngine.Object.FindObjectOfType<AudioSource>() != null;

    public void Dispose()
    {
        GameWorld.Stop();
        // The console is restored after the game stops, so output printed during shutdown is still
        // captured.
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
