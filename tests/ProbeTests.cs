/*
 * Tests the debug tools, each set off by a named file dropped into host.Root. Start builds a host
 * with TestFiles on. Drop writes the file, runs frames and requires the file to be gone
 * afterwards. Each test then checks the log, the files the tool writes, or the changed scene.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HubRaceway.Example;
using UnityEngine;
using Xunit;

namespace HubRaceway.Tests;

// The debug tools, each started by a file dropped in the BepInEx folder with Debug.TestFiles on.
public class ProbeTests
{
    static Host Start()
    {
        // TestFiles = true in the Debug section turns the tools on, and two frames let the raceway
        // build before any file is dropped.
        var host = new Host("[Debug]\nTestFiles = true\n");
        host.Frames(2);
        return host;
    }

    // Drops the file and runs frames for the next look at the folder, and any more asked for.
    static void Drop(Host host, string name, int frames = 31, params string[] lines)
    {
        File.WriteAllLines(Path.Combine(host.Root, name), lines);
        host.Frames(frames);
        Assert.False(File.Exists(Path.Combine(host.Root, name)));
    }

    [Fact]
    public void FilesTakeYouToTheTrackAndBackBringYourCarAndMoveThePortal()
    {
        using var host = Start();
        Drop(host, "hubraceway-go.txt");
        Assert.Equal(1, host.Count("Hub Raceway: to the track"));
        Drop(host, "hubraceway-back.txt");
        Assert.Equal(1, host.Count("Hub Raceway: back to the hub"));
        Drop(host, "hubraceway-car.txt");
        Assert.Equal(1, host.Count("Hub Raceway: a new car on the grid (Kart)"));

        var me = host.Player.transform;
        // The portal is expected 6 m ahead along the player's yaw alone, with pitch and roll
        // dropped. The numbers are formatted in the invariant culture, to one decimal and whole
        // degrees, to match the log and the config line.
        var at = me.position + Quaternion.Euler(0f, me.eulerAngles.y, 0f) * Vector3.forward * 6f;
        string place = string.Format(CultureInfo.InvariantCulture, "{0:0.0}, {1:0.0}, {2:0.0}, {3:0}", at.x, at.y, at.z, me.eulerAngles.y);
        Drop(host, "hubraceway-portal.txt");
        Assert.Equal(1, host.Count("Hub Raceway: hub portal moved to " + place));
        Assert.Equal(at, host.Part("HubPortal").position);
        // The moved position is written back to the plugin's .cfg as the new PortalPosition.
        Assert.Contains("PortalPosition = " + place + "\n", File.ReadAllText(Path.Combine(host.Root, "config", Plugin.Guid + ".cfg")));

        // After a Reload and a new level, the portal is rebuilt from the saved setting and set
        // down at 26.2 on the floor.
        host.Reload();
        host.Hub.NewLevel();
        host.Frames(2);
        Assert.Equal(1, host.Count(string.Format(CultureInfo.InvariantCulture, "hub portal at {0:0.0},26.2,{1:0.0} facing {2:0}", at.x, at.z, me.eulerAngles.y)));
    }

    [Fact]
    public void MaterialsListRanksTheHubsMaterialsAlone()
    {
        using var host = Start();
        Drop(host, "hubraceway-materials.txt");
        // Only a single line, with fields separated by |, may be listed once the surrounding
        // whitespace is trimmed.
        Assert.Equal("40 | RailMetal | Universal Render Pipeline/Lit | RailMetal_Albedo 64x32 | RGBA(0.500, 0.500, 0.550, 1.000) | emissive",
            File.ReadAllText(Path.Combine(host.Root, "hubraceway-materials-list.txt")).Trim());
    }

    [Fact]
    public void PhotosAreBlankPngsTakenWithTheHiddenFeaturesOff()
    {
        using var host = Start();
        // The photo file holds shot lines of a name followed by numbers. A line starting with #
        // and naming hide switches that feature off for the shots, and other # lines are passed
        // over.
        Drop(host, "hubraceway-photo.txt", 40, "# hide Fog", "front 0 60 -250 0 5", "# a note", "side 0 60 -250 90 10 50");
        foreach (var shot in new[] { "front", "side" })
        {
            var png = File.ReadAllBytes(Path.Combine(host.Root, "hubraceway-photos", shot + ".png"));
            // Each shot must start with the PNG signature, and bytes 16 to 23 are the IHDR chunk's
            // width and height.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png.Take(4));
            Assert.Equal(new byte[] { 0, 0, 7, 128, 0, 0, 4, 56 }, png.Skip(16).Take(8));
            Assert.Equal(1, host.Count("Hub Raceway: photo " + shot));
        }
        Assert.Equal(1, host.Count("Hub Raceway: photos done"));
        var fog = StandInHub.Features.Single(f => f.name == "Fog");
        var outlines = StandInHub.Features.Single(f => f.name == "ScreenSpaceOutlines");
        // After the shots Fog is still active and was never given the photo camera, while the
        // outlines feature got it once for each of the two shots.
        Assert.True(fog.isActive);
        Assert.DoesNotContain("HubRacewayPhoto", fog.Cameras);
        Assert.Equal(2, outlines.Cameras.Count(c => c == "HubRacewayPhoto"));
    }

    [Fact]
    public void FeaturesAreLogged()
    {
        using var host = Start();
        Drop(host, "hubraceway-features.txt");
        foreach (var name in new[] { "BlitRenderTexture", "ScreenSpaceOutlines", "Fog" })
            Assert.Equal(1, host.Count($"Hub Raceway: render feature {name} (Feature) on"));
    }

    [Fact]
    public void ClearanceNamesTheHubPartsInTheTracksWay()
    {
        using var host = Start();
        Drop(host, "hubraceway-clear.txt", 100);
        // The clearance log names the collider and the mesh of any part in the track's way, with
        // their bounds.
        Assert.True(host.Count("collider CableCarRails, mesh CableCarRails") >= 1);
        Assert.Equal(1, host.Count("Hub Raceway clearance: done, "));
        Assert.Equal(1, host.Count("Hub Raceway clearance: collider CableCarRails (BoxCollider, layer 0) (-62, 53, -243) to (-59, 55, -203) under -"));
        Assert.Equal(1, host.Count("Hub Raceway clearance: mesh CableCarRails (-62, 53, -243) to (-59, 55, -203) under -"));
    }

    [Fact]
    public void HeightProbeWritesTheHubSurfacesOverItsGrid()
    {
        using var host = Start();
        Drop(host, "hubraceway-probe-go.txt", 40);
        var lines = File.ReadAllLines(Path.Combine(host.Root, "hubraceway-probe.txt"));
        Assert.Equal("# grid -360 360 -340 600 4", lines[0]);
        Assert.Contains("12 -132 26.2", lines);
        Assert.Contains("-60 -224 55.0", lines);
        // One header line is followed by 410 surface lines.
        Assert.Equal(20 * 20 + 10, lines.Length - 1);
    }
}
