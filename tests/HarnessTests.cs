/*
 * Drives a copy of the example game, started with -motorharness as a separate process, through
 * files in its harness folder and through its standard input. HarnessProcess starts the process
 * and gathers stdout and stderr into one locked buffer. It polls with WaitFor until the game
 * prints a text or a harness file parses as JSON. Ask removes the old done.json, renames a fully
 * written request into place and waits for the new answer, which Passed checks before returning
 * its log. HarnessStartTests each start their own process to check startup, world repair and
 * reuse, and refusal of a save folder outside the sandbox. HarnessCheckTests share one ready game
 * through the xUnit class fixture, so their requests all run against the same world.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MotorMod.Tests;

/// <summary>A copy of the example started with -motorharness as its own process; requests are
/// dropped into its harness folder by hand, as a person does.</summary>
public class HarnessProcess : IDisposable
{
    /// <summary>
    /// Root of the copied example, either passed in or made by ExampleProcess.Copy, so a test can
    /// prepare files in it before the game starts.
    /// </summary>
    public readonly string Dir;
    /// <summary>
    /// Folder under the copy where the game and the tests exchange ready.json, status.json,
    /// request.json, done.json and the pictures.
    /// </summary>
    public readonly string HarnessDir;
    readonly Process m_process;
    /// <summary>
    /// Appended to by the two output handlers on their own threads and read through Output, so
    /// every access takes its lock.
    /// </summary>
    readonly StringBuilder m_output = new();

    /// <summary>
    /// A null dir means a fresh copy; any extra args follow -motorharness on the command line, e.g.
    /// "-savedir" and a path.
    /// </summary>
    public HarnessProcess(string? dir = null, params string[] args)
    {
        Dir = dir ?? ExampleProcess.Copy();
        HarnessDir = Path.Combine(Dir, "plugins", "MotorMod", "harness");
        m_process = ExampleProcess.Start(Dir, new[] { "-motorharness" }.Concat(args).ToArray());
        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so lines
        // printed at once are not missed; both streams go into the same buffer in the order they
        // arrive.
        m_process.OutputDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.ErrorDataReceived += (_, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_process.BeginOutputReadLine();
        m_process.BeginErrorReadLine();
    }

    /// <summary>
    /// A snapshot taken under the lock, so a test can search it while lines keep arriving.
    /// </summary>
    public string Output { get { lock (m_output) return m_output.ToString(); } }

    public string PathOf(string name) => Path.Combine(HarnessDir, name);

    /// <summary>
    /// Polls every 50 ms and fails the test through Assert.True once the limit passes; the default
    /// 60 s gives about 1200 polls. The message from what() is built on every poll, so it should
    /// stay cheap.
    /// </summary>
    public static void WaitFor(Func<bool> done, Func<string> what, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited in vain for " + what());
            Thread.Sleep(50);
        }
    }

    /// <summary>Waits until the game has printed that text.</summary>
    public void Shows(string text) => WaitFor(() => Output.Contains(text), () => text + " in\n" + Output);

    /// <summary>The harness file once it is there and whole.</summary>
    public JsonElement Read(string name)
    {
        // Filled in by the lambda on the poll that succeeds and returned after WaitFor ends.
        JsonElement json = default;
        WaitFor(() =>
        {
            // A missing file or one still held by the writer throws an IOException, and a
            // half-written one throws a JsonException; both count as not ready yet and are tried
            // again 50 ms later.
            try { json = JsonDocument.Parse(File.ReadAllText(PathOf(name))).RootElement; return true; }
            catch (Exception e) when (e is IOException || e is JsonException) { return false; }
        }, () => name + "\n" + Output);
        return json;
    }

    public JsonElement Ready() => Read("ready.json");

    /// <summary>Writes request.json (whole, by a rename) and returns the done.json it gives.</summary>
    public JsonElement Ask(string request)
    {
        // Without this, Read could return the done.json of the previous request at once;
        // File.Delete does nothing when the file is absent.
        File.Delete(PathOf("done.json"));
        // The request is written under another name and then renamed, so the game never reads it
        // half-written. File.Move throws if request.json is still there, so the game must have
        // taken up the previous request.
        File.WriteAllText(PathOf("request.tmp"), request);
        File.Move(PathOf("request.tmp"), PathOf("request.json"));
        return Read("done.json");
    }

    /// <summary>
    /// Sends one line to the game's standard input, as if it were typed at its console.
    /// </summary>
    public void Type(string line) => m_process.StandardInput.WriteLine(line);

    /// <summary>
    /// True if the process exits within that many seconds.
    /// </summary>
    public bool Ends(int seconds) => m_process.WaitForExit(seconds * 1000);

    /// <summary>Ends the input, and with it the example.</summary>
    public void Dispose()
    {
        // Closing the input ends the example; an IOException from a pipe that is already gone is
        // ignored.
        try { m_process.StandardInput.Close(); } catch (IOException) { }
        // Waits up to 20 s and then kills the process together with its child processes.
        if (!m_process.WaitForExit(20000)) m_process.Kill(true);
    }

    /// <summary>
    /// Reads a JSON array of strings from done.json; this throws if the field is missing.
    /// </summary>
    public static string[] Lines(JsonElement done, string field) => done.GetProperty(field).EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>Asserts a run passed and returns its log.</summary>
    public static string[] Passed(JsonElement done)
    {
        // The message lists the errors, so a failed run shows why it failed. The next assert also
        // fails a run that reports ok alongside errors.
        Assert.True(done.GetProperty("ok").GetBoolean(), string.Join("\n", Lines(done, "errors")));
        Assert.Empty(Lines(done, "errors"));
        return Lines(done, "log");
    }
}

/// <summary>One harness game shared by the checks, which run in turn as its requests.</summary>
public sealed class HarnessGame : HarnessProcess
{
    /// <summary>
    /// Waits for ready.json here, so every check in the fixture starts on a game that has finished
    /// starting.
    /// </summary>
    public HarnessGame() { Ready(); }
}

public class HarnessStartTests
{
    [Fact]
    public void ARequestRunsToDoneJsonAndQuitEndsTheGame()
    {
        using var game = new HarnessProcess();
        JsonElement ready = game.Ready();
        Assert.True(ready.GetProperty("ok").GetBoolean());
        Assert.Equal("Harness", ready.GetProperty("world").GetString());
        // The harness keeps its save inside the harness folder; ready.json reports that path, and
        // the world file and status.json must already exist there.
        string save = Path.Combine(game.HarnessDir, "save");
        Assert.Equal(save, ready.GetProperty("save").GetString());
        Assert.True(File.Exists(Path.Combine(save, "worlds_local", "Harness.fwl")));
        Assert.True(File.Exists(game.PathOf("status.json")));
        game.Shows("Harness ready: player Stranger in world Harness");

        // One bike and one view. The log and the picture name are checked against them: the
        // picture is named bike_view.png.
        JsonElement done = game.Ask("{\"bikes\":[\"hel\"],\"views\":[\"right\"]}");
        // The game removes request.json when it takes the request up.
        Assert.False(File.Exists(game.PathOf("request.json")));
        string[] log = HarnessProcess.Passed(done);
        Assert.Contains("hel: mounted, 1 views", string.Join("\n", log));
        Assert.Equal(new[] { game.PathOf("hel_right.png") }, HarnessProcess.Lines(done, "pictures"));
        Assert.True(File.Exists(game.PathOf("hel_right.png")));
        Assert.True(done.GetProperty("seconds").GetSingle() > 0f);

        // Written in place rather than through Ask, since a quit gets no done.json to wait for;
        // the process must then exit within 30 s.
        File.WriteAllText(game.PathOf("request.json"), "{\"quit\":true}");
        Assert.True(game.Ends(30), "the game did not end at the quit request");
        game.Shows("Harness: quit requested");
    }

    [Fact]
    public void ABrokenHarnessWorldIsReplacedAndAGoodOneReused()
    {
        string dir = ExampleProcess.Copy();
        string fwl = Path.Combine(dir, "plugins", "MotorMod", "harness", "save", "worlds_local", "Harness.fwl");
        Directory.CreateDirectory(Path.GetDirectoryName(fwl)!);
        // A world file with garbage in it, put in place before the first start.
        File.WriteAllText(fwl, "not a world\n");
        // The using block ends the process before the file is read, so the world the game made is
        // on disk.
        using (var game = new HarnessProcess(dir))
        {
            Assert.True(game.Ready().GetProperty("ok").GetBoolean());
            game.Shows("Harness world unusable (Corrupt, Local); creating a fresh one");
        }
        string made = File.ReadAllText(fwl);
        Assert.Contains("seed=motorharness", made);
        using (var game = new HarnessProcess(dir))
        {
            Assert.True(game.Ready().GetProperty("ok").GetBoolean());
            game.Shows("Harness ready");
            Assert.DoesNotContain("unusable", game.Output);
        }
        // The uid line is the same after the second start, which shows that the good world was
        // kept and not made again.
        Assert.Equal(made.Split('\n').First(l => l.StartsWith("uid=")), File.ReadAllText(fwl).Split('\n').First(l => l.StartsWith("uid=")));
    }

    [Fact]
    public void ASaveFolderOutsideTheSandboxIsRefused()
    {
        string dir = ExampleProcess.Copy();
        string mine = Path.Combine(dir, "my saves");
        using var game = new HarnessProcess(dir, "-savedir", mine);
        game.Shows("Harness refused to start");
        Assert.Contains("Harness refused to start: save path is '" + mine + "', expected the sandbox '" + Path.Combine(game.HarnessDir, "save") + "'", game.Output);
        // A request dropped into a game that refused to start must stay untouched.
        File.WriteAllText(game.PathOf("request.json"), "{\"bikes\":[\"none\"]}");
        // Gives the game time in which a working harness would have taken up the request.
        Thread.Sleep(1500);
        // Ends the process before the asserts, so they see the folder as the game left it.
        game.Dispose();
        Assert.True(File.Exists(game.PathOf("request.json")));
        Assert.False(File.Exists(game.PathOf("done.json")));
        // ready.json may be missing; an empty string stands in for it, and either way it must not
        // report ok.
        Assert.DoesNotContain("\"ok\":true", File.Exists(game.PathOf("ready.json")) ? File.ReadAllText(game.PathOf("ready.json")) : "");
        Assert.False(Directory.Exists(mine));
        Assert.False(Directory.Exists(Path.Combine(game.HarnessDir, "save", "worlds_local")));
    }
}

public class HarnessCheckTests : IClassFixture<HarnessGame>
{
    readonly HarnessGame m_game;

    public HarnessCheckTests(HarnessGame game) { m_game = game; }

    /// <summary>
    /// A request with no bike rides and one named check run on hel, e.g. Check("fuel") gives
    /// {"bikes":["none"],"fuel":"hel"}.
    /// </summary>
    static string Check(string name) => "{\"bikes\":[\"none\"],\"" + name + "\":\"hel\"}";

    [Fact]
    public void AMalformedRequestIsAnsweredAndTheNextOneRuns()
    {
        // Truncated JSON: the game must still answer, remove the request and report exactly one
        // error that starts with "bad request.json: ".
        JsonElement done = m_game.Ask("{\"bikes\":[\"none\"");
        Assert.False(File.Exists(m_game.PathOf("request.json")));
        Assert.False(done.GetProperty("ok").GetBoolean());
        Assert.StartsWith("bad request.json: ", Assert.Single(HarnessProcess.Lines(done, "errors")));
        // A good request afterwards passes, so the bad one did not stop the harness.
        HarnessProcess.Passed(m_game.Ask("{\"bikes\":[\"none\"]}"));
    }

    [Fact]
    public void MotorHarnessStartsARunForThatBike()
    {
        // The run is started from the console, not through Ask, so the old done.json is removed
        // here so that Read waits for the new one.
        File.Delete(m_game.PathOf("done.json"));
        m_game.Type("motor harness hel");
        m_game.Shows("Harness run started: hel");
        JsonElement done = m_game.Read("done.json");
        HarnessProcess.Passed(done);
        // Without a views field the run takes all six views, in this order.
        Assert.Equal(new[] { "right", "left", "front34", "rear34", "top", "front" }.Select(v => m_game.PathOf("hel_" + v + ".png")),
            HarnessProcess.Lines(done, "pictures"));
    }

    [Fact]
    public void FuelCheckPasses()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask(Check("fuel"))));
        Assert.Contains("fuel: Hel Cycle built with 0 m", log);
        Assert.Contains("fuel: burn per metre driven", log);
    }

    [Fact]
    public void FuelCheckPassesWhenTwoCoresFillTheTank()
    {
        string dir = ExampleProcess.Copy();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // A config file written before the game starts, setting the Fuel section's TankKm to 2;
        // this needs its own process, because the shared game has already read its config.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", MotorModPlugin.PluginGuid + ".cfg"), "[Fuel]\nTankKm = 2\n");
        using var game = new HarnessProcess(dir);
        game.Ready();
        string log = string.Join("\n", HarnessProcess.Passed(game.Ask(Check("fuel"))));
        Assert.Contains("fuel: Shift+E with 2 SurtlingCore in the bag: 2000 m, 0 left", log);
    }

    [Fact]
    public void AStageIsKeptWhenAnotherBiomeHasNoSpot()
    {
        // Meadows passes and reports a stage. A Mountain request that finds no spot fails, and the
        // next Meadows request must report the same stage as the first.
        JsonElement meadows = m_game.Ask("{\"bikes\":[\"none\"],\"biome\":\"Meadows\"}");
        HarnessProcess.Passed(meadows);
        JsonElement mountain = m_game.Ask("{\"bikes\":[\"none\"],\"biome\":\"Mountain\"}");
        Assert.Contains("no flat Mountain spot with a clear lane found", HarnessProcess.Lines(mountain, "errors"));
        JsonElement again = m_game.Ask("{\"bikes\":[\"none\"],\"biome\":\"Meadows\"}");
        HarnessProcess.Passed(again);
        Assert.Equal(meadows.GetProperty("stage").GetString(), again.GetProperty("stage").GetString());
    }

    [Fact]
    public void RamCheckCountsTheKillingHit()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask("{\"bikes\":[\"hel\"],\"views\":[\"right\"],\"ram\":\"Boar\"}")));
        // The regex accepts any text between the hit count and the health change.
        Assert.Matches("hel: ram 2, Boar 16 m down the lane at full throttle: 1 hits .*health 10 -> dead", log);
    }

    [Fact]
    public void WaterCheckFindsTheSeaAndRidesOnIt()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask("{\"bikes\":[\"hel\"],\"water\":true,\"ride\":3}")));
        // The water position and distance vary, so only their shape is matched.
        Assert.Matches("water found [-0-9. ]+, [0-9]+ m away", log);
        Assert.Contains("hel: ride 3.0 s at 50 fps, speed 18.0 m/s", log);
    }

    [Fact]
    public void WallCheckDamagesTheWallAndTheBike()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask("{\"bikes\":[\"hel\"],\"wall\":\"woodwall\"}")));
        // Groups 1 and 2 capture the wall's and the bike's health after the hit; both must have
        // dropped below their starting 400 and 3000.
        Match hit = Regex.Match(log, "hel: wall, woodwall \\(400 health\\) 22 m ahead at full throttle: hit at [0-9.]+ m/s; wall 400 -> ([0-9]+); bike 3000 -> ([0-9]+)");
        Assert.True(hit.Success, log);
        Assert.True(int.Parse(hit.Groups[1].Value) < 400 && int.Parse(hit.Groups[2].Value) < 3000, hit.Value);
    }

    [Fact]
    public void BoostedWallCrashGivesBackTheRecipe()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask("{\"bikes\":[\"hel\"],\"wall\":\"woodwall\",\"boost\":true}")));
        Assert.Contains("113 items (recipe 113) loose", log);
    }

    [Fact]
    public void RefundCheckPasses()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask(Check("refund"))));
        Assert.Contains("refund: Hel Cycle console-spawned, smashed: broke", log);
        Assert.Contains("refund: hammer allowed on a parked bike True, on a ridden one False", log);
    }

    [Fact]
    public void StorageCheckPasses()
    {
        string log = string.Join("\n", HarnessProcess.Passed(m_game.Ask(Check("storage"))));
        Assert.Contains("storage: E on the bags: open True", log);
        Assert.Contains("storage: broken with 7 wood in the bags: 1 wreck bag(s), 7 wood in them", log);
    }

    [Fact]
    public void ConditionCheckPasses()
    {
        JsonElement done = m_game.Ask(Check("condition"));
        string log = string.Join("\n", HarnessProcess.Passed(done));
        Assert.Contains("condition: at 20%: state Wrecked, tint 0.45", log);
        Assert.Contains("condition: repaired: state Fresh, tint 1.00", log);
        // The condition check leaves three pictures, and each path it lists must exist.
        Assert.All(HarnessProcess.Lines(done, "pictures"), p => Assert.True(File.Exists(p)));
        Assert.Equal(3, HarnessProcess.Lines(done, "pictures").Length);
    }
}
