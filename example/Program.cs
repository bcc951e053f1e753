using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx;
using HubRaceway.Example;
using UnityEngine;

// The host's part: the loader's folder, a stand-in hub in a hosted game, the plug-in added as BepInEx adds it, frames at
// 60 a second of wall time, then out of the hub so the raceway is taken down.
// Usage: dotnet run --project example -- [BepInEx folder, default ./BepInEx] [seconds, default 5]
string root = args.Length > 0 ? args[0] : "BepInEx";
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 5f;

Paths.SetRoot(root);
var hub = StandInHub.Build();
StandInHub.HostGame();
StandInHub.LoadPlugin();

int frames = (int)(seconds * 60f);
var clock = Stopwatch.StartNew();
for (int i = 0; i < frames; i++)
{
    Engine.Frame(1f / 60f);
    // The game runs in real time: wait until the clock reaches this frame's time.
    var wait = TimeSpan.FromSeconds((i + 1) / 60.0) - clock.Elapsed;
    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
}

hub.Leave();
Engine.Frame(1f / 60f);
Engine.Frame(1f / 60f);
Console.WriteLine($"example: {frames} frames in the hub, then left it");
