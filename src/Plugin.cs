/*
 * Binds three settings, points the shared network channel's server and client handlers at this
 * plugin, and keeps one raceway alive while the local player is in the hub. Each frame the raceway
 * is destroyed once you leave the hub or the level instance changes, and then rebuilt for the
 * current level. A build that throws is remembered for that level, so it isn't tried again every
 * frame. Channel messages reach the raceway only while one exists. With TestFiles on, trigger
 * files in the BepInEx root folder are checked twice a second and deleted as they're acted on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Globalization;
using System.IO;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace HubRaceway;

[BepInPlugin(Guid, Title, Version)]
[BepInProcess("Mycopunk.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galrezo.mycopunk.hubraceway";
    public const string Title = "Quad's Hub Raceway";
    public const string Version = "0.1.0";

    internal static ManualLogSource Log;
    private static ConfigEntry<string> portal;
    private static ConfigEntry<int> laps;
    private static ConfigEntry<bool> testFiles;

    /// <summary>
    /// Read live from the config, so a host's change applies to the next race; the entry's range
    /// keeps it between 1 and 20.
    /// </summary>
    internal static int Laps => laps.Value;

    private Raceway raceway;
    /// <summary>
    /// The level whose build failed; only a different LevelData.Instance gets another try.
    /// </summary>
    private LevelData failedFor;
    private float nextFileCheck;

    private void Awake()
    {
        Log = Logger;
        portal = Config.Bind("Raceway", "PortalPosition", "",
            "Where the portal to the raceway stands in the hub: \"x, y, z, facing\"" +
            " (facing in degrees, the way you walk through it). Empty: the place picked for it, by the Navigation Deck.");
        laps = Config.Bind("Raceway", "RaceLaps", 3,
            new ConfigDescription("How many laps a race is, when you're the host.",
                new AcceptableValueRange<int>(1, 20)));
        testFiles = Config.Bind("Debug", "TestFiles", false,
            "For testing: files in the BepInEx folder act in the hub. hubraceway-go.txt takes you to the" +
            " track, hubraceway-back.txt back to the hub portal, hubraceway-portal.txt moves the hub" +
            " portal to in front of you, hubraceway-car.txt brings your car.");
        // Route the shared network channel's messages here, with the raceway there
        Net.OnServer = OnHostMessage;
        Net.OnClient = OnClientMessage;
        Log.LogInfo($"{Title} {Version} loaded");
    }

    private void OnDestroy()
    {
        // Back to no one answering on the shared network channel
        Net.Unregister();
        Net.OnServer = null;
        Net.OnClient = null;
        if (raceway != null) Destroy(raceway.gameObject);
    }

    private void Update()
    {
        bool here = LevelData.Instance != null && LevelData.IsHub
            && Player.LocalPlayer != null && PlayerLook.Instance != null;
        // Teardown runs before the build below, so a new hub level loses the old raceway and gets
        // its own in the same frame.
        if (raceway != null && (!here || raceway.Level != LevelData.Instance))
        {
            Destroy(raceway.gameObject);
            raceway = null;
        }
        if (here && raceway == null && failedFor != LevelData.Instance)
        {
            try { raceway = Raceway.Create(LevelData.Instance); }
            catch (Exception e)
            {
                Log.LogError("Hub Raceway: couldn't build the raceway: " + e);
                failedFor = LevelData.Instance;
            }
        }
        if (testFiles.Value && raceway != null) TestFiles();
    }

    private void TestFiles()
    {
        // Unscaled time, so the checks keep running when the game's time scale is changed.
        if (Time.unscaledTime < nextFileCheck) return;
        nextFileCheck = Time.unscaledTime + 0.5f;
        var player = Player.LocalPlayer;
        var car = Car.Mine();
        if (Take("hubraceway-go.txt")) raceway.ToTrack(player, car);
        if (Take("hubraceway-back.txt")) raceway.ToHub(player, car);
        if (Take("hubraceway-car.txt")) raceway.BringCarForTest(player);
        if (Take("hubraceway-materials.txt")) Probe.Materials(raceway.transform);
        var photoFile = Path.Combine(BepInEx.Paths.BepInExRootPath, "hubraceway-photo.txt");
        if (File.Exists(photoFile))
        {
            // The photo file's lines are its input, so they are read before Take deletes it.
            var lines = File.ReadAllLines(photoFile);
            Take("hubraceway-photo.txt");
            StartCoroutine(Probe.Photos(lines));
        }
        if (Take("hubraceway-features.txt")) Probe.LogFeatures();
        if (Take("hubraceway-clear.txt")) StartCoroutine(Probe.Clearance(raceway.transform, raceway.Track));
        if (Take("hubraceway-probe-go.txt"))
            StartCoroutine(Probe.Run(raceway.transform, -360f, 360f, -340f, 600f, 4f));
        if (Take("hubraceway-portal.txt"))
        {
            // Six units ahead along the player's facing, flat, with pitch ignored: at a facing of
            // 90 degrees this is six units along +x.
            Vector3 at = player.transform.position
                + Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f) * Vector3.forward * 6f;
            float yaw = player.transform.eulerAngles.y;
            // Invariant culture keeps the decimal point from clashing with the comma separators,
            // so Numbers can read the text back.
            portal.Value = string.Format(CultureInfo.InvariantCulture,
                "{0:0.0}, {1:0.0}, {2:0.0}, {3:0}", at.x, at.y, at.z, yaw);
            raceway.MoveHubPortal(at, yaw);
            Log.LogInfo("Hub Raceway: hub portal moved to " + portal.Value);
        }
    }

    private static bool Take(string name)
    {
        string path = Path.Combine(BepInEx.Paths.BepInExRootPath, name);
        if (!File.Exists(path)) return false;
        try { File.Delete(path); }
        catch { }
        return true;
    }

    internal static bool TryGetGate(out Vector3 floor, out float yaw)
    {
        // "10, 0.5, -3, 90" gives a floor of (10, 0.5, -3) and a facing of 90; an empty or
        // unreadable value returns false.
        float[] v = Numbers(portal.Value, 4);
        floor = v != null ? new Vector3(v[0], v[1], v[2]) : default;
        yaw = v != null ? v[3] : 0f;
        return v != null;
    }
    private static float[] Numbers(string text, int count)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var part = text.Split(',');
        // Exactly count parts are needed: "1, 2, 3" is rejected when four are asked for.
        if (part.Length != count) return null;
        var v = new float[count];
        for (int k = 0; k < count; k++)
            if (!float.TryParse(part[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[k])) return null;
        return v;
    }

    private void OnHostMessage(ulong sender, ref FastBufferReader r)
    {
        // Without a raceway, such as outside the hub, the message is dropped.
        raceway?.OnHostMessage(sender, ref r);
    }

    private void OnClientMessage(ref FastBufferReader r)
    {
        raceway?.OnMessage(ref r);
    }
}
