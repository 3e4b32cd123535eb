using System;
using Assets.Scripts;
using Assets.Scripts.Craft;
using Assets.Scripts.Flight;
using Assets.Scripts.Multiplayer;
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace Valdaren.Shared;

/// <summary>Who owns the shared weather, so no two players fight over it.</summary>
internal static class Session
{
    /// <summary>
    /// -1 never matches a real frame count, so the first query always refreshes.
    /// </summary>
    private static int _frame = -1;
    private static bool _host = false;
    private static bool _others = true;

    /// <summary>True when this machine runs the shared flight (solo, or the host).</summary>
    public static bool IsHost
    {
        get { Refresh(); return _host; }
    }

    /// <summary>True while anyone else is on a host's server, or the link can't tell.</summary>
    public static bool OthersPresent
    {
        get { Refresh(); return _others; }
    }

    /// <summary>The host's action matters to nobody else right now.</summary>
    public static bool HostAlone
    {
        get { return IsHost && !OthersPresent; }
    }

    /// <summary>A real pilot, not a NPC traffic craft. Players only exist in multiplayer.</summary>
    public static bool IsHuman(FlightScenePlayer p)
    {
        if (p == null) return false;
        // A player with no network player counts as human; if reading it throws, it counts as
        // human too.
        try { return p.NetworkPlayer == null || !p.NetworkPlayer.IsNPC; } catch { return true; }
    }

    /// <summary>How many real pilots in the scene.</summary>
    public static int HumanPlayers(FlightSceneScript scene)
    {
        var players = scene?.AllPlayers;
        // With no player list the count is one pilot.
        if (players == null) return 1;
        int n = 0;
        for (int i = 0; i < players.Count; i++) if (IsHuman(players[i])) n++;
        return n;
    }

    /// <summary>Decides once per frame, however many mods ask.</summary>
    private static void Refresh()
    {
        int frame = Time.frameCount;
        if (frame == _frame) return;
        _frame = frame;
        // Start from the cautious answer, not host and others present, so any early return below
        // keeps it.
        _host = false;
        _others = true;

        try
        {
            var game = Game.Instance;
            var manager = game?.NetworkGameManager;
            var net = manager ? manager.NetworkManager : null;
            // Without a started server this machine is not treated as host.
            if (net == null || !net.IsServerStarted) return;

            _host = true;
            _others = AnyOthers(manager, net);
        }
        catch (Exception)
        {
            _host = false;
            _others = true;
        }
    }

    private static bool AnyOthers(NetworkGameManager manager, NetworkManager net)
    {
        // A non-NPC remote player is enough; failing that, any client connection that isn't local
        // also counts.
        var remotes = manager.RemotePlayers;
        if (remotes != null) foreach (var p in remotes)
        {
            if (p != null && !p.IsNPC) return true;
        }
        var server = net.ServerManager;
        var clients = server != null ? server.Clients : null;
        if (clients != null) foreach (var c in clients.Values)
        {
            if (c != null && !c.IsLocalClient) return true;
        }
        return false;
    }
}
