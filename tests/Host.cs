using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HubRaceway.Example;
using Pigeon.Movement;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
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
    public NetworkManager Network;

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
    public Track Track => Raceway.Track;
    public Player Player => Hub.Player;

    /// <summary>A part of the raceway by name: the first one built.</summary>
    public Transform Part(string name) => Parts(name).First();
    public IEnumerable<Transform> Parts(string name) => Raceway.gameObject.GetComponentsInChildren<Transform>(true).Where(t => t.name == name);

    /// <summary>The floor of the YOUR CAR pad (0) or the RACE! pad (1).</summary>
    public Vector3 Pad(int which) => Parts("PadSign").ElementAt(which).position - Vector3.up * 3.6f;

    /// <summary>The game hosted on this machine.</summary>
    public void Online() => Network = StandInHub.HostGame();

    /// <summary>Another player, connected to the host.</summary>
    public Player Join(ulong id, string name)
    {
        Network.ConnectClient(id);
        var player = new GameObject(name).AddComponent<Player>();
        player.OwnerClientId = id;
        player.Name = name;
        return player;
    }

    /// <summary>A message on the raceway's channel from another peer, brought in by the transport.</summary>
    public void FromPeer(ulong peer, HubRaceway.Net.Write write)
    {
        var w = new FastBufferWriter(64, Allocator.Temp, 8192);
        write(ref w);
        Network.Transport.Receive("QuadsHubRaceway1", peer, w.ToArray());
    }

    /// <summary>A race message to the host from another peer: 1 join, 2 leave.</summary>
    public void RaceMessage(ulong peer, byte tag) => FromPeer(peer, (ref FastBufferWriter w) => { w.WriteValueSafe((byte)1); w.WriteValueSafe(tag); });

    /// <summary>Another peer's race progress, as it reaches the host.</summary>
    public void Progress(ulong peer, short laps, int progress, bool finished, float time) => FromPeer(peer, (ref FastBufferWriter w) =>
    {
        w.WriteValueSafe((byte)1); w.WriteValueSafe((byte)3);
        w.WriteValueSafe(laps); w.WriteValueSafe(progress); w.WriteValueSafe(finished); w.WriteValueSafe(time);
    });

    /// <summary>The messages sent to a peer, each read past its kind byte.</summary>
    public List<FastBufferReader> SentTo(ulong peer) => Network.Transport.Sent
        .Where(m => m.Peer == peer && m.Name == "QuadsHubRaceway1")
        .Select(m => { var r = new FastBufferReader(m.Bytes, Allocator.Temp); r.ReadValueSafe(out byte _); return r; }).ToList();

    /// <summary>What the HUD's line of that name shows.</summary>
    public string Hud(string line) => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.name == line).text;

    /// <summary>The player's own car, spawned from the default and with the player in its seat.</summary>
    public Vehicle Drive()
    {
        var car = UnityEngine.Object.Instantiate(Hub.Kart, null);
        car.gameObject.SetActive(true);
        Player.PersonalVehicle = car;
        car.DefaultSeat.Interact(Player);
        return car;
    }

    /// <summary>The car on the road at a sample, a frame run.</summary>
    public void Put(Vehicle car, int sample, float across = 0f, float up = 0.5f)
    {
        car.Rigidbody.position = Track.At(sample, across, up);
        car.Rigidbody.rotation = Track.Facing(sample);
        Frames(1);
    }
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
