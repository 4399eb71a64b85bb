/*
 * Drives the mod's `motor` console command through Play.Type, which runs one line in the game
 * console and returns only what that line printed. The "game" collection shares one running game
 * among all test classes. The constructor calls Play.Reset, so each test starts with no bikes,
 * cheats off and no messages. The first test runs as one sequence, because each count it checks
 * depends on the bikes left by the steps before it.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

[Collection("game")]
public class CommandTests
{
    /// <summary>
    /// Kept for its ConfigFile path, which the reload test edits on disk.
    /// </summary>
    readonly GameFixture m_game;

    public CommandTests(GameFixture game) { m_game = game; Play.Reset(); }

    /// <summary>
    /// Searches the scene each time it is read, so it reflects bikes destroyed since the last
    /// frames ran.
    /// </summary>
    static MotorcycleController[] Bikes => Object.FindObjectsByType<MotorcycleController>(FindObjectsSortMode.None);

    [Fact]
    public void MotorCommandListsGatesSpawnsFuelsRepairsAndRemoves()
    {
        Assert.Contains("Bikes: hel (Hel Cycle), wraith (Wraith Cycle), draugr (Draugr Cycle)", Play.Type("motor list"));
        Assert.Contains("motor hel is a cheat: type devcommands first", Play.Type("motor hel"));
        Assert.Contains("motor removeall is a cheat: type devcommands first", Play.Type("motor removeall"));
        // A refused cheat command spawns nothing.
        Assert.Empty(Bikes);

        Play.Type("devcommands");
        Assert.Contains("Unknown bike. motor <bike>|list", Play.Type("motor"));
        Assert.Contains("Unknown bike. motor <bike>|list", Play.Type("motor nosuchbike"));
        Assert.Contains("Spawned a Hel Cycle", Play.Type("motor hel"));
        MotorcycleController hel = Bikes.Single(b => b.name.StartsWith("HelCycle"));
        // Measured on the ground plane so terrain height cannot change the expected 3.5 m.
        Vector3 flat = hel.transform.position - Play.Player.transform.position;
        flat.y = 0f;
        Assert.Equal(3.5f, flat.magnitude, 2);
        Assert.Contains("Spawned a Wraith Cycle", Play.Type("motor wra"));

        Assert.Contains("motor fuel [percent]", Play.Type("motor fuel x"));
        // Both the Hel and the Wraith Cycle lie within 10 m of the player, hence the count of 2.
        Assert.Contains("Set the tank of 2 bike(s) within 10 m to 40%", Play.Type("motor fuel 40"));
        Assert.Equal(0.4f, hel.Fuel.Fraction, 2);

        BikeHealth health = hel.GetComponent<BikeHealth>();
        hel.GetComponent<WearNTear>().ApplyDamage(100f);
        // Only the Hel Cycle was damaged, yet the reply counts both bikes in range.
        Assert.Contains("Repaired 2 bike(s) within 10 m", Play.Type("motor repair"));
        Assert.Equal(health.Max, health.Health);

        Assert.Contains("Removed 1 bike(s)", Play.Type("motor remove"));
        // Gives the destroy time to take effect before Bikes is searched again.
        Play.Seconds(0.1f);
        Assert.Single(Bikes);
        Assert.Contains("Removed 1 bike(s)", Play.Type("motor removeall"));
        Play.Seconds(0.1f);
        Assert.Empty(Bikes);
    }

    [Fact]
    public void ReloadTakesAnEditedValueIntoTheRunningPlugin()
    {
        BikeDefinition hel = BikeDefinition.Find("hel");
        Assert.Equal(18f, hel.CfgTopSpeed.Value);
        string cfg = File.ReadAllText(m_game.ConfigFile);
        try
        {
            // If the file lacks the exact text "TopSpeed = 18", Replace changes nothing and the
            // next assertion fails.
            File.WriteAllText(m_game.ConfigFile, cfg.Replace("TopSpeed = 18", "TopSpeed = 22"));
            Assert.Contains("Motor settings reloaded", Play.Type("motor reload"));
            Assert.Equal(22f, hel.CfgTopSpeed.Value);
        }
        finally
        {
            // Restores and reloads the original text, so later tests in the shared game see 18
            // again.
            File.WriteAllText(m_game.ConfigFile, cfg);
            Play.Type("motor reload");
        }
    }

    [Fact]
    public void HarnessNeedsItsFlagAndMusicReachesTheSoundtrack()
    {
        // The fixture starts the host with harness turned off, so this refusal is expected.
        Assert.Contains("Harness is only available when the game was started with -motorharness", Play.Type("motor harness hel"));
        // Type joins printed lines with "\n", and the first line is the console's echo of the
        // command.
        Assert.StartsWith("> motor music status\nhost: ", Play.Type("motor music status"));
    }
}
