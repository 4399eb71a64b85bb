/*
 * Tests the bike's damage rules inside the running game: wall crashes, ramming creatures, weapon
 * hits, condition states and sinking on water. The tests share the "game" collection fixture, and
 * each one resets play in its constructor. The helpers raise or lower the top speed with W held,
 * then step physics so the bike touches a collider for exactly one step. Health reads a piece's
 * health from its ZDO and falls back to the prefab's m_health when none is stored. Settings
 * changed by a test are put back in a finally block, because later tests use the same game.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

[Collection("game")]
public class HealthTests
{
    /// <summary>
    /// The fixture parameter makes xUnit supply the shared game; Play.Reset clears what the
    /// previous test left.
    /// </summary>
    public HealthTests(GameFixture game) { Play.Reset(); }

    /// <summary>
    /// The shared hel definition. CfgTopSpeed changed through it holds for later tests too, which
    /// is why the crash test sets it back to 18.
    /// </summary>
    static readonly BikeDefinition Hel = BikeDefinition.Find("hel");

    /// <summary>Rides the mounted bike up (or down) to this top speed.</summary>
    static void RideAt(MotorcycleController bike, float speed)
    {
        Hel.CfgTopSpeed.Value = speed;
        ZInput.SetKey(KeyCode.W, true);
        // Lowering the top speed while W is held slows the bike too. The wait needs bike.Speed to
        // equal the target exactly and fails after 10 s.
        Assert.True(EngineLoop.RunUntil(() => bike.Speed == speed, 10f));
    }

    /// <summary>Puts the collider just ahead of the bike, so the next physics step runs the bike into it, then moves it
    /// out of the way, so the step after ends the contact.</summary>
    static void RunInto(MotorcycleController bike, Collider other)
    {
        Transform t = other.transform;
        t.position = bike.transform.position;
        // Both bounds are measured with the collider at the bike's position, so shifting forward
        // by their difference puts the collider's near face at the bike's front face.
        t.position += Vector3.forward * (bike.GetComponent<Collider>().bounds.max.z - other.bounds.min.z);
        EngineLoop.Step();
        // Parked 20 m to the left, the spot the tests use to keep a collider out of reach.
        t.position = Vector3.left * 20f;
        EngineLoop.Step();
    }

    static void Crash(MotorcycleController bike, Collider other, float speed)
    {
        RideAt(bike, speed);
        RunInto(bike, other);
    }

    /// <summary>
    /// The stored value reflects damage taken so far; before any is stored, the prefab's starting
    /// health is used.
    /// </summary>
    internal static float Health(Component c) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, c.GetComponent<WearNTear>().m_health);

    /// <summary>
    /// Counts live clones of a prefab by name, used to tell how many effects have been spawned.
    /// </summary>
    internal static int Count(string prefab) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == prefab + "(Clone)");

    [Fact]
    public void CrashesHurtAboveCrashSpeedSmashPiecesOnceASecondAndAFatalOneBlowsTheBikeApart()
    {
        MotorcycleController bike = Play.Spawn(fuel: 100);
        BikeHealth health = bike.GetComponent<BikeHealth>();
        WearNTear wall = Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), Vector3.left * 20f, Quaternion.identity).GetComponent<WearNTear>();
        Collider boards = wall.GetComponent<Collider>();
        // Two wood in the saddlebags must end up in the wreck bag when the bike blows apart.
        Hands.Give(bike.Storage.GetInventory(), "Wood", 2);
        Hands.Mount(bike);
        try
        {
            // 5 m/s is below crash speed: no damage is checked here, and the wall and bike stay at
            // 400 and 3000 afterwards.
            Crash(bike, boards, 5f);
            // Glancing off a wall at 20 m/s, 1 m/s of it into the wall.
            RideAt(bike, 20f);
            // A unit vector mostly along -x with 0.05 along -z; sqrt(1 - 0.05²) keeps its length
            // at 1, so at 20 m/s only 1 m/s of the motion goes into the wall.
            Vector3 across = -Vector3.right * Mathf.Sqrt(1f - 0.05f * 0.05f) - Vector3.forward * 0.05f;
            wall.transform.SetPositionAndRotation(bike.transform.position + Vector3.right * 0.405f, Quaternion.LookRotation(across));
            EngineLoop.Step();
            wall.transform.SetPositionAndRotation(Vector3.left * 20f, Quaternion.identity);
            EngineLoop.Step();
            Assert.Equal(400f, Health(wall));
            Assert.Equal(3000f, health.Health);
            // At 8 m/s the wall loses 8 × 8 = 64 and the bike is still unhurt.
            Crash(bike, boards, 8f);
            Assert.Equal(400f - 8f * 8f, Health(wall), 1);
            Assert.Equal(3000f, health.Health);
            // A second hit within a second leaves the wall alone, but at 10 m/s the bike loses 200
            // and drops to 2800.
            Crash(bike, boards, 10f);
            Assert.Equal(400f - 8f * 8f, Health(wall), 1);
            Assert.Equal(2800f, health.Health, 1);
            Assert.Contains("Condition 94%", bike.GetHoverText());
            // More than a second later the wall can be smashed again: 6 m/s takes 48 more, so 64 +
            // 48 = 112 = 14 × 8 in all.
            Play.Seconds(1.05f);
            Crash(bike, boards, 6f);
            Assert.Equal(400f - 14f * 8f, Health(wall), 1);

            int blasts = Count("fx_dynamite_explosion");
            // 24 m/s is fatal: the rider is dismounted with a message and one explosion effect is
            // spawned.
            Crash(bike, boards, 24f);
            Assert.Equal("Your bike blew apart.", Hands.Last);
            Assert.Null(Play.Player.GetDoodadController());
            Assert.Equal(blasts + 1, Count("fx_dynamite_explosion"));
            Play.Seconds(0.1f);
            // Unity's == reports a destroyed object as null once the bike is gone.
            Assert.True(bike == null);
            ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            foreach (string part in new[] { "$item_silver", "$item_iron", "$item_trophy_skeleton", "$item_chain" })
                Assert.Contains(drops, d => d.m_itemData.m_shared.m_name == part);
            Container wreck = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name == "MotorModSaddlebag(Clone)");
            Assert.Equal(2, wreck.GetInventory().CountItems("$item_wood"));
            // Removes the drops, the wreck bag and the wall so they don't remain for later tests.
            foreach (Component c in drops.Cast<Component>().Append(wreck).Append(wall)) ZNetScene.instance.Destroy(c.gameObject);
        }
        finally { Hel.CfgTopSpeed.Value = 18f; }
    }

    [Fact]
    public void RammingHurtsCreaturesFromRamSpeedOnceASecondButNeitherTamesNorPlayers()
    {
        MotorcycleController bike = Play.Spawn(fuel: 100);
        BikeHealth health = bike.GetComponent<BikeHealth>();
        Hands.Mount(bike);
        Character boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Vector3.left * 20f, Quaternion.identity).GetComponent<Character>();
        boar.SetMaxHealth(1000f);
        // Expected health, updated by Ram only when a hit should hurt.
        float boarHealth = 1000f, bikeHealth = 3000f;
        void Ram(Character c, bool hurts)
        {
            // Read before the contact, which slows the bike.
            float speed = bike.Speed;
            RunInto(bike, c.GetComponent<Collider>());
            // Expected loss per hurting ram: 4 × speed to the creature and 1.5 × speed to the
            // bike, e.g. at 10 m/s the boar loses 40 and the bike 15.
            if (hurts) { boarHealth -= speed * 4f; bikeHealth -= speed * 1.5f; }
            Assert.Equal(boarHealth, boar.GetHealth(), 1);
            Assert.Equal(bikeHealth, health.Health, 1);
        }
        try
        {
            ZInput.SetKey(KeyCode.W, true);
            Play.Seconds(1f);
            Ram(boar, true);
            // Immediately after a hurting ram, the next one does nothing, since damage comes at
            // most once a second.
            Ram(boar, false);
            boar.SetTamed(true);
            Play.Seconds(1.05f);
            // After 1.05 s the ram would hurt again, but not a tamed boar.
            Ram(boar, false);
            boar.SetTamed(false);
            // Untamed again, and more than a second after the last hurt, so this one hurts.
            Ram(boar, true);

            // E gets the rider off; the riderless bike running into the player must hurt neither.
            Play.Press(KeyCode.E);
            Ram(Play.Player, false);
            Assert.True(EngineLoop.RunUntil(() => bike.Speed < 3.9f, 10f));
            // Below 3.9 m/s, a ram no longer hurts the boar.
            Ram(boar, false);
        }
        finally { ZNetScene.instance.Destroy(boar.gameObject); }
    }

    [Fact]
    public void WeaponHitsAreScaledAndOneThatBreaksTheBikeFreesItsRider()
    {
        MotorcycleController bike = Play.Spawn();
        WearNTear wear = bike.GetComponent<WearNTear>();
        try
        {
            // With the scale at 0.5, a 100 slash hit takes 50, so 3000 becomes 2950.
            MotorModPlugin.HitDamageScale.Value = 0.5f;
            wear.Damage(new HitData { m_damage = { m_slash = 100f } });
            Assert.Equal(2950f, Health(bike), 1);

            bike.Fuel.SetFraction(1f);
            Hands.Mount(bike);
            // 6000 × 0.5 = 3000 takes what health is left; the wreck message shows and the rider
            // is freed.
            wear.Damage(new HitData { m_damage = { m_blunt = 6000f } });
            Assert.Equal("Your bike is wrecked.", Hands.Last);
            Assert.Null(Play.Player.GetDoodadController());
        }
        finally { MotorModPlugin.HitDamageScale.Value = 1f; }
    }

    [Fact]
    public void ConditionWearsAt75WrecksAt25RepairFreshensAndDamageLookOffKeepsItFresh()
    {
        MotorcycleController bike = Play.Spawn();
        BikeCondition condition = bike.GetComponent<BikeCondition>();
        Renderer paint = bike.m_visual.GetComponent<Renderer>();
        WearNTear wear = bike.GetComponent<WearNTear>();
        int switches = Count("sfx_metalbars_break");
        void Hurt(float damage, BikeCondition.State state)
        {
            // Each call deals the damage and waits 0.3 s so the condition state has updated before
            // it is checked.
            wear.Damage(new HitData(damage));
            Play.Seconds(0.3f);
            Assert.Equal(state, condition.Current);
        }
        void Looks(float tint, float gloss, bool smoke)
        {
            var block = new MaterialPropertyBlock();
            paint.GetPropertyBlock(block, 0);
            // An empty property block means no override, so the untouched paint counts as tint 1
            // and gloss 0.5.
            Assert.Equal(tint, block.isEmpty ? 1f : block.GetColor("_Color").r, 3);
            Assert.Equal(gloss, block.isEmpty ? 0.5f : block.GetFloat("_Glossiness"), 3);
            Assert.Equal(smoke, condition.Smoking);
        }
        // 749 leaves 2251 of 3000, just over 75%, so it stays Fresh; one more makes exactly 75%
        // and wears it.
        Hurt(749f, BikeCondition.State.Fresh);
        Looks(1f, 0.5f, false);
        Hurt(1f, BikeCondition.State.Worn);
        Looks(0.72f, 0.3f, false);
        // Each state change plays the switch effect once.
        Assert.Equal(switches + 1, Count("sfx_metalbars_break"));
        // 1499 more leaves 751, just over 25%; one more makes exactly 25% and wrecks it, with
        // smoke.
        Hurt(1499f, BikeCondition.State.Worn);
        Hurt(1f, BikeCondition.State.Wrecked);
        Looks(0.45f, 0.175f, true);
        Assert.Equal(switches + 2, Count("sfx_metalbars_break"));
        Assert.NotNull(bike.m_visual.Find("EngineSmoke").GetComponent<ParticleSystem>());

        // The repair command works only after devcommands is on; repairing back to Fresh plays no
        // switch effect.
        Play.Type("devcommands");
        Play.Type("motor repair");
        Play.Seconds(0.3f);
        Assert.Equal(BikeCondition.State.Fresh, condition.Current);
        Looks(1f, 0.5f, false);
        Assert.Equal(switches + 2, Count("sfx_metalbars_break"));
        try
        {
            MotorModPlugin.DamageLook.Value = false;
            // With DamageLook off, 2500 damage still wrecks it (500 of 3000 left), but the paint
            // keeps its fresh look and there is no smoke.
            Hurt(2500f, BikeCondition.State.Wrecked);
            Looks(1f, 0.5f, false);
        }
        finally { MotorModPlugin.DamageLook.Value = true; }
    }

    [Fact]
    public void OnDeepWaterItSinksSlowerCruisingRisesBoostingOrInAWheelieThenSwampsAndBreaks()
    {
        MotorcycleController bike = Play.Spawn(fuel: 100);
        Hands.Mount(bike);
        ZInput.SetKey(KeyCode.W, true);
        // Reaches near its 18 m/s top speed before the water is put under it.
        Assert.True(EngineLoop.RunUntil(() => bike.Speed > 17.9f, 6f));
        Floating.SetWater(3f, bike.transform.position, 1000f);
        Play.Seconds(0.6f);
        Assert.True(bike.IsOnWater);
        float cruising = bike.SinkDepth;
        Assert.InRange(cruising, 0.2f, 0.3f); // half of 1.25 m in 1.5 s at top speed
        ZInput.SetKey(KeyCode.LeftShift, true);
        Play.Seconds(0.4f);
        // Holding Shift (boost) raises the bike by 0.15 to 0.22 m in 0.4 s.
        Assert.InRange(bike.SinkDepth, cruising - 0.22f, cruising - 0.15f);
        ZInput.SetKey(KeyCode.LeftShift, false);
        ZInput.SetKey(KeyCode.LeftControl, true);
        // Holding LeftControl lifts the front; once the pitch passes 8 degrees, the bike rises by
        // 0.03 to 0.07 m in 0.1 s.
        Assert.True(EngineLoop.RunUntil(() => bike.Pitch > 8f, 2f));
        float wheelie = bike.SinkDepth;
        Play.Seconds(0.1f);
        Assert.InRange(bike.SinkDepth, wheelie - 0.07f, wheelie - 0.03f);
        ZInput.ReleaseAll();

        // With all keys released, it sinks until swamped, which stops the engine and shows the
        // message.
        Assert.True(EngineLoop.RunUntil(() => bike.Swamped, 6f));
        // It floats 0.1 m below the water level of 3, less its sink depth, within 0.2 m.
        Assert.Equal(3f - 0.1f - bike.SinkDepth, bike.transform.position.y, 0.2f);
        Assert.Equal("Your bike is swamped!", Hands.Last);
        Assert.False(bike.EngineOn);
        // It is still there 1.4 s after swamping and is gone within 0.3 s more.
        Play.Seconds(1.4f);
        Assert.True(bike != null);
        Assert.True(EngineLoop.RunUntil(() => bike == null, 0.3f));
        Assert.Equal("Your bike sank and broke apart.", Hands.Last);
        Assert.Null(Play.Player.GetDoodadController());
    }

    [Fact]
    public void StandingItSinksInSinkSecondsButSinkingOffOrShallowWaterNeverSwampIt()
    {
        MotorcycleController bike = Play.Spawn();
        Floating.SetWater(3f, bike.transform.position, 20f);
        Play.Seconds(0.6f);
        // Standing, it sinks 1.25 m in 1.5 s, so 0.6 s gives about 0.5 m, twice the cruising rate.
        Assert.InRange(bike.SinkDepth, 0.45f, 0.55f);
        try
        {
            // With Sinking off, the depth is 0 and the bike floats at 3 - 0.1 = 2.9.
            MotorModPlugin.Sinking.Value = false;
            Play.Seconds(3f);
            Assert.Equal(0f, bike.SinkDepth);
            Assert.Equal(2.9f, bike.transform.position.y, 0.1f);
        }
        finally { MotorModPlugin.Sinking.Value = true; }
        // In water only 0.5 deep it reaches the full 1.25 m depth but is never swamped.
        Floating.SetWater(0.5f, bike.transform.position, 20f);
        Play.Seconds(3f);
        Assert.True(bike.IsOnWater);
        Assert.Equal(1.25f, bike.SinkDepth, 2);
        Assert.False(bike.Swamped);
    }
}
