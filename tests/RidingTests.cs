/*
 * Tests riding the "hel" bike through the game's simulated keys and frame loop. Each test resets
 * play state, spawns a bike at the player, mounts it with E, then holds keys through ZInput while
 * Play.Seconds or EngineLoop advance time. It reads speed, pitch and heading from the controller
 * and the values published on its ZDO. Config entries on Hel and MotorModPlugin are changed for
 * one case and restored in finally blocks, because every test in the "game" collection shares one
 * game and a leaked value would carry into the next test.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

/// <summary>Riding a bike spawned from its registered prefab, with the player's own keys.</summary>
[Collection("game")]
public class RidingTests
{
    /// <summary>
    /// Looked up once for the class; the tests write its Cfg entries and expect the spawned bike to
    /// follow them.
    /// </summary>
    static readonly BikeDefinition Hel = BikeDefinition.Find("hel");
    static Player Me => Play.Player;

    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor resets the shared game
    /// before each one.
    /// </summary>
    public RidingTests(GameFixture game) { Play.Reset(); }

    /// <summary>A hel with its tank at that percent, the player aiming at it.</summary>
    static MotorcycleController Bike(int fuel = 100)
    {
        // SetHover points the player at the new bike, so the next E press uses this bike and not
        // whatever else is near.
        MotorcycleController bike = Play.Spawn(fuel: fuel);
        Me.SetHover(bike.gameObject);
        return bike;
    }

    /// <summary>
    /// Asserting the mount here makes a failed mount show up as a mounting failure rather than as a
    /// wrong speed later.
    /// </summary>
    static MotorcycleController Ridden(int fuel = 100)
    {
        MotorcycleController bike = Bike(fuel);
        Play.Press(KeyCode.E);
        Assert.Same(bike, Me.GetDoodadController());
        return bike;
    }

    static ZDO Zdo(MotorcycleController bike) => bike.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Passes when actual lies in a band around expected; Near(10, x, 0.1) accepts 9.9 to 10.1.
    /// </summary>
    static void Near(float expected, float actual, float within) => Assert.InRange(actual, expected - within, expected + within);

    /// <summary>
    /// Unity reports Euler y in 0 to 360, so callers compare headings through Mathf.DeltaAngle to
    /// survive the wrap.
    /// </summary>
    static float Heading(MotorcycleController bike) => bike.transform.eulerAngles.y;

    [Fact]
    public void UsingTheBikeSeatsTheRiderAndSteppingOffReleasesIt()
    {
        MotorcycleController bike = Bike();
        // The pose is read when the rider mounts, so it must be set before the press; finally puts
        // back "attach_lox" even if the press throws.
        Hel.CfgPose.Value = "attach_chair";
        try { Play.Press(KeyCode.E); }
        finally { Hel.CfgPose.Value = "attach_lox"; }
        Assert.Same(bike, Me.GetDoodadController());
        Assert.True(Me.IsAttached());
        Assert.Equal("attach_chair", Me.GetAttachAnimation());
        Assert.Same(bike.m_attachPoint, Me.GetAttachPoint());
        Assert.Equal(bike.m_attachPoint.position, Me.transform.position);
        // Mounting stores the rider's user id in the shared s_user value, which is how other
        // clients can see who rides.
        Assert.Equal(Me.GetZDOID().UserID, Zdo(bike).GetLong(ZDOVars.s_user));
        Assert.True(bike.EngineOn);

        Play.Press(KeyCode.E);
        Assert.Null(Me.GetDoodadController());
        Assert.False(Me.IsAttached());
        // Stepping off writes 0 back, which frees the bike for anyone.
        Assert.Equal(0L, Zdo(bike).GetLong(ZDOVars.s_user));
        Assert.False(bike.EngineOn);

        // An empty tank still seats the rider, with the engine off: the keys move nothing.
        global::Terminal.m_cheat = true;
        Play.Type("motor fuel 0");
        Play.Press(KeyCode.E);
        Assert.Same(bike, Me.GetDoodadController());
        Assert.Contains("Out of fuel: get off and fill the tank (Shift+E)", Play.Messages);
        Assert.False(bike.EngineOn);
        // A full second of W on an empty tank must leave the speed at exactly 0.
        Play.Hold(1f, KeyCode.W);
        Assert.Equal(0f, bike.Speed);
    }

    [Fact]
    public void MountIsRefusedOutOfReachWithTheBagsOpenAndWhileSomeoneRides()
    {
        MotorcycleController bike = Bike();
        ZDO zdo = Zdo(bike);

        Me.transform.position = new Vector3(0f, 0f, -1f);  // 4.5 m from the seat
        Play.Press(KeyCode.E);
        Assert.Null(Me.GetDoodadController());
        Me.transform.position = Vector3.zero;

        zdo.Set(ZDOVars.s_inUse, 1);  // another player has the saddlebags open
        Play.Press(KeyCode.E);
        Assert.Null(Me.GetDoodadController());
        // A refused mount must not claim the bike, so s_user stays 0.
        Assert.Equal(0L, zdo.GetLong(ZDOVars.s_user));
        Assert.Contains("Someone has the saddlebags open", Play.Messages);
        // Clearing the flag lets the next press mount normally.
        zdo.Set(ZDOVars.s_inUse, 0);

        // Another player asks for the bike while this one rides it within reach.
        Play.Press(KeyCode.E);
        long rider = Me.GetZDOID().UserID;
        // rider + 1 is any user id other than the current rider's; control must stay with the
        // rider and the request is answered with "In use".
        bike.GetComponent<ZNetView>().InvokeRPC("RequestControl", rider + 1);
        Assert.Equal(rider, zdo.GetLong(ZDOVars.s_user));
        Assert.Contains("In use", Play.Messages);
    }

    [Fact]
    public void KeysDriveToTopSpeedPublishTheStateTurnAndBoost()
    {
        MotorcycleController bike = Ridden();
        ZDO zdo = Zdo(bike);
        // This differs from the 18 restored in finally, so reaching exactly 15 shows the cap comes
        // from config.
        const float top = 15f;
        Hel.CfgTopSpeed.Value = top;
        try
        {
            ZInput.SetKey(KeyCode.W, true);
            Play.Seconds(1f);
            // After one second speed is at most one second's worth of acceleration, with 0.3 of
            // slack for the first frames.
            Assert.InRange(bike.Speed, Hel.CfgAcceleration.Value - 0.3f, Hel.CfgAcceleration.Value);
            Play.Seconds(3f);
            Assert.Equal(top, bike.Speed);
            // The ZDO carries speed and full throttle so other clients can mirror the ride.
            Assert.Equal(top, zdo.GetFloat("mm_speed"));
            Assert.Equal(1f, zdo.GetFloat("mm_throttle"));
            Vector3 at = bike.transform.position;
            EngineLoop.Frames(1);
            // One fixed step moves speed times the step length; at 15 m/s and a 0.02 s step that
            // is 0.3 m, checked to 3 decimals.
            Assert.Equal(top * Time.fixedDeltaTime, Vector3.Distance(at, bike.transform.position), 3);

            // D turns right at the fast rate at top speed (the slow rate is twice that).
            float heading = Heading(bike);
            ZInput.SetKey(KeyCode.D, true);
            Play.Seconds(1f);
            Assert.Equal(Mathf.Sqrt(0.5f), zdo.GetFloat("mm_steer"), 3);  // W+D is one diagonal input
            // Expected turn in one second is the steer magnitude times the fast rate; the 0.7
            // lower bound leaves room for steering to build up.
            float rate = Mathf.Sqrt(0.5f) * Hel.CfgTurnRateFast.Value;
            Assert.InRange(Mathf.DeltaAngle(heading, Heading(bike)), 0.7f * rate, rate);
            ZInput.SetKey(KeyCode.D, false);

            // Run boosts past top speed up to TopSpeed x BoostMultiplier.
            ZInput.SetKey(KeyCode.LeftShift, true);
            Play.Seconds(1f);
            // From a top speed of 15 this accepts 21 to 22.5 after one second of Shift.
            Assert.InRange(bike.Speed, top + 6f, top + 7.5f);
            Play.Seconds(3f);
            Assert.Equal(top * Hel.CfgBoostMultiplier.Value, bike.Speed, 3);
        }
        finally { Hel.CfgTopSpeed.Value = 18f; }
    }

    [Fact]
    public void PullingBackBrakesThenReversesAndLettingGoCoasts()
    {
        MotorcycleController bike = Ridden();
        Play.Hold(4f, KeyCode.W);
        float speed = bike.Speed;
        Play.Seconds(1f);
        // With no key held, one second of coasting removes Coasting from the speed, within 0.1.
        Near(speed - MotorModPlugin.Coasting.Value, bike.Speed, 0.1f);

        // Rolling forward, S brakes at BrakeForce; once stopped it reverses up to ReverseSpeed.
        speed = bike.Speed;
        ZInput.SetKey(KeyCode.S, true);
        Play.Seconds(1f);
        // One second of S while rolling forward removes BrakeForce, within 0.3.
        Near(speed - Hel.CfgBrakeForce.Value, bike.Speed, 0.3f);
        Play.Seconds(3f);
        // Three more seconds of S pass zero and settle exactly at the negative ReverseSpeed cap.
        Assert.Equal(-MotorModPlugin.ReverseSpeed.Value, bike.Speed);
        float z = bike.transform.position.z;
        Play.Seconds(0.5f);
        // In half a second of reversing the bike must move more than 1 m toward lower z.
        Assert.True(bike.transform.position.z < z - 1f);

        ZInput.SetKey(KeyCode.S, false);
        Play.Seconds(3f);
        // Releasing S while reversing coasts back to exactly 0 and not beyond.
        Assert.Equal(0f, bike.Speed);
    }

    [Fact]
    public void WithoutInputForASecondOrWithoutTheRiderTheBikeCoasts()
    {
        MotorcycleController bike = Ridden();
        PlayerController keys = Me.GetComponent<PlayerController>();
        ZInput.SetKey(KeyCode.W, true);
        Play.Seconds(4f);
        try
        {
            keys.enabled = false;  // the rider's input stops arriving
            Play.Seconds(0.9f);
            // After 0.9 s with no input the bike still holds 18, the default top speed.
            Assert.Equal(18f, bike.Speed);
            Play.Seconds(0.6f);
            // By 1.5 s the throttle has dropped to 0 and the bike has started to coast.
            Assert.InRange(bike.Speed, 17f, 17.9f);
            Assert.Equal(0f, Zdo(bike).GetFloat("mm_throttle"));
        }
        finally { keys.enabled = true; }
        Play.Seconds(1f);
        // With input restored, one second brings it back to 18.
        Assert.Equal(18f, bike.Speed);

        Play.Press(KeyCode.E);  // steps off with W still held
        Play.Seconds(0.5f);
        // With no rider, W no longer drives, so half a second of coasting pulls speed to 17 to
        // 17.6.
        Assert.InRange(bike.Speed, 17f, 17.6f);
    }

    [Fact]
    public void WheelieKeyLiftsTheFrontAndOverTheTopItComesAllTheWayDown()
    {
        MotorcycleController bike = Ridden();
        ZInput.SetKey(KeyCode.W, true);
        ZInput.SetKey(MotorModPlugin.WheelieKey.Value, true);
        float max = 0f;
        // The lambda updates max every frame, so the assertions see the highest pitch reached,
        // which must stop exactly at 62.
        Assert.True(EngineLoop.RunUntil(() => (max = Mathf.Max(max, bike.Pitch)) >= 62f, 3f));
        Assert.Equal(62f, max);
        Assert.Equal(62f, Zdo(bike).GetFloat("mm_pitch"));
        // still held: down below 5 degrees before it lifts again
        Assert.True(EngineLoop.RunUntil(() => bike.Pitch < 5f, 2f));
        // With the key still held the front lifts again past 20 degrees within two seconds.
        Assert.True(EngineLoop.RunUntil(() => bike.Pitch > 20f, 2f));
    }

    /// <summary>Holds a wheelie for that long by feathering the key around 25 degrees, then sets it down.</summary>
    static void Wheelie(MotorcycleController bike, float seconds)
    {
        KeyCode key = MotorModPlugin.WheelieKey.Value;
        ZInput.SetKey(KeyCode.W, true);
        // The loop runs on game time, pressing the key below 25 degrees and releasing it above,
        // which holds the pitch near 25.
        float end = Time.time + seconds;
        while (Time.time < end)
        {
            ZInput.SetKey(key, bike.Pitch < 25f);
            EngineLoop.Frames(1);
        }
        ZInput.SetKey(key, false);
        // The wheelie ends once the front is down under 1 degree; two more frames pass before the
        // caller reads the messages.
        Assert.True(EngineLoop.RunUntil(() => bike.Pitch < 1f, 2f));
        EngineLoop.Frames(2);
    }

    [Fact]
    public void AWheelieOfTwoSecondsShowsItsTimeAndTheSessionBest()
    {
        MotorcycleController bike = Ridden();
        float prior = MotorcycleController.BestWheelie;
        // At least 2.5 s and half a second past the static session best, so this run always sets a
        // new best whatever earlier tests did.
        Wheelie(bike, Math.Max(2.5f, prior + 0.5f));
        string best = Play.Messages.Last();
        Assert.Matches(@"^Wheelie \d+\.\d s, best yet$", best);
        // The message shows BestWheelie to one decimal, followed by "best yet".
        Assert.Equal($"Wheelie {MotorcycleController.BestWheelie:0.0} s, best yet", best);
        Assert.True(MotorcycleController.BestWheelie > prior);

        Wheelie(bike, 2.2f);
        // 2.2 s is under the new best, so its message carries no "best yet".
        Assert.Matches(@"^Wheelie 2\.\d s$", Play.Messages.Last());
        Wheelie(bike, 1.2f);
        // The 1.2 s wheelie adds no message, so only two wheelie messages exist.
        Assert.Equal(2, Play.Messages.Count(m => m.StartsWith("Wheelie")));

        MotorModPlugin.WheelieTimer.Value = false;
        try { Wheelie(bike, 2.2f); }
        finally { MotorModPlugin.WheelieTimer.Value = true; }
        // With WheelieTimer off even a 2.2 s wheelie posts nothing.
        Assert.Equal(2, Play.Messages.Count(m => m.StartsWith("Wheelie")));
    }

    [Fact]
    public void HoldingBlockBlipsTheHornOnce()
    {
        MotorcycleController bike = Ridden();
        Play.Seconds(2f);  // past the engine's start-up
        AudioSource blips = bike.transform.Find("audio_blips").GetComponent<AudioSource>();
        Assert.False(blips.isPlaying);
        ZInput.SetKey(KeyCode.Mouse1, true);
        Play.Seconds(1f);
        Assert.True(blips.isPlaying);
        // A play time near one second after one second of holding shows the clip was started once
        // and not restarted each frame.
        Assert.InRange(blips.time, 0.9f, 1.05f);  // not started again while held
        ZInput.SetKey(KeyCode.Mouse1, false);
        EngineLoop.Frames(2);
        Play.Press(KeyCode.Mouse1);
        // A fresh press after release restarts the clip from the beginning.
        Assert.InRange(blips.time, 0f, 0.1f);
    }

    [Fact]
    public void HeadlightShinesAsConfiguredWhileTheEngineRuns()
    {
        MotorcycleController bike = Bike();
        Light lamp = bike.m_headlight.GetComponent<Light>();
        // The lamp is dark until the engine runs.
        Assert.False(lamp.enabled);
        MotorModPlugin.HeadlightIntensity.Value = 5f;
        MotorModPlugin.HeadlightRange.Value = 25f;
        try
        {
            Play.Press(KeyCode.E);
            Assert.True(lamp.enabled);
            Assert.Equal(5f, lamp.intensity);
            Assert.Equal(25f, lamp.range);
            Play.Press(KeyCode.E);
            Assert.False(lamp.enabled);

            MotorModPlugin.Headlights.Value = false;
            Play.Press(KeyCode.E);
            Assert.True(bike.EngineOn);
            // With Headlights off the engine still starts but the lamp stays dark.
            Assert.False(lamp.enabled);
        }
        finally
        {
            // Restores the values the other tests expect: intensity 3, range 40, lights on.
            MotorModPlugin.HeadlightIntensity.Value = 3f;
            MotorModPlugin.HeadlightRange.Value = 40f;
            MotorModPlugin.Headlights.Value = true;
        }
    }

    [Fact]
    public void PushingAgainstAWallPullsTheShownSpeedDown()
    {
        MotorcycleController bike = Ridden();
        ZInput.SetKey(KeyCode.W, true);
        Play.Seconds(4f);
        BoxCollider wall = new GameObject("Wall").AddComponent<BoxCollider>();
        try
        {
            wall.size = new Vector3(4f, 2f, 1f);
            // A 4 by 2 by 1 m box, 1.5 m ahead along z and 1 m up, across the bike's path.
            wall.transform.position = bike.transform.position + new Vector3(0f, 1f, 1.5f);
            Play.Seconds(0.12f);
            // For the first 0.12 s the shown speed is still the full 18.
            Assert.Equal(18f, bike.Speed);
            Play.Seconds(0.4f);
            // Within 0.4 s more of pushing, the shown speed falls under 10.
            Assert.True(bike.Speed < 10f, "shown speed " + bike.Speed);
        }
        finally
        {
            UnityEngine.Object.Destroy(wall.gameObject);
        }
    }

    [Fact]
    public void RidingIgnoresCrouchBarsRemovalAndPutsFuelOnTheMountPanel()
    {
        MotorcycleController bike = Ridden(60);
        Hud hud = Hud.instance;
        GameObject[] healthBars = { hud.m_mountHealthBarFast.gameObject, hud.m_mountHealthBarSlow.gameObject, hud.m_mountHealthText.gameObject };
        // The crouch key is ignored while riding.
        Play.Press(KeyCode.LeftControl);
        Assert.False(Me.IsCrouching());
        // A ridden bike cannot be removed.
        Assert.False(bike.GetComponent<Piece>().CanBeRemoved());
        Assert.True(hud.m_mountPanel.activeSelf);
        // The mount panel's stamina text shows the fuel percent instead.
        Assert.Equal("Fuel " + bike.Fuel.Percent, hud.m_mountStaminaText.text);
        Assert.All(healthBars, b => Assert.False(b.activeSelf));

        Play.Press(KeyCode.E);
        Assert.True(bike.GetComponent<Piece>().CanBeRemoved());
        Assert.All(healthBars, b => Assert.True(b.activeSelf));
        Play.Press(KeyCode.LeftControl);
        Assert.True(Me.IsCrouching());
        // A second press stands the player up again, so the next test starts standing.
        Play.Press(KeyCode.LeftControl);
    }

    [Fact]
    public void RideLogWritesTheRideTwiceASecond()
    {
        // Counts every captured log line from the hel ride log, so the difference before and after
        // shows what was written.
        static int Lines() => BepInEx.Logging.Logger.Lines.Count(l => l.Contains("ride[hel]: throttle"));
        MotorcycleController bike = Ridden();
        int before = Lines();
        Play.Hold(0.6f, KeyCode.W);
        // With DebugLog off, riding writes no ride lines.
        Assert.Equal(before, Lines());
        Play.Seconds(4f);
        MotorModPlugin.DebugLog.Value = true;
        try { Play.Hold(1.2f, KeyCode.W); }
        finally { MotorModPlugin.DebugLog.Value = false; }
        // 1.2 s of riding with DebugLog on adds exactly three lines.
        Assert.Equal(before + 3, Lines());
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("ride[hel]: throttle +1.00 steer +0.00 boost False speed +"));
    }
}
