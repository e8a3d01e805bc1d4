/*
 * Adds custom Mirror messages for the mod's shop, voting and world-effect systems, and hooks
 * Mirror's handler registration and spawn handling. Clients send ReleaseRequest; the server's
 * Receive checks readiness, throttles, validates the merchant, then dispatches to voting, opening
 * or purchase. The server answers with ReleaseEvent, whose Kind picks the client subsystem in
 * ReceiveEvent. On the server, Update broadcasts each player's ReleasePlayerState and every
 * subsystem snapshot every 0.75 seconds. Clients cache those states in Players.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal sealed class ReleaseNetwork : MonoBehaviour
{
    /// <summary>
    /// Client-side cache of the latest accepted state per Pawn value. It is cleared when client
    /// handlers are registered again and when neither server nor client is active.
    /// </summary>
    internal static readonly Dictionary<uint, ReleasePlayerState> Players = new();
    /// <summary>
    /// Text of the most recent Kind 0 event received.
    /// </summary>
    internal static string Status = "";
    /// <summary>
    /// NetworkTime of the last throttled request accepted from each connection id. It is cleared
    /// whenever server handlers are registered.
    /// </summary>
    private static readonly Dictionary<int, double> LastRequestTimes = new();
    /// <summary>
    /// The codecs are set first so the messages can be serialized. The postfixes run after Mirror's
    /// own RegisterMessageHandlers, so the custom handlers are added again on every registration.
    /// The OnSpawn prefix registers helper assets before Mirror processes the spawn message.
    /// </summary>
    internal static void Install(Harmony h)
    {
        InstallCodecs();
        h.Patch(AccessTools.Method(typeof(NetworkServer), "RegisterMessageHandlers"),
            postfix: new HarmonyMethod(typeof(ReleaseNetwork), nameof(Server)));
        h.Patch(AccessTools.Method(typeof(NetworkClient), "RegisterMessageHandlers"),
            postfix: new HarmonyMethod(typeof(ReleaseNetwork), nameof(Client)));
        h.Patch(AccessTools.Method(typeof(NetworkClient), "OnSpawn"),
            prefix: new HarmonyMethod(typeof(ReleaseNetwork), nameof(BeforeSpawn)));
    }

    /// <summary>
    /// Each reader must read the same types in the same order as its writer writes them. Changing
    /// only one side desynchronizes every field after the change.
    /// </summary>
    internal static void InstallCodecs()
    {
        Writer<ReleaseRequest>.write = (w, m) =>
        {
            w.WriteUInt(m.Merchant);
            w.WriteUInt(m.Target);
            w.WriteInt(m.Action);
            w.WriteInt(m.Value);
            w.WriteInt(m.Expected);
        };
        Reader<ReleaseRequest>.read = r => new ReleaseRequest
        {
            Merchant = r.ReadUInt(), Target = r.ReadUInt(), Action = r.ReadInt(),
            Value = r.ReadInt(), Expected = r.ReadInt()
        };
        Writer<ReleasePlayerState>.write = (w, m) =>
        {
            w.WriteUInt(m.Pawn);
            w.WriteInt(m.Class);
            w.WriteInt(m.Paid);
            w.WriteInt(m.Stamina);
            w.WriteInt(m.ShieldLevel);
            w.WriteFloat(m.Shield);
        };
        Reader<ReleasePlayerState>.read = r => new ReleasePlayerState
        {
            Pawn = r.ReadUInt(), Class = r.ReadInt(), Paid = r.ReadInt(),
            Stamina = r.ReadInt(), ShieldLevel = r.ReadInt(), Shield = r.ReadFloat()
        };
        Writer<ReleaseEvent>.write = (w, m) =>
        {
            w.WriteInt(m.Kind);
            w.WriteInt(m.A);
            w.WriteInt(m.B);
            w.WriteUInt(m.Owner);
            w.WriteUInt(m.Target);
            w.WriteUInt(m.Other);
            w.WriteVector3(m.Position);
            w.WriteVector3(m.Velocity);
            w.WriteQuaternion(m.Rotation);
            w.WriteDouble(m.Until);
            // A null Text goes over the wire as an empty string, so receivers never read null.
            w.WriteString(m.Text ?? "");
        };
        Reader<ReleaseEvent>.read = r => new ReleaseEvent
        {
            Kind = r.ReadInt(), A = r.ReadInt(), B = r.ReadInt(),
            Owner = r.ReadUInt(), Target = r.ReadUInt(), Other = r.ReadUInt(),
            Position = r.ReadVector3(), Velocity = r.ReadVector3(),
            Rotation = r.ReadQuaternion(), Until = r.ReadDouble(), Text = r.ReadString()
        };
    }

    /// <summary>
    /// Clearing the table keeps timestamps from an earlier session from throttling connections that
    /// reuse an id.
    /// </summary>
    private static void Server()
    {
        LastRequestTimes.Clear();
        NetworkServer.RegisterHandler<ReleaseRequest>(Receive);
    }

    private static void Client()
    {
        NetworkWandRegistry.ResetClientRegistration();
        TransformationSystem.ResetClientRegistration();
        Players.Clear();
        // States with Class or Stamina outside 0–4, or ShieldLevel outside 0–3, are dropped. A
        // valid state replaces the earlier entry for the same Pawn.
        NetworkClient.RegisterHandler<ReleasePlayerState>(m =>
        {
            if (m.Class is >= 0 and <= 4 && m.Stamina is >= 0 and <= 4 && m.ShieldLevel is >= 0 and <= 3)
                Players[m.Pawn] = m;
        });
        NetworkClient.RegisterHandler<ReleaseEvent>(ReceiveEvent);
    }

    /// <summary>
    /// __0 binds by position to OnSpawn's first argument.
    /// </summary>
    private static void BeforeSpawn(SpawnMessage __0)
    {
        if (NetworkWandRegistry.IsOurAssetId(__0.assetId))
            NetworkWandRegistry.UpdateRegistrationState();
        if (TransformationSystem.IsHelperAsset(__0.assetId))
            TransformationSystem.RegisterClientAssets();
    }

    /// <summary>
    /// Does nothing when no server is running, so calling it on a pure client sends nothing.
    /// </summary>
    internal static void Send(ReleaseEvent message)
    {
        if (NetworkServer.active)
            NetworkServer.SendToAll(message);
    }

    /// <summary>
    /// A Kind 0 event carries a status key in Text. A null connection is ignored.
    /// </summary>
    internal static void Reply(NetworkConnectionToClient connection, string key)
    {
        connection?.Send(new ReleaseEvent { Kind = 0, Text = key });
    }

    /// <summary>
    /// Kinds 1–9 route to their subsystems, and any other Kind is ignored. Kind 0 stores the key,
    /// and "release.open" also opens the confirmed UI. Kind 9 shows its popup only when A is
    /// positive and a GameManager exists.
    /// </summary>
    private static void ReceiveEvent(ReleaseEvent message)
    {
        if (message.Kind == 0)
        {
            Status = message.Text;
            if (message.Text == "release.open")
                ExpandedUI.OpenConfirmed();
        }
        else if (message.Kind == 1)
        {
            WandModifierSystem.Receive(message);
        }
        else if (message.Kind == 2)
        {
            PurchaseVotingSystem.Receive(message);
        }
        else if (message.Kind == 3)
        {
            AnchorSystem.Receive(message);
        }
        else if (message.Kind == ReleaseKind.PortalPair)
        {
            PortalSystem.Receive(message);
        }
        else if (message.Kind == 5)
        {
            LocalGravitySystem.Receive(message);
        }
        else if (message.Kind == 6)
        {
            NightModifierSystem.Receive(message);
        }
        else if (message.Kind == 7)
        {
            TransformationSystem.Receive(message);
        }
        else if (message.Kind == 8)
        {
            SpellRuntime.Receive(message);
        }
        else if (message.Kind == 9 && message.A > 0 && GameManager.Instance != null)
        {
            ScaleBoostScore.ExactPopup(message.Position, message.A);
        }
    }

    /// <summary>
    /// The checks run in order. Unready connections are dropped first. PortalPass skips the
    /// throttle. Within 0.12 s of the last accepted request, anything else is dropped without
    /// updating the time: after an accepted request at 10.00, one at 10.05 is ignored and one at
    /// 10.15 is accepted. Action 20 votes yes only when Value is 1. Every other action needs a
    /// valid merchant. Action 0 only confirms opening, and the rest become purchases.
    /// </summary>
    private static void Receive(NetworkConnectionToClient c, ReleaseRequest r)
    {
        if (c?.identity == null || !BalanceSync.ClientReady(c))
            return;
        if (r.Action == ReleaseAction.PortalPass)
        {
            PortalSystem.RequestPass(c, r);
            return;
        }
        if (LastRequestTimes.TryGetValue(c.connectionId, out double last) && NetworkTime.time - last < 0.12)
            return;
        LastRequestTimes[c.connectionId] = NetworkTime.time;
        if (r.Action == 20)
        {
            PurchaseVotingSystem.Vote(c, r.Target, r.Value == 1);
            return;
        }
        Pawn p = c.identity.GetComponent<Pawn>();
        if (!CharacterUpgrades.MerchantValid(p, r.Merchant, out _))
        {
            Reply(c, "error.merchant");
            return;
        }
        if (r.Action == 0)
        {
            Reply(c, "release.open");
            return;
        }
        PlayerProgression.Purchase(c, r);
    }

    /// <summary>
    /// On clients this only empties Players once the client stops. On the server it runs at most
    /// every 0.75 s: a pass at 3.00 sets the next pass for 3.75. Connections without a Pawn are
    /// skipped.
    /// </summary>
    private void Update()
    {
        if (!NetworkServer.active)
        {
            if (!NetworkClient.active)
                Players.Clear();
            return;
        }
        if (NetworkTime.time < nextState)
            return;
        nextState = NetworkTime.time + 0.75;
        foreach (NetworkConnectionToClient c in NetworkServer.connections.Values)
        {
            Pawn p = c?.identity?.GetComponent<Pawn>();
            if (p == null)
                continue;
            NetworkServer.SendToAll(PlayerProgression.State(p));
            PlayerProgression.Apply(p);
        }
        WandModifierSystem.Snapshot();
        AnchorSystem.Snapshot();
        PortalSystem.Snapshot();
        LocalGravitySystem.Snapshot();
        NightModifierSystem.Snapshot();
        TransformationSystem.Snapshot();
        SpellRuntime.Snapshot();
    }
    private double nextState;
}
