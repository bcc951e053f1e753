using System.Collections.Generic;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace HubRaceway.Example;

// The part of the game's hub that the plug-in meets: the level, a floor under the portal's default spot,
// rails near the track, the local player with their look and camera, the game's manager and its default car, and the render
// pipeline with its features.
public sealed class StandInHub
{
    /// <summary>Where the hub portal stands when no place is set, and the way it faces.</summary>
    public static readonly Vector3 PortalSpot = new(10.2f, 26.2f, -134.5f);
    public const float PortalYaw = 95f;

    public LevelData Level { get; private set; }
    public Player Player { get; private set; }
    public GameObject Floor { get; private set; }
    /// <summary>The default car's prefab: inactive, spawned by the game manager.</summary>
    public Vehicle Kart { get; private set; }

    /// <summary>The pipeline's features, made once as the game's pipeline asset lives as long as the game.</summary>
    public static List<Feature> Features { get; } = new();

    public static StandInHub Build()
    {
        var hub = new StandInHub();
        hub.NewLevel();

        hub.Floor = new GameObject("HubFloor");
        hub.Floor.transform.position = PortalSpot + new Vector3(0f, -0.5f, 0f);
        hub.Floor.transform.localScale = new Vector3(80f, 1f, 80f);
        hub.Floor.AddComponent<BoxCollider>();

        // The player stands 8 m short of the portal, facing it.
        var facing = Quaternion.Euler(0f, PortalYaw, 0f);
        var body = new GameObject("Player");
        body.transform.SetPositionAndRotation(PortalSpot - facing * Vector3.forward * 8f, facing);
        hub.Player = Player.LocalPlayer = body.AddComponent<Player>();
        var look = new GameObject("Main Camera") { tag = "MainCamera" };
        look.transform.SetParent(body.transform, false);
        look.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        look.AddComponent<Camera>();
        look.AddComponent<PlayerLook>();

        // A piece of the hub's own, across the road near the start: rails with a material of their own.
        var rails = GameObject.CreatePrimitive(PrimitiveType.Cube);
        rails.name = "CableCarRails";
        rails.transform.SetPositionAndRotation(new Vector3(-60f, 54f, -223f), Quaternion.identity);
        rails.transform.localScale = new Vector3(3f, 2f, 40f);
        var metal = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "RailMetal" };
        metal.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.55f));
        metal.SetTexture("_BaseMap", new Texture2D(64, 32, TextureFormat.RGBA32, false) { name = "RailMetal_Albedo" });
        metal.EnableKeyword("_EMISSION");
        rails.GetComponent<MeshRenderer>().sharedMaterial = metal;

        new GameObject("GameManager").AddComponent<GameManager>();
        var global = new GameObject("Global").AddComponent<Global>();
        var kart = new GameObject("Kart");
        kart.SetActive(false);
        kart.AddComponent<Rigidbody>();
        kart.AddComponent<NetworkObject>().PrefabIdHash = 0x4B415254;
        global.DefaultVehicle = hub.Kart = kart.AddComponent<Vehicle>();

        if (GraphicsSettings.currentRenderPipeline == null)
        {
            var data = new ScriptableRendererData();
            foreach (var name in new[] { "BlitRenderTexture", "ScreenSpaceOutlines", "Fog" })
            {
                var feature = new Feature { name = name };
                Features.Add(feature);
                data.rendererFeatures.Add(feature);
            }
            GraphicsSettings.currentRenderPipeline = new UniversalRenderPipelineAsset(data);
        }
        return hub;
    }

    /// <summary>The game's network, raised with this machine as the host.</summary>
    public static NetworkManager HostGame()
    {
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.StartHost();
        return manager;
    }

    /// <summary>BepInEx's part: the plug-in on a GameObject of the loader's.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>A new hub level, in place of any before it.</summary>
    public LevelData NewLevel()
    {
        if (Level != null) Object.Destroy(Level.gameObject);
        return Level = new GameObject("LevelData").AddComponent<LevelData>();
    }

    /// <summary>Out of the hub: the level goes.</summary>
    public void Leave() => Object.Destroy(Level.gameObject);

    /// <summary>A render feature that notes the camera of each pass it adds.</summary>
    public sealed class Feature : ScriptableRendererFeature
    {
        public readonly List<string> Cameras = new();
        public int Passes => Cameras.Count;
        public override void AddRenderPasses(Camera camera) => Cameras.Add(camera.name);
    }
}
