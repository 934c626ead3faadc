using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Belvodex;

/// <summary>
/// Numbers about the connections the game sends over: objects sent and
/// received, the ping to each peer and the largest send queue seen.
/// </summary>
public static class Net
{
    const float PingEvery = 5, SampleEvery = 1;

    /// <summary>
    /// Both start at 0, so the first Tick samples and pings at once.
    /// </summary>
    static float nextPing, nextSample;
    static int objectsSent, objectsReceived;

    class Stats
    {
        public int answers, asked;
        /// <summary>
        /// low starts at MaxValue so the first answer sets it.
        /// </summary>
        public float low = float.MaxValue, sum, high;
        // The largest send queue seen, in bytes.
        public int mostWaiting;

        public void Add(float ms)
        {
            answers++;
            sum += ms;
            low = Mathf.Min(low, ms);
            high = Mathf.Max(high, ms);
        }

        public string Text()
        {
            // With no answers the average is not computed, so there is no division by zero.
            string pings = answers == 0
                ? "ping not known"
                : $"ping {sum / answers:0} ms, from {low:0} to {high:0} ms " +
                  $"in {answers} answers";
            // A pong for a ping sent before Window can make answers exceed asked; only a positive
            // count is shown.
            int lost = asked - answers;
            return $"{pings}{(lost > 0 ? $", {lost} pings with no answer" : "")}" +
                   $", up to {mostWaiting / 1024f:0.0} KB waited to be sent";
        }
    }

    /// <summary>
    /// Per peer uid; cleared by Window.
    /// </summary>
    static readonly Dictionary<long, Stats> minute = new();

    static Stats For(long uid) =>
        minute.TryGetValue(uid, out var s) ? s : minute[uid] = new Stats();

    public static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<float>("bf_ping", OnPing);
        rpc.Register<float>("bf_pong", OnPong);
    }

    /// <summary>Samples every second; every five seconds each peer is asked
    /// to send back the time it was asked at.</summary>
    public static void Tick()
    {
        if (ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        // Unscaled, so a changed time scale does not bend the ping times.
        float now = Time.unscaledTime;
        if (now >= nextSample)
        {
            nextSample = now + SampleEvery;
            Sample();
        }
        if (now < nextPing)
        {
            return;
        }
        nextPing = now + PingEvery;
        foreach (var peer in ZNet.instance.GetPeers())
        {
            if (!peer.IsReady() || peer.m_socket == null)
            {
                continue;
            }
            For(peer.m_uid).asked++;
            // Sends this side's own clock, which the peer echoes back, so the round trip is
            // measured on one clock.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peer.m_uid, "bf_ping", new object[] { now });
        }
    }

    static readonly HashSet<long> told = new();

    static void Sample()
    {
        if (ZDOMan.instance != null)
        {
            // Adds the per-second counters once a second, giving totals since the last Window.
            objectsSent += ZDOMan.instance.m_zdosSentLastSec;
            objectsReceived += ZDOMan.instance.m_zdosRecvLastSec;
        }
        foreach (var peer in ZNet.instance!.GetPeers())
        {
            if (peer.IsReady() && peer.m_socket != null)
            {
                // Add is false for a connection already seen, so each one is named once.
                if (told.Add(peer.m_uid))
                {
                    // One line the first time each connection is seen.
                    Health.Write(
                        $"rail net: {Name(peer)} over {Kind(peer)}");
                }
                var s = For(peer.m_uid);
                s.mostWaiting = Mathf.Max(
                    s.mostWaiting, peer.m_socket.GetSendQueueSize());
            }
        }
    }

    static void OnPing(long sender, float sentAt)
    {
        // Back to whoever asked, with the time they sent.
        ZRoutedRpc.instance!.InvokeRoutedRPC(
            sender, "bf_pong", new object[] { sentAt });
    }

    static void OnPong(long sender, float sentAt)
    {
        // For example, sent at 12.30 s and answered at 12.35 s gives 50 ms.
        For(sender).Add((Time.unscaledTime - sentAt) * 1000);
    }

    static string Name(ZNetPeer peer)
    {
        if (!peer.m_server)
        {
            return string.IsNullOrEmpty(peer.m_playerName)
                ? $"the player {peer.m_uid}"
                : peer.m_playerName;
        }
        return "this game reaches the server";
    }

    static string Kind(ZNetPeer peer) =>
        peer.m_socket.GetType().Name switch
        {
            "ZPlayFabSocket" => "PlayFab, the relay of crossplay",
            "ZSteamSocket" => "Steam, direct",
            "ZSocket2" => "TCP, direct",
            var other => other
        };

    /// <summary>One line for the report: objects sent and received, then
    /// the numbers of every ready connection.</summary>
    public static string Text()
    {
        if (ZNet.instance == null)
        {
            return "";
        }
        var parts = new StringBuilder(
            $"Net: {objectsSent} objects sent and {objectsReceived} received");
        // The same ready sockets that were sampled and asked for pings.
        foreach (var peer in ZNet.instance.GetPeers()
                     .Where(p => p.IsReady() && p.m_socket != null))
        {
            string numbers = minute.TryGetValue(peer.m_uid, out var s)
                ? s.Text()
                : "nothing measured";
            parts.Append(
                $", {(peer.m_server ? "to the server" : Name(peer))} over " +
                $"{Kind(peer)}, {numbers}");
        }
        return parts.Append(". ").ToString();
    }

    /// <summary>Starts a new window of numbers; the connections already
    /// named stay named.</summary>
    public static void Window()
    {
        // told is kept, so connections already named are not named again.
        minute.Clear();
        objectsSent = 0;
        objectsReceived = 0;
    }

    /// <summary>Forgets all numbers and names.</summary>
    public static void Reset()
    {
        Window();
        told.Clear();
        // The next Tick pings at once; nextSample is left as it is.
        nextPing = 0;
    }
}
