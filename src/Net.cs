using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HubRaceway;

// Talk with the owner's game for the races: one message name on the game's
// own network. The host asks the server that's running (the host's own one
// when you are it) and they tell everyone.
internal static class Net
{
    /// <summary>
    /// One name shared by host and players; a peer registered under a different name never hears
    /// these messages.
    /// </summary>
    private const string Channel = "QuadsHubRaceway1";

    public delegate void ServerHandler(ulong sender, ref FastBufferReader r);
    public delegate void ClientHandler(ref FastBufferReader r);

    // What the server does with a message, and what everyone does with one
    public static ServerHandler OnServer;
    public static ClientHandler OnClient;

    private static CustomMessagingManager registeredOn;

    public static NetworkManager Manager => NetworkManager.Singleton;

    public static bool Ready => Manager != null && Manager.IsListening
        && Manager.CustomMessagingManager != null;

    public static bool IsServer => Ready && Manager.IsServer;

    public static ulong Me => Ready ? Manager.LocalClientId : 0ul;

    // Names the channel, each time it's believed the channel has been registered
    // on. The hub raises and returns the network every now and then, taking the
    // channel with it; then the next race would talk to no one
    public static void Ensure()
    {
        // Registering again on the same messaging manager is skipped; a new one (a new manager, or
        // the same manager started again) means the old registration went with the old network.
        if (!Ready || registeredOn == Manager.CustomMessagingManager) return;

        // Drops the handler on any previous manager first, so only one manager ever holds it.
        Unregister();
        Manager.CustomMessagingManager
            .RegisterNamedMessageHandler(Channel, Receive);
        registeredOn = Manager.CustomMessagingManager;
    }

    public static void Unregister()
    {
        // The old manager may be shutting down; a failure there must not stop registering on the
        // new one.
        try
        {
            if (registeredOn != null)
                registeredOn.UnregisterNamedMessageHandler(Channel);
        }
        catch { }
        registeredOn = null;
    }

    private static void Receive(ulong sender, FastBufferReader reader)
    {
        try
        {
            // The first byte picks the side: 1 goes to the server handler, anything else to
            // everyone's handler.
            reader.ReadValueSafe(out byte kind);
            if (kind == 1)
            {
                // one of us handling it for the host is the server too, in single
                if (IsServer) OnServer?.Invoke(sender, ref reader);
            }
            else OnClient?.Invoke(ref reader);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Hub Raceway: a message didn't read: " + e.Message);
        }
    }

    // Messengers write into what they give, past a kind byte
    public delegate void Write(ref FastBufferWriter w);

    // To the host (the server), over the same game's connection
    public static void ToServer(Write write)
    {
        if (!Ready) return;
        Ensure();
        // Starts at 64 bytes and may grow to 8192; a message writing past that throws and is not
        // sent.
        var w = new FastBufferWriter(64, Allocator.Temp, 8192);
        try
        {
            byte kind = 1;
            w.WriteValueSafe(kind);
            write(ref w);
            // A host sending to itself gets the handler called directly instead of a network send.
            if (Manager.IsServer) Loopback(w, true);
            else Manager.CustomMessagingManager
                .SendNamedMessage(Channel, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }
        finally { w.Dispose(); }
    }

    // To everyone (the server only)
    public static void ToAll(Write write)
    {
        if (!IsServer) return;
        Ensure();
        var w = new FastBufferWriter(64, Allocator.Temp, 8192);
        try
        {
            byte kind = 0;
            w.WriteValueSafe(kind);
            write(ref w);
            // The host is skipped here and served by the loopback below, so it handles each
            // broadcast exactly once.
            foreach (ulong id in Manager.ConnectedClientsIds)
                if (id != Manager.LocalClientId)
                    Manager.CustomMessagingManager
                        .SendNamedMessage(Channel, id, w, NetworkDelivery.ReliableSequenced);
            Loopback(w, false);
        }
        finally { w.Dispose(); }
    }

    private static void Loopback(FastBufferWriter w, bool toServer)
    {
        // Reads the same bytes just written, so the loopback sees what remote peers would.
        var r = new FastBufferReader(w, Allocator.Temp);
        try
        {
            // Skips the kind byte, leaving the reader where a received message's handler would
            // start.
            r.ReadValueSafe(out byte _);
            if (toServer) OnServer?.Invoke(Manager.LocalClientId, ref r);
            else OnClient?.Invoke(ref r);
        }
        finally { r.Dispose(); }
    }
}
