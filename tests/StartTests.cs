/*
 * Checks plugin startup in two ways: StartTests inspects the log, the Hammer's piece table and the
 * written config file through a shared GameFixture, while StartProcessTests runs a copied install
 * as a separate process and checks its console output.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

/// <summary>
/// Tests in the "game" collection share one GameFixture, which xUnit passes to the constructor, and
/// do not run in parallel with each other.
/// </summary>
[Collection("game")]
public class StartTests
{
    readonly GameFixture m_game;

    public StartTests(GameFixture game) { m_game = game; }

    [Fact]
    public void StartRegistersThreeBikesAsHammerPiecesWithTheirConfig()
    {
        string log = string.Join("\n", Logger.Lines);
        Assert.Contains("hel: hel_win -> loaded", log);
        Assert.Contains("saddlebag: saddlebag_win -> loaded", log);
        Assert.Contains("Registered Hel Cycle (HelCycle) as a hammer piece", log);
        Assert.Contains("Registered Wraith Cycle (WraithCycle) as a hammer piece", log);
        Assert.Contains("Registered Draugr Cycle (DraugrCycle) as a hammer piece", log);
        Assert.Contains("MotorMod 0.8.0 loaded with 3 bikes", log);

        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        foreach (string name in new[] { "HelCycle", "WraithCycle", "DraugrCycle" })
            Assert.Contains(hammer.m_pieces, p => p.name == name);
        // The resource item names on the WraithCycle piece show which recipe it received.
        string[] wraith = hammer.m_pieces.First(p => p.name == "WraithCycle").GetComponent<Piece>().m_resources
            .Select(r => r.m_resItem.name).ToArray();
        Assert.Contains("TrophyWraith", wraith);
        Assert.DoesNotContain("TrophySkeleton", wraith);

        // The config file must contain every global section and one section per bike.
        string cfg = File.ReadAllText(m_game.ConfigFile);
        foreach (string section in new[] { "Ride", "Debug", "Sound", "Headlight", "Durability", "Water", "Trails", "Fuel",
                     "FlamingSkull", "Wheelie", "Rider", "Soundtrack", "hel", "wraith", "draugr" })
            Assert.Contains("[" + section + "]", cfg);
    }
}

public class StartProcessTests
{
    [Fact]
    public void NoMotorModKeepsThePluginIdle()
    {
        // The "motor list" command runs too, so the missing "Bikes:" text shows the command
        // printed no bike list.
        string output = ExampleProcess.Run(ExampleProcess.Copy(), new[] { "-nomotormod" }, "motor list");
        Assert.Contains("-nomotormod given: MotorMod stays idle this session", output);
        Assert.DoesNotContain("as a hammer piece", output);
        Assert.DoesNotContain("Bikes:", output);
    }

    [Fact]
    public void AMissingBundleLeavesThatBikeOut()
    {
        // A fresh copy per run keeps the deleted file from affecting other tests.
        string dir = ExampleProcess.Copy();
        File.Delete(Path.Combine(dir, "plugins", "MotorMod", "bundles", "hel_win"));
        string output = ExampleProcess.Run(dir, new string[0]);
        Assert.Contains("hel: no bundle file found", output);
        // Only hel's bundle file is deleted, yet the test expects no bike registered and a count
        // of 0.
        Assert.DoesNotContain("as a hammer piece", output);
        Assert.Contains("MotorMod 0.8.0 loaded with 0 bikes", output);
    }
}
