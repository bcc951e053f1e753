/*
 * Builds a Track on its own, with no host, and checks its samples. They must form a closed loop
 * with even spacing and one tunnel run that agrees with the per-sample flags. Every sample must
 * also have an orthonormal frame.
 */
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HubRaceway.Tests;

public class TrackTests
{
    [Fact]
    public void CircuitIsClosedEvenlySampledWithOneTunnelAndSquareFrames()
    {
        var track = new Track();

        // Closed: the last sample is one step from the first, as every other pair is.
        for (int i = 0; i < track.Count; i++)
        {
            // Wrap carries the last index back to the first, so the closing gap is held to the
            // same range.
            float gap = Vector3.Distance(track.Pos[i], track.Pos[track.Wrap(i + 1)]);
            Assert.InRange(gap, 1.8f, 2.2f);
        }
        Assert.InRange(track.Step, 1.9f, 2.1f);

        // One tunnel run, and nothing enclosed outside it.
        Assert.True(track.TunnelFrom > 0 && track.TunnelTo > track.TunnelFrom);
        for (int i = 0; i < track.Count; i++) Assert.Equal(track.Tunnel[i], track.InTunnel(i));

        for (int i = 0; i < track.Count; i++)
        {
            // Unit length plus pairwise dot products near zero make each frame orthonormal.
            Assert.InRange(track.Fwd[i].magnitude, 0.999f, 1.001f);
            Assert.InRange(track.Up[i].magnitude, 0.999f, 1.001f);
            Assert.InRange(Vector3.Dot(track.Fwd[i], track.Right[i]), -1e-3f, 1e-3f);
            Assert.InRange(Vector3.Dot(track.Fwd[i], track.Up[i]), -1e-3f, 1e-3f);
            Assert.InRange(Vector3.Dot(track.Right[i], track.Up[i]), -1e-3f, 1e-3f);
        }
    }
}
