/*
 * Runs the plugin inside a Host and checks its life across frames and hub levels. The config is
 * written, and a value saved out of range is held within range on reload. The raceway is built in
 * the hub and destroyed, with what it made, on leaving. A failing build is logged once per level.
 * The board, HUD and portal views update as frames pass.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWritesItsConfigAndReadsSavedValuesBackWithinRange()
    {
        using var host = new Host();
        // The load message must appear exactly once, so a second load or a repeated log would fail
        // here.
        Assert.Equal(1, host.Count("Quad's Hub Raceway 0.1.0 loaded"));
        var cfg = File.ReadAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".cfg"));
        Assert.Contains("PortalPosition = \n", cfg);
        Assert.Contains("RaceLaps = 3\n", cfg);
        Assert.Contains("TestFiles = false\n", cfg);

        // Saving 50 laps and reloading checks that the value read back is limited; the test
        // expects 20, its upper bound.
        File.WriteAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".cfg"), cfg.Replace("RaceLaps = 3", "RaceLaps = 50"));
        host.Reload();
        Assert.Equal(20, Plugin.Laps);
    }

    [Fact]
    public void RacewayIsBuiltInTheHubAndTakenDownOnLeaving()
    {
        using var host = new Host();
        host.Frames(1);
        var raceway = host.Raceway;
        Assert.NotNull(raceway);
        Assert.Equal("QuadsHubRaceway", raceway.name);
        foreach (var part in new[] { "Road", "Walls", "Fence", "StartLine", "TubeFloor", "Paddock", "HubPortal", "PaddockPortal", "PortalView", "ItemBox" })
            Assert.Contains(raceway.gameObject.GetComponentsInChildren<Transform>(true), t => t.name == part);
        Assert.Equal(1, host.Count("Hub Raceway: track built, 3029 m a lap (1515 samples), tunnel 1275-1378, hub portal at 10.2,26.2,-134.5 facing 95"));
        // Keeps a material from the raceway's own renderers, so the test can tell afterwards
        // whether leaving destroyed it too.
        var owned = raceway.gameObject.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).First(m => m.name == "");

        // Out of the hub: gone, with what it made; a new hub level builds it again.
        host.Hub.Leave();
        host.Frames(3);
        Assert.Null(host.Raceway);
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // passes only if the material was destroyed.
        Assert.True(owned == null);
        Assert.Empty(Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        host.Hub.NewLevel();
        host.Frames(1);
        Assert.NotNull(host.Raceway);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void BuildThatThrowsIsLoggedOnceForThatLevel()
    {
        using var host = new Host();
        // A hub material with no name breaks the build's lookup of the hub's materials.
        var bad = GameObject.CreatePrimitive(PrimitiveType.Cube);
        bad.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = null };
        // Ten frames in the same level give repeated chances to build, yet the failure must be
        // logged only once.
        host.Frames(10);
        Assert.Null(host.Raceway);
        Assert.Equal(1, host.Count("couldn't build the raceway"));

        Object.Destroy(bad);
        host.Frames(2);
        // Removing the bad cube does not bring the raceway back within this level; only a new hub
        // level rebuilds it.
        Assert.Null(host.Raceway);
        host.Hub.NewLevel();
        host.Frames(1);
        Assert.NotNull(host.Raceway);
    }

    [Fact]
    public void BoardHudLampsAndPortalViewsFollowTheFrames()
    {
        using var host = new Host();
        host.Frames(2);
        var raceway = host.Raceway;
        // Only active text meshes are searched, so both matching boards must be showing.
        var board = raceway.gameObject.GetComponentsInChildren<TextMeshPro>(false).Where(t => t.text.Contains("RACE CONTROL")).ToList();
        Assert.Equal(2, board.Count);
        Assert.Contains("Step on the <color=#35D8FF>RACE!</color> pad to open sign-ups", board[0].text);
        Assert.Contains("Your best lap: none yet", board[0].text);

        // Nothing to show: the HUD is hidden; a flash shows it.
        var hud = Object.FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();
        Assert.False(hud.gameObject.activeSelf);
        raceway.Flash("HELLO");
        host.Frames(1);
        Assert.True(hud.gameObject.activeSelf);
        Assert.Contains(hud.gameObject.GetComponentsInChildren<TextMeshProUGUI>(false), t => t.text == "<color=#FF7A3D>HELLO</color>");

        // Near the hub portal its view renders every other frame, the far paddock's every 180th, and the
        // blit pass is left out of both.
        var blit = Example.StandInHub.Features.Single(f => f.name == "BlitRenderTexture");
        var fog = Example.StandInHub.Features.Single(f => f.name == "Fog");
        int blitBefore = blit.Passes, fogBefore = fog.Passes;
        host.Frames(360);
        // Over 360 frames the hub portal view adds 180 fog passes and the paddock view adds 2,
        // giving 182.
        Assert.Equal(182, fog.Passes - fogBefore);
        Assert.Equal(blitBefore, blit.Passes);
        Assert.True(blit.isActive);
    }
}
