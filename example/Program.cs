using System;
using System.Globalization;
using BepInEx;
using HubRaceway.Example;
using UnityEngine;

// The host's part: the loader's folder, a stand-in hub in a hosted game, the plug-in added as BepInEx adds it, frames at
// 60 a second, then out of the hub so the raceway is taken down.
// Usage: dotnet run --project example -- [BepInEx folder, default ./BepInEx] [seconds, default 5]
string root = args.Length > 0 ? args[0] : "BepInEx";
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 5f;

Paths.SetRoot(root);
var hub = StandInHub.Build();
StandInHub.HostGame();
StandInHub.LoadPlugin();

int frames = (int)(seconds * 60f);
for (int i = 0; i < frames; i++) Engine.Frame(1f / 60f);

hub.Leave();
Engine.Frame(1f / 60f);
Engine.Frame(1f / 60f);
Console.WriteLine($"example: {frames} frames in the hub, then left it");
