// The example that does the game's part: `host [port]` or `client [port]` starts the stand-in game with
// the plug-in loaded, runs about 60 frames a second and reads typed lines. A line is a sentence typed
// at the terminal, except the game events: /route NAME, /land, /leave, /save, /walk, /cost N, /quit.
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;

bool host = args.Length == 0 || args[0] != "client";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
GameWorld.Start(Assembly.Load("WeatherNeutralizer"), host, port, "SaveFile1");
Console.WriteLine($"[Game] {(host ? "Hosting" : "Joined as client " + GameWorld.Network.LocalClientId)} on port {GameWorld.Network.Port}.");
ConcurrentQueue<string?> lines = new();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) is not null) lines.Enqueue(line);
    lines.Enqueue(null);
}) { IsBackground = true }.Start();
while (true)
{
    while (lines.TryDequeue(out string? line))
    {
        string[] words = (line ?? "/quit").Trim().Split(' ', 2);
        switch (words[0])
        {
            case "/quit": GameWorld.Stop(); return;
            case "/route": GameWorld.Route(words.Length > 1 ? words[1] : ""); break;
            case "/land": GameWorld.Land(); break;
            case "/leave": GameWorld.Leave(); break;
            case "/save": GameNetworkManager.Instance!.SaveGame(); break;
            case "/walk": GameWorld.Walk(); break;
            case "/cost" when words.Length > 1 && int.TryParse(words[1], out int cost):
                // As a config editor does: the plug-in's own entry takes the new value.
                if (UnityEngine.Object.FindObjectOfType<BaseUnityPlugin>()!.Config.TryGetEntry("General", "Cost", out ConfigEntry<int> entry)) entry.Value = cost;
                break;
            default: GameWorld.Terminal.Submit(line!); break;
        }
    }
    GameWorld.Frame();
    Thread.Sleep(16);
}
