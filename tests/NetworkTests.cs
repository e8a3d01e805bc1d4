/*
 * Checks the ReleaseNetwork messaging on a host with a second client joined. A client request
 * reaches the host and sets the status. Each kind of ReleaseEvent sent from the host changes the
 * state its receiver keeps. The host also sends player state on a fixed period, which the test
 * measures in frames.
 */
using System;
using HarmonyLib;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class NetworkTests : PluginTest
{
    [Fact]
    public void RequestsReachTheHostEventsReachTheirReceiversAndPlayerStateGoesOutEvery075Seconds()
    {
        var (client, pawn) = Join();
        ReleaseNetwork.Status = ""; // as in a freshly started game
        // The request names no merchant, so the host answers with the merchant error.
        using (client.Use()) NetworkClient.Send(new ReleaseRequest { Action = 0 });
        LocalNetwork.Flush();
        Assert.Equal("error.merchant", ReleaseNetwork.Status);

        var crate = new GameObject("Crate", typeof(NetworkIdentity), typeof(BoxCollider));
        NetworkServer.Spawn(crate);
        var ui = new GameObject("UI");
        var popUp = ui.AddComponent<UIPopUp>();
        ui.AddComponent<UIGame>();
        ui.AddComponent<UIManager>();
        uint id = pawn.netId, prop = crate.GetComponent<NetworkIdentity>().netId;
        double until = NetworkTime.time + 60;
        var events = new (ReleaseEvent message, Func<bool> received)[]
        {
            (new() { Kind = 0, Text = "release.test" }, () => ReleaseNetwork.Status == "release.test"),
            (new() { Kind = 1, Target = prop, A = 3, B = 100 }, () => WandModifierSystem.Records.ContainsKey(prop)),
            (new() { Kind = 2, Target = 7, Until = until }, () => PurchaseVotingSystem.Visible.ContainsKey(7)),
            (new() { Kind = 3, Owner = id, Until = until, Rotation = Quaternion.identity }, () => AnchorSystem.Active(id)),
            (new() { Kind = 4, Owner = id, Position = new Vector3(0, 1, 5), Rotation = Quaternion.identity, Velocity = Vector3.one, Until = until }, () => GameObject.Find("RealityPortal_" + id + ":0") != null),
            (new() { Kind = 5, Target = id, Until = until }, () => LocalGravitySystem.IsInverted(pawn)),
            (new() { Kind = 6, A = 3, Until = until }, () => NightModifierSystem.Active == 3),
            (new() { Kind = 7, Target = prop, Until = until }, () => !crate.GetComponent<BoxCollider>().enabled),
            (new() { Kind = 8, A = (int)SpellEffect.Speed, Target = id, Until = until, Rotation = Quaternion.identity }, () => SpellRuntime.State(SpellEffect.Speed, id).Until > 0),
            (new() { Kind = 9, A = 250, Position = Vector3.one }, () => (int)AccessTools.Field(typeof(UIPopUp), "shownPoints").GetValue(popUp) == 250),
        };
        // Each receiver is checked false before its event and true after it, so a change left by
        // an earlier event cannot pass the test.
        foreach (var (message, received) in events)
        {
            Assert.False(received(), "before kind " + message.Kind);
            ReleaseNetwork.Send(message);
            LocalNetwork.Flush();
            Assert.True(received(), "kind " + message.Kind);
        }

        // Clears the received states and counts frames until this pawn's state comes again, giving
        // up after 120.
        int FramesToState()
        {
            ReleaseNetwork.Players.Clear();
            int frames = 0;
            for (; !ReleaseNetwork.Players.ContainsKey(id) && frames < 120; frames++) StandInEngine.PlayFrame();
            return frames;
        }
        // The first count only lines up with the send cycle, since the state has just gone out
        // when it returns. The second count then spans one full period: 0.75 s at 60 frames a
        // second is 45 frames.
        FramesToState();
        Assert.InRange(FramesToState(), 44, 46);
    }
}
