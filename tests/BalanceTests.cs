/*
 * CfgFile reads and rewrites the plugin's .cfg text the way a player would, and BalanceTests pairs
 * it with Restart to check how balance settings load, correct themselves and stay stored. The
 * later tests drive local clients through LocalNetwork. They check that a client takes the host's
 * values, and that clients sending a foreign schema, a wrong digest or no acknowledgement are
 * dropped from NetworkServer.connections. They also check that forged snapshots are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

/// <summary>The .cfg file as the player edits it: `Key = value` lines under `[Section]` headers.</summary>
static class CfgFile
{
    /// <summary>
    /// Lines are trimmed first. A line starting with "[" becomes the current section, with every
    /// leading and trailing bracket removed. Lines before any header fall under section "". A key
    /// that appears again in the same section keeps its last value. For example, "[Portal]"
    /// followed by "Duration = 30" gives (("Portal", "Duration"), "30").
    /// </summary>
    internal static Dictionary<(string, string), string> Read(string path)
    {
        var values = new Dictionary<(string, string), string>();
        string section = "";
        foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            if (line.StartsWith("[")) section = line.Trim('[', ']');
            else if (!line.StartsWith("#") && line.Contains(" = ")) values[(section, line.Substring(0, line.IndexOf(" = ")))] = line.Substring(line.IndexOf(" = ") + 3);
        return values;
    }

    /// <summary>Sets each `section/key` to its value, appending a line under a new header where the file lacks it.</summary>
    internal static void Edit(string path, params (string section, string key, string value)[] edits)
    {
        var lines = File.ReadAllLines(path).ToList();
        foreach (var (section, key, value) in edits)
        {
            string current = "";
            // The lambda assigns current as a side effect while FindIndex walks the lines in
            // order, so current always holds the last header passed. A line matches only inside
            // the wanted section and only when its key is followed directly by " = ". Lines are
            // not trimmed here, unlike in Read.
            int at = lines.FindIndex(l => (current = l.StartsWith("[") ? l.Trim('[', ']') : current) == section && l.StartsWith(key + " = "));
            // If no line matches, a new header block is appended, even when the section already
            // exists. The key then lands in a second block of that section, which Read still maps
            // under the same section name.
            if (at >= 0) lines[at] = key + " = " + value;
            else lines.AddRange(new[] { "", "[" + section + "]", key + " = " + value });
        }
        File.WriteAllLines(path, lines);
    }
}

public class BalanceTests : PluginTest
{
    [Fact]
    public void EveryParameterIsBoundAndEditsSurviveARestartInRangeAndMigratedOnce()
    {
        var file = CfgFile.Read(ConfigPath);
        // Values are parsed with the invariant culture so that decimals such as 0.15 read the same
        // on any machine locale.
        foreach (BalanceParameter p in Balance.Ordered)
            Assert.Equal(p.Default, double.Parse(file[(p.Section, p.Key)], System.Globalization.CultureInfo.InvariantCulture));

        // The asserts below expect these results: Duration 45 is kept, HpPerLevel 500 ends as 100,
        // and raising VanillaMinimumPrice to 300 lifts VanillaMaximumPrice to 300. ExitClearance
        // NaN ends as 0.15, AcceptanceAtPrice120 0.9 ends as 0.6, and all six face weights at 0
        // leave Face6Weight at 1. CastRange 20, with the migration marker at 0, becomes 30.
        CfgFile.Edit(ConfigPath, ("Portal", "Duration", "45"), ("UpgradeHealth", "HpPerLevel", "500"), ("Shop", "VanillaMinimumPrice", "300"),
            ("Portal", "CastRange", "20"), ("Configuration", "RealityRangeMigration", "0"), ("Portal", "ExitClearance", "NaN"), ("WandLoot", "AcceptanceAtPrice120", "0.9"),
            ("Multiply", "Face1Weight", "0"), ("Multiply", "Face2Weight", "0"), ("Multiply", "Face3Weight", "0"), ("Multiply", "Face4Weight", "0"), ("Multiply", "Face5Weight", "0"), ("Multiply", "Face6Weight", "0"));
        Restart();
        file = CfgFile.Read(ConfigPath);
        Assert.Equal((45d, "45"), (Balance.D("Portal", "Duration"), file[("Portal", "Duration")]));
        // The file value is checked as well as Balance, so a corrected value must also be written
        // back to the .cfg.
        Assert.Equal((100, "100"), (Balance.I("UpgradeHealth", "HpPerLevel"), file[("UpgradeHealth", "HpPerLevel")]));
        Assert.Equal((300, "300"), (Balance.I("Shop", "VanillaMaximumPrice"), file[("Shop", "VanillaMaximumPrice")]));
        Assert.Contains(Log, l => l.Contains("Adjusted incompatible balance setting: Shop/VanillaMaximumPrice"));
        Assert.Equal((0.15, 0.6, 1d), (Balance.D("Portal", "ExitClearance"), Balance.D("WandLoot", "AcceptanceAtPrice120"), Balance.D("Multiply", "Face6Weight")));
        // The migration marker goes from 0 to 1 when CastRange is rewritten.
        Assert.Equal((30d, "30", "1"), (Balance.D("Portal", "CastRange"), file[("Portal", "CastRange")], file[("Configuration", "RealityRangeMigration")]));

        // With the marker now 1, the same edit to 20 is kept after a restart, so the migration
        // runs once only.
        CfgFile.Edit(ConfigPath, ("Portal", "CastRange", "20"));
        Restart();
        Assert.Equal(20d, Balance.D("Portal", "CastRange"));
    }

    /// <summary>
    /// Frames run inside the client's Use scope, so the messages and handlers of those frames act
    /// as that client.
    /// </summary>
    static void PlayAs(LocalClient client, float seconds) { using (client.Use()) Frames(seconds); }

    [Fact]
    public void AClientTakesTheHostBalanceThroughHelloSnapshotAndAck()
    {
        // The Vacuum spell is taken as the ExtraSpell found on a new Wand_Wind object. Its
        // SpellData.charges is checked against whichever balance is active.
        Spell vacuum = new GameObject("Wand_Wind", typeof(VoiceSpell), typeof(NetworkIdentity)).GetComponentInChildren<ExtraSpell>();
        // The client's local Charges is set to 5 so that it differs from the host value of 2
        // expected after sync.
        Balance.Ordered.Find(p => p.Id == "Vacuum/Charges").Local = 5;
        LocalClient client = LocalNetwork.AddClient();
        // UseLocal inside the client scope applies the local 5 before any host data arrives, as
        // the next assert checks.
        using (client.Use()) Balance.UseLocal();
        Assert.Equal(5, vacuum.SpellData.charges);
        PlayAs(client, 0.1f);
        Assert.True(Balance.Remote);
        // After 0.1 seconds of client frames, both the Balance value and the spell's charges show
        // the host's 2, not the local 5.
        Assert.Equal((2, 2), (Balance.I("Vacuum", "Charges"), vacuum.SpellData.charges));
        // The server side reports this connection ready only after the hello, snapshot and
        // acknowledgement round has completed.
        Assert.True(BalanceSync.ClientReady(client.ServerConnection));
        Assert.Contains(Log, l => l.Contains("Host balance synchronized"));

        LocalClient other = LocalNetwork.AddClient();
        // A hello carrying a schema other than this build's must end with the server dropping that
        // connection once the queued messages are flushed.
        using (other.Use()) NetworkClient.Send(new BalanceHello { Schema = "another build" });
        LocalNetwork.Flush();
        Assert.DoesNotContain(other.ServerConnection, NetworkServer.connections.Values);
    }

    [Fact]
    public void ClientsThatDoNotConfirmTheHostBalanceAreDisconnected()
    {
        LocalClient wrong = LocalNetwork.AddClient();
        // An acknowledgement with a digest that does not match the host balance gets the client
        // disconnected on flush.
        using (wrong.Use()) NetworkClient.Send(new BalanceAck { Digest = "another balance" });
        LocalNetwork.Flush();
        Assert.DoesNotContain(wrong.ServerConnection, NetworkServer.connections.Values);

        LocalClient client = LocalNetwork.AddClient();
        // The snapshot handler is replaced with one that does nothing, so this client never sends
        // an acknowledgement.
        using (client.Use()) NetworkClient.RegisterHandler<BalanceSnapshot>(_ => { });
        // At 29 seconds the client is still connected; after 30.5 seconds in total it must be
        // gone, which brackets the 30-second limit named in the log line.
        Frames(29f);
        Assert.Contains(client.ServerConnection, NetworkServer.connections.Values);
        Frames(1.5f);
        Assert.DoesNotContain(client.ServerConnection, NetworkServer.connections.Values);
        Assert.Contains(Log, l => l.Contains("did not confirm host balance within 30 seconds"));
    }

    [Fact]
    public void AClientRefusesAHostSnapshotThatItsBuildWouldNotProduce()
    {
        // The host's snapshot is copied and one parameter is overwritten at its index in
        // Balance.Ordered.
        double[] With(string id, double value) { double[] v = Balance.Snapshot(); v[Balance.Ordered.FindIndex(p => p.Id == id)] = value; return v; }
        // The digest is computed over the values and items actually sent, so each case below is
        // wrong in only the way it names.
        BalanceSnapshot Snapshot(double[] values, string schema = null, ItemPriceRecord[] items = null) =>
            new() { Schema = schema ?? Balance.Schema, Values = values, Items = items ?? [], Digest = BalanceSync.Digest(values, items ?? []) };
        LocalClient Send(params BalanceSnapshot[] snapshots)
        {
            LocalClient client = LocalNetwork.AddClient();
            // ServerConnection.Send goes from the server side to this client, so each snapshot
            // arrives as if the host had sent it.
            foreach (BalanceSnapshot snapshot in snapshots) client.ServerConnection.Send(snapshot);
            LocalNetwork.Flush();
            return client;
        }
        // The six cases are: a foreign schema, a tampered digest, Duration 901,
        // VanillaMaximumPrice 10, item records with asset 2 listed before asset 1, and a second
        // snapshot with Duration 45 after a valid one.
        var refused = new[]
        {
            Send(Snapshot(Balance.Snapshot(), schema: "another build")), Send(Snapshot(Balance.Snapshot()) with { Digest = "tampered" }),
            Send(Snapshot(With("Portal/Duration", 901))), Send(Snapshot(With("Shop/VanillaMaximumPrice", 10))),
            Send(Snapshot(Balance.Snapshot(), items: [new() { Asset = 2, Purchase = 1 }, new() { Asset = 1, Purchase = 1 }])),
            Send(Snapshot(Balance.Snapshot()), Snapshot(With("Portal/Duration", 45))),
        };
        foreach (LocalClient client in refused) Assert.DoesNotContain(client.ServerConnection, NetworkServer.connections.Values);
        Assert.True(Balance.Remote);
        // Duration stays at 30, so neither 901 nor the 45 of the second snapshot took effect.
        Assert.Equal(30d, Balance.D("Portal", "Duration"));
    }

    [Fact]
    public void AnExactItemPriceFromTheHostConfigReachesTheClient()
    {
        // The section name carries the asset id as eight hex digits, the same id the test passes
        // as 0x3E9.
        CfgFile.Edit(ConfigPath, ("ItemPrices.000003E9", "PurchasePrice", "321"), ("ItemPrices.000003E9", "SellPrice", "12"));
        Restart();
        var fire = Resources.FindObjectsOfTypeAll<NetworkPuppetProp>().First(p => p.name == "Wand_Fire");
        LocalClient client = LocalNetwork.AddClient();
        using (client.Use())
        {
            // The client changes its own PurchasePrice to 5 and reapplies it. The assert below
            // confirms that this local value is in force before any sync.
            Chainloader.PluginInfos["com.yapyapexpanded.mod"].Instance.Config["ItemPrices.000003E9", "PurchasePrice"].BoxedValue = 5;
            ItemPriceSettings.UseLocal();
            Balance.UseLocal();
            Assert.Equal((5, 5), (ItemPriceSettings.Price(0x3E9, false, 0), fire.purchasePrice));
        }
        PlayAs(client, 0.1f);
        // After sync the client shows the host's purchase price 321 and sell price 12, and the
        // prop's purchasePrice follows the 321.
        Assert.Equal((321, 12, 321), (ItemPriceSettings.Price(0x3E9, false, 0), ItemPriceSettings.Price(0x3E9, true, 0), fire.purchasePrice));
    }
}
