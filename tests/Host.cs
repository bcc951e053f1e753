using System;
using System.IO;
using System.Linq;
using BepInEx;
using HubRaceway.Example;
using UnityEngine;

namespace HubRaceway.Tests;

// The stand-in host for one test: a fresh scene and loader folder, example/'s hub, the plug-in loaded as
// BepInEx loads it, and its log caught.
internal sealed class Host : IDisposable
{
    static readonly TextWriter console = Console.Out;
    public readonly StringWriter Log = new();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "hubraceway-" + Guid.NewGuid().ToString("N"));
    public readonly StandInHub Hub;
    public Plugin Plugin;

    public Host(string config = null)
    {
        Engine.Reset();
        Paths.SetRoot(Root);
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), config);
        Console.SetOut(Log);
        Hub = StandInHub.Build();
        Plugin = StandInHub.LoadPlugin();
    }

    public Raceway Raceway => UnityEngine.Object.FindFirstObjectByType<Raceway>();
    public int Count(string logged) => Log.ToString().Split('\n').Count(l => l.Contains(logged));

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame(1f / 60f);
    }

    /// <summary>The plug-in unloaded and loaded again, as at the game's next start.</summary>
    public void Reload()
    {
        UnityEngine.Object.DestroyImmediate(Plugin.gameObject);
        Plugin = StandInHub.LoadPlugin();
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(console);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
