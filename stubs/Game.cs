// Stand-ins for the host game's own types that the plug-in reaches: its level, players, look, vehicles,
// game manager, global settings, gear, input, effects and surfaces. They hold state and do only what the
// plug-in's calls need; effects and menus draw nothing.
using System.Collections.Generic;
using System.Linq;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The level that is loaded; one at a time.</summary>
public sealed class LevelData : MonoBehaviour
{
    public static LevelData Instance { get; private set; }
    public static bool IsHub => Instance != null && Instance.Hub;

    public bool Hub = true;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }
    public static readonly List<Player> players = new List<Player>();

    public static Player GetPlayer(ulong clientId) => players.FirstOrDefault(p => p != null && p.OwnerClientId == clientId);

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>The host spawns a copy of the vehicle prefab at the spot, as that player's personal vehicle.</summary>
    public void SpawnPersonalVehicle_ServerRpc(uint prefabIdHash, ulong clientId, Vector3 position, Quaternion rotation)
    {
        var prefab = FindObjectsByType<NetworkObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(n => !n.IsSpawned && n.PrefabIdHash == prefabIdHash);
        if (prefab == null) return;
        var copy = Instantiate(prefab, null);
        copy.IsSpawned = true;
        copy.transform.SetPositionAndRotation(position, rotation);
        copy.gameObject.SetActive(true);
        var vehicle = copy.GetComponent<Vehicle>();
        vehicle.OwnerClientId = clientId;
        if (Player.LocalPlayer != null && Player.LocalPlayer.OwnerClientId == clientId) Player.PersonalVehicle = vehicle;
    }
}

public sealed class Global : MonoBehaviour
{
    public static Global Instance { get; private set; }

    public GameObject SpeedGateEffect;
    public Vehicle DefaultVehicle;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }
}

public static class BurstEffect
{
    // A particle burst: nothing to draw here.
    public static void InitializeObjectPosition(GameObject effect, Vector3 position, Quaternion rotation, float size) { }
}

public static class Menu
{
    // The screen flash on a teleport: nothing to draw here.
    public static void PlayRevealEffect() { }
}

public sealed class PlayerData
{
    public static PlayerData Instance { get; set; } = new PlayerData();

    /// <summary>The gear the game knows, by id.</summary>
    public static readonly Dictionary<int, GearData> GearById = new Dictionary<int, GearData>();

    public int personalVehicleID = -1;

    public static GearData GetGearData(int id) => GearById.TryGetValue(id, out var gear) ? gear : null;
}

public sealed class GearData
{
    public Component Gear;
}

public static class PlayerInput
{
    public static GameControls Controls { get; } = new GameControls();
}

public sealed class GameControls
{
    public PlayerActions Player { get; } = new PlayerActions();

    public sealed class PlayerActions
    {
        public InputAction Throw { get; } = new InputAction();
    }
}

public enum SurfaceMaterial { Concrete, Metal }

public sealed class SurfaceType : MonoBehaviour
{
    public SurfaceMaterial Material;
}

public static class AkUnitySoundEngine
{
    // The sound engine: it plays nothing here.
    public static uint PostEvent(string eventName, GameObject gameObject) => 0;
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        int pressedFrame = -1;

        public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;

        /// <summary>The host presses it: it reads as pressed for the next frame only.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }
}

namespace Pigeon.Movement
{
    public sealed class Player : NetworkBehaviour
    {
        public static Player LocalPlayer { get; set; }
        /// <summary>The local player's own vehicle, once the host has spawned it.</summary>
        public static Vehicle PersonalVehicle { get; set; }

        public string Name = "Player";
        public bool IsAlive = true;
        public Vehicle CurrentVehicle { get; set; }
        public bool IsLocalPlayer => this == LocalPlayer;
        public Vector3 PhysicsPosition => transform.position;

        public void MovePosition(Vector3 position, bool interpolate) => transform.position = position;

        void Awake() => GameManager.players.Add(this);
        void OnDestroy() { GameManager.players.Remove(this); if (LocalPlayer == this) LocalPlayer = null; }
    }

    public sealed class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; private set; }

        /// <summary>Turns the local player about the vertical by the degrees given.</summary>
        public void RotateY(float degrees)
        {
            var t = Player.LocalPlayer.transform;
            t.rotation = Quaternion.Euler(0f, degrees, 0f) * t.rotation;
        }

        // A camera shake: nothing to draw here.
        public void ShakeRotationMin(float amount) { }

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public class Vehicle : NetworkBehaviour
    {
        public float maxSpeed = 30f;

        public Rigidbody Rigidbody => GetComponent<Rigidbody>();
        public Seat DefaultSeat => GetComponent<Seat>() ?? gameObject.AddComponent<Seat>();
        public bool IsLocalPlayerDriving => DefaultSeat.sittingPlayer != null && DefaultSeat.sittingPlayer == Player.LocalPlayer;

        // The game settles its network transform after a warp; here the transform is all there is.
        public void OnWarpIn() { }
    }

    public sealed class Seat : MonoBehaviour
    {
        public Player sittingPlayer;

        /// <summary>Seats the player, so that this car is the one they drive.</summary>
        public void Interact(Player player)
        {
            sittingPlayer = player;
            player.CurrentVehicle = gameObject.GetComponentInParent<Vehicle>();
        }
    }

    public sealed class Blitseg : Vehicle
    {
        public BlitsegData data = new BlitsegData();

        public sealed class BlitsegData
        {
            public float addGravity;
        }
    }
}
