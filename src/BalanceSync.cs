/*
 * Synchronizes a host's balance parameters and item price table to clients over Mirror, and holds
 * clients back from gameplay until they have applied them. Install sets up the message codecs and
 * adds Harmony postfixes to the server and client handler registration and shutdown methods. When
 * the server registers its handlers it builds one snapshot with a SHA-256 digest. Clients send a
 * hello every 2 seconds, and the host answers with the snapshot and also resends it from Update.
 * The client validates, applies and acknowledges it with the digest, and either side disconnects
 * on a mismatch or after 30 seconds without completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

/// <summary>
/// The very low execution order runs this Update ahead of scripts with default order.
/// </summary>
[DefaultExecutionOrder(-32000)]
internal sealed class BalanceSync : MonoBehaviour
{
    /// <summary>
    /// Per-connection handshake state: Started is when tracking began, Sent is the time of the last
    /// snapshot send, and Acknowledged is set once the client returns the host's digest.
    /// </summary>
    private sealed class Peer
    {
        internal float Started, Sent;
        internal bool Acknowledged;
    }

    /// <summary>
    /// Server-side peers; entries for closed connections are pruned in Update.
    /// </summary>
    private static readonly Dictionary<NetworkConnectionToClient, Peer> Peers = [];
    /// <summary>
    /// The snapshot every client must match; its Values stay null until the server registers its
    /// handlers, which keeps Update's server branch idle until then.
    /// </summary>
    private static BalanceSnapshot host;
    private static bool received, installed;
    private static string receivedDigest;
    private static float clientStarted, clientSent;
    private static NetworkConnectionToServer client;
    /// <summary>
    /// True with no active client, on a host or server, or once a remote client has applied the
    /// host snapshot.
    /// </summary>
    internal static bool GameplayReady => !NetworkClient.active || NetworkServer.active || received;
    /// <summary>
    /// A null connection counts as ready; otherwise the peer must exist and have acknowledged.
    /// </summary>
    internal static bool ClientReady(NetworkConnectionToClient connection) =>
        connection == null || Peers.TryGetValue(connection, out Peer p) && p.Acknowledged;

    internal static void InstallCodecs()
    {
        // These delegates replace Mirror's serializers for the three message types, so they must
        // be set before any of these messages is sent or received.
        Writer<BalanceHello>.write = (w, m) => w.WriteString(m.Schema);
        Reader<BalanceHello>.read = r => new() { Schema = r.ReadString() };
        Writer<BalanceAck>.write = (w, m) => w.WriteString(m.Digest);
        Reader<BalanceAck>.read = r => new() { Digest = r.ReadString() };
        Writer<BalanceSnapshot>.write = (w, m) =>
        {
            w.WriteString(m.Schema);
            w.WriteString(m.Digest);
            w.WriteInt(m.Values.Length);
            foreach (double v in m.Values) w.WriteDouble(v);
            // A null item table is written as an empty one, so the reader always sees a count.
            ItemPriceRecord[] items = m.Items ?? [];
            w.WriteInt(items.Length);
            foreach (ItemPriceRecord item in items)
            {
                w.WriteUInt(item.Asset);
                w.WriteInt(item.Purchase);
                w.WriteInt(item.Sell);
            }
        };
        Reader<BalanceSnapshot>.read = r =>
        {
            BalanceSnapshot m = new() { Schema = r.ReadString(), Digest = r.ReadString() };
            int count = r.ReadInt();
            // Counts are bounded before allocation, so a malformed or oversized length throws
            // instead of allocating a huge array.
            if (count < 0 || count > 512) throw new FormatException("Expanded balance snapshot exceeds the protocol limit.");
            m.Values = new double[count];
            for (int i = 0; i < count; i++) m.Values[i] = r.ReadDouble();
            count = r.ReadInt();
            if (count < 0 || count > ItemPriceRules.MaximumEntries) throw new FormatException("Expanded item price table exceeds the protocol limit.");
            m.Items = new ItemPriceRecord[count];
            for (int i = 0; i < count; i++) m.Items[i] = new() { Asset = r.ReadUInt(), Purchase = r.ReadInt(), Sell = r.ReadInt() };
            // A table that decodes but breaks the price rules is rejected at the codec level.
            if (!ItemPriceRules.Valid(m.Items)) throw new FormatException("Invalid Expanded item price table.");
            return m;
        };
    }

    internal static void Install()
    {
        InstallCodecs();
        Harmony harmony = new("com.yapyapexpanded.mod.balance.v1");
        Hook(harmony, typeof(NetworkServer), "RegisterMessageHandlers", nameof(ServerHandlers));
        Hook(harmony, typeof(NetworkClient), "RegisterMessageHandlers", nameof(ClientHandlers));
        Hook(harmony, typeof(NetworkServer), "Shutdown", nameof(ServerStopped));
        Hook(harmony, typeof(NetworkClient), "Shutdown", nameof(ClientStopped));
        Balance.Changed += RefreshRuntime;
        installed = true;
    }

    /// <summary>
    /// A missing target method throws MissingMethodException, so installation fails instead of
    /// silently leaving a hook out.
    /// </summary>
    private static void Hook(Harmony h, Type type, string method, string postfix) =>
        h.Patch(AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method),
            postfix: new HarmonyMethod(typeof(BalanceSync), postfix));

    private static void ServerHandlers()
    {
        // Starting a server discards handshake state and rebuilds the snapshot from local
        // settings, after price discovery and before the digest is taken.
        Peers.Clear();
        ItemPriceSettings.UseLocal();
        ShopEconomy.DiscoverPrices();
        Balance.UseLocal();
        double[] values = Balance.Snapshot();
        ItemPriceRecord[] items = ItemPriceSettings.Snapshot();
        host = new()
        {
            Schema = Balance.Schema,
            Values = values,
            Items = items,
            Digest = Digest(values, items)
        };
        // The host applies its own item table through the same remote path that clients use.
        ItemPriceSettings.ApplyRemote(items);
        NetworkServer.RegisterHandler<BalanceHello>(Hello);
        NetworkServer.RegisterHandler<BalanceAck>(Acknowledge);
    }
    private static void ClientHandlers()
    {
        // Client state is reset so that a new session must receive and acknowledge a fresh
        // snapshot.
        received = false; receivedDigest = null; client = null;
        clientStarted = clientSent = 0;
        NetworkClient.RegisterHandler<BalanceSnapshot>(Receive);
    }
    private static void ServerStopped()
    {
        Peers.Clear();
        host = default;
        // On a host whose client is still active, local settings are restored only when that
        // client stops.
        if (!NetworkClient.active)
        {
            ItemPriceSettings.UseLocal();
            Balance.UseLocal();
        }
    }
    private static void ClientStopped()
    {
        received = false; receivedDigest = null; client = null;
        clientStarted = clientSent = 0;
        if (!NetworkServer.active)
        {
            ItemPriceSettings.UseLocal();
            Balance.UseLocal();
        }
    }

    internal static string Digest(double[] values) =>
        Digest(values, []);

    /// <summary>
    /// The digest hashes the value count, the values as little-endian IEEE bytes, then the item
    /// count and each item's fields. Example: two values and no items give 4 + 16 + 4 = 24 bytes
    /// hashed. Host and client must hash identical bytes, so the order here must not change.
    /// </summary>
    internal static string Digest(double[] values, ItemPriceRecord[] items)
    {
        byte[] valueBytes = new byte[values.Length * sizeof(double)];
        for (int i = 0; i < values.Length; i++)
        {
            byte[] value = BitConverter.GetBytes(values[i]);
            // Reversing on big-endian machines gives every platform the same bytes and so the same
            // digest.
            if (!BitConverter.IsLittleEndian) Array.Reverse(value);
            Buffer.BlockCopy(value, 0, valueBytes, i * sizeof(double), sizeof(double));
        }
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        writer.Write(values.Length);
        writer.Write(valueBytes);
        writer.Write(items.Length);
        foreach (ItemPriceRecord item in items)
        {
            writer.Write(item.Asset);
            writer.Write(item.Purchase);
            writer.Write(item.Sell);
        }
        // Flush is needed so that ToArray sees everything the writer buffered.
        writer.Flush();
        using SHA256 sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
    }

    private static Peer GetPeer(NetworkConnectionToClient connection)
    {
        // Sent starts at -10 so the first send is never held back by the 1- or 2-second throttle.
        if (!Peers.TryGetValue(connection, out Peer peer)) Peers.Add(connection, peer = new() { Started = Time.realtimeSinceStartup, Sent = -10f });
        return peer;
    }

    private static void Hello(NetworkConnectionToClient connection, BalanceHello message)
    {
        // A schema mismatch ends the connection at once, because values could not be mapped to the
        // same parameters.
        if (message.Schema != Balance.Schema) { Plugin.Log.LogError("Expanded config protocol mismatch. All players must install the same build."); connection.Disconnect(); return; }
        Peer peer = GetPeer(connection);
        // Hellos arriving within 1 second of the last send, or after acknowledgment, are ignored.
        if (peer.Acknowledged || Time.realtimeSinceStartup - peer.Sent < 1f) return;
        connection.Send(host);
        peer.Sent = Time.realtimeSinceStartup;
    }
    private static void Acknowledge(NetworkConnectionToClient connection, BalanceAck message)
    {
        // Only the exact host digest marks the peer ready; any other digest disconnects it.
        if (message.Digest != host.Digest) { connection.Disconnect(); return; }
        GetPeer(connection).Acknowledged = true;
    }
    private static void Receive(BalanceSnapshot message)
    {
        // On a host the local client already runs the host settings, so it only acknowledges a
        // matching snapshot and applies nothing.
        if (NetworkServer.active) { if (message.Digest == host.Digest) NetworkClient.Send(new BalanceAck { Digest = host.Digest }); return; }
        // Each check must pass before anything is applied; once a snapshot is accepted, a later
        // one with a different digest is treated as incompatible.
        if (message.Values == null || !ItemPriceRules.Valid(message.Items) ||
            message.Schema != Balance.Schema || message.Digest != Digest(message.Values, message.Items) ||
            received && receivedDigest != message.Digest) { Reject(); return; }
        // Only the first accepted snapshot is applied; resends of the same snapshot are just
        // acknowledged again.
        if (!received)
        {
            try
            {
                if (!ValidValues(message.Values)) { Reject(); return; }
                // Items are applied before the balance values; if the values fail, Reject
                // disconnects and ClientStopped restores local settings.
                ItemPriceSettings.ApplyRemote(message.Items);
                if (!Balance.ApplyRemote(message.Schema, message.Values)) { Reject(); return; }
            }
            catch (Exception e) { Plugin.Log.LogError("Could not apply host balance: " + e); Reject(); return; }
            received = true; receivedDigest = message.Digest; client = NetworkClient.connection;
            Plugin.Log.LogInfo($"Host balance synchronized ({message.Values.Length} parameters, {message.Items.Length} item price overrides). Local config values unchanged.");
        }
        NetworkClient.Send(new BalanceAck { Digest = message.Digest });
    }
    private static void Reject()
    { Plugin.Log.LogError("Invalid or incompatible host balance. Install the same Expanded build on every player."); NetworkClient.Disconnect(); }
    /// <summary>
    /// Values must match the parameter count, pass each parameter's own check, and already be
    /// normalized, so that Normalize leaves a copy unchanged.
    /// </summary>
    private static bool ValidValues(double[] values)
    {
        if (values.Length != Balance.Ordered.Count) return false;
        for (int i = 0; i < values.Length; i++) if (!Balance.Ordered[i].Valid(values[i])) return false;
        double[] expected = (double[])values.Clone(); Balance.Normalize(expected);
        return expected.AsSpan().SequenceEqual(values);
    }

    private void Update()
    {
        if (!installed) return;
        float now = Time.realtimeSinceStartup;
        if (NetworkServer.active && host.Values != null)
        {
            // Peers whose connections are gone are dropped before the send loop.
            foreach (NetworkConnectionToClient key in Peers.Keys.ToArray()) if (!NetworkServer.connections.Values.Contains(key)) Peers.Remove(key);
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values.ToArray())
            {
                if (conn == null || !conn.isAuthenticated) continue;
                Peer peer = GetPeer(conn);
                if (peer.Acknowledged) continue;
                // After 30 seconds without a correct acknowledgment the client is disconnected and
                // forgotten.
                if (now - peer.Started > 30f) { Plugin.Log.LogError("Client did not confirm host balance within 30 seconds; same Expanded build is required."); conn.Disconnect(); Peers.Remove(conn); continue; }
                // Unacknowledged peers get the snapshot again every 2 seconds.
                if (now - peer.Sent < 2f) continue;
                conn.Send(host); peer.Sent = now;
            }
            return;
        }
        if (NetworkClient.isConnected && NetworkClient.connection != null && NetworkClient.connection.isAuthenticated)
        {
            // A new connection object restarts the client timer and discards any earlier snapshot.
            if (client != NetworkClient.connection) { client = NetworkClient.connection; clientStarted = now; clientSent = -10f; received = false; receivedDigest = null; }
            if (received) return;
            // The client gives up and disconnects when no snapshot arrives within 30 seconds.
            if (now - clientStarted > 30f) { Reject(); return; }
            if (now - clientSent >= 2f) { NetworkClient.Send(new BalanceHello { Schema = Balance.Schema }); clientSent = now; }
        }
    }

    /// <summary>
    /// Called whenever Balance changes: copies charges, cooldown and regeneration from the matching
    /// definition into the data of every loaded Spell, lowers current charges above the new limit
    /// on the server, and reapplies shop prices to every puppet prop.
    /// </summary>
    private static void RefreshRuntime()
    {
        foreach (Spell spell in Resources.FindObjectsOfTypeAll<Spell>())
        {
            if (spell == null || spell.SpellData == null) continue;
            SpellData data = spell.SpellData;
            if (spell is ExtraSpell extra)
            {
                ExtraDefinition definition = extra.Definition;
                data.charges = definition.Charges;
                data.cooldown = definition.Cooldown;
                data.chargeRegenInterval = definition.Regen;
            }
            else
            {
                SpellDefinition definition = SpellCatalog.Find(data.name);
                if (definition == null) continue;
                data.charges = definition.Charges;
                data.cooldown = definition.Cooldown;
                data.chargeRegenInterval = definition.Regen;
            }
            if (NetworkServer.active && spell.CurrentCharges > data.charges)
                spell.SetCurrentCharges(data.charges);
        }
        foreach (NetworkPuppetProp puppet in Resources.FindObjectsOfTypeAll<NetworkPuppetProp>())
            if (puppet != null) ShopEconomy.ApplyPrice(puppet);
    }
}
