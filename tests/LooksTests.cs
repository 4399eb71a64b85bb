/*
 * Checks what the plugin builds onto the bikes and the player inside the shared game fixture. This
 * covers each definition's prefab components and named parts, and the effects, noises and wreck
 * bag taken from the game's own prefabs. It also covers the craftable flaming skull helmets, the
 * fire trails and their burn damage, the water wake, and the rider pose on the seat. Many checks
 * read the plugin's messages through Logger.Lines. Tests that change settings restore them in
 * finally, because the fixture is shared.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

/// <summary>The bikes' parts and looks: prefab setup, the game's parts, flaming skulls, fire trails, wake, rider pose.</summary>
[Collection("game")]
public class LooksTests
{
    public LooksTests(GameFixture game) { Play.Reset(); }

    /// <summary>
    /// All captured log lines joined, so a test can look for one message with Contains.
    /// </summary>
    static string Log => string.Join("\n", Logger.Lines);

    /// <summary>A bike spawned with a full tank and mounted with the use key.</summary>
    static MotorcycleController Ride(string key)
    {
        // Spawned with 100 fuel; cheats are switched on before mounting.
        MotorcycleController bike = Play.Spawn(key, 100);
        global::Terminal.m_cheat = true;
        Play.Mount(bike);
        return bike;
    }

    /// <summary>
    /// Particle systems among the bike's children whose names start with the prefix, e.g. "Trail_"
    /// or "Wake_".
    /// </summary>
    static ParticleSystem[] Emitters(MotorcycleController bike, string prefix) =>
        bike.GetComponentsInChildren<ParticleSystem>().Where(p => p.name.StartsWith(prefix)).ToArray();

    /// <summary>
    /// A bone of the player's model, read from its Animator.
    /// </summary>
    static Transform Bone(HumanBodyBones b) => Play.Player.GetComponentInChildren<Animator>().GetBoneTransform(b);

    [Fact]
    public void PrefabSetupGivesEachBikeItsPartsAndComponents()
    {
        // Every definition's prefab must get the same body, networking, parts and bike components.
        foreach (BikeDefinition d in BikeDefinition.All)
        {
            GameObject p = d.Prefab;
            Assert.Equal(320f, p.GetComponent<Rigidbody>().mass);
            Assert.True(p.GetComponent<ZNetView>().m_persistent);
            Assert.NotNull(p.GetComponent<ZSyncTransform>());
            MotorcycleController bike = p.GetComponent<MotorcycleController>();
            Assert.Equal("SeatAttach", bike.m_attachPoint.name);
            Assert.Equal(new[] { "Visual", "WheelFront", "WheelRear", "GripLeft", "GripRight", "Headlight" },
                new[] { bike.m_visual, bike.m_wheelFront, bike.m_wheelRear, bike.m_gripLeft, bike.m_gripRight, bike.m_headlight }.Select(t => t.name));
            Assert.Equal(d.DisplayName, p.GetComponent<Piece>().m_name);
            Assert.Equal(MotorModPlugin.MaxHealth.Value, p.GetComponent<WearNTear>().m_health);
            Assert.NotNull(p.GetComponent<BikeHealth>());
            Assert.NotNull(p.GetComponent<BikeFuel>());
            Assert.NotNull(p.GetComponent<BikeCondition>());
            Assert.NotNull(p.GetComponent<BikeWake>());
            Assert.Equal(d.Trail, p.GetComponent<BikeTrail>().m_kind);
            Assert.Equal("idle_loop", p.GetComponent<EngineAudio>().m_idle.name);
            Container bags = bike.m_bags.GetComponent<Container>();
            // The bags report the bike's ZNetView as their root object.
            Assert.Same(p.GetComponent<ZNetView>(), bags.m_rootObjectOverride);
            Assert.Equal(new[] { "BagLeft", "BagRight" }, bike.m_bags.Cast<Transform>().Select(t => t.name));
            // One setup message per bike confirms that each part was found.
            Assert.Contains(d.DisplayName + " configured: seat=ok wheels=FR grips=ok headlight=ok idle=3.0s", Log);
        }
        // The trail kinds follow the order of BikeDefinition.All.
        Assert.Equal(new[] { "fire", "fire_blue", "fire_green" }, BikeDefinition.All.Select(d => d.Trail));
    }

    [Fact]
    public void TheGamesPartsFinishTheBikesAndTheWreckBag()
    {
        // The wreck bag is registered in ZNetScene, has two children and no LODGroup, and is a 2
        // by 1 container that floats with a 0.42 offset.
        GameObject bag = BikeVanillaParts.WreckBag;
        Assert.Equal("MotorModSaddlebag", bag.name);
        Assert.Same(bag, ZNetScene.instance.GetPrefab("MotorModSaddlebag"));
        Assert.Equal(new[] { "Bag", "collider" }, bag.transform.Cast<Transform>().Select(t => t.name));
        Assert.Null(bag.GetComponent<LODGroup>());
        Container box = bag.GetComponent<Container>();
        Assert.Equal(("Saddlebag", 2, 1), (box.m_name, box.m_width, box.m_height));
        Assert.Equal(0.42f, bag.GetComponent<Floating>().m_waterLevelOffset, 3);
        // The crate it was cloned from is left as it was.
        Assert.NotNull(ZNetScene.instance.GetPrefab("CargoCrate").transform.Find("crate"));

        // The prefab names in an effect list, in order.
        static string[] Names(EffectList e) => e.m_effectPrefabs.Select(x => x.m_prefab.name).ToArray();
        WearNTear iron = ZNetScene.instance.GetPrefab("iron_grate").GetComponent<WearNTear>();
        foreach (BikeDefinition d in BikeDefinition.All)
        {
            WearNTear wear = d.Prefab.GetComponent<WearNTear>();
            Assert.Equal(new[] { "vfx_HitSparks", "sfx_metalbars_hit" }, Names(wear.m_hitEffect));
            Assert.Equal(new[] { "vfx_Damaged_Karve", "sfx_metalbars_break" }, Names(wear.m_switchEffect));
            Assert.Equal(new[] { "vfx_Damaged_Karve", "vfx_HitSparks", "sfx_metalbars_break" }, Names(wear.m_destroyedEffect));
            // The hit and destroy noise levels are copied from iron_grate.
            Assert.Equal((iron.m_hitNoise, iron.m_destroyNoise), (wear.m_hitNoise, wear.m_destroyNoise));
            Container bags = d.Prefab.GetComponent<MotorcycleController>().m_bags.GetComponent<Container>();
            // When the bike breaks, its bags drop this wreck bag, and the bags use the wooden
            // chest's background.
            Assert.Same(bag, bags.m_destroyedLootPrefab);
            Assert.Same(ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Container>().m_bkg, bags.m_bkg);
        }
        Assert.Equal(new[] { "fx_dynamite_explosion", "sfx_bombdynamite_explosion" }, Names(MotorModPlugin.CrashBreakEffect));
        Assert.Contains("Bikes finished with the game's parts: wreck bag ok, iron noise ok, chest background ok, " +
            "hit/step/destroyed effects 2/2/3, crash effect 2", Log);
    }

    [Fact]
    public void FlamingSkullsAreCraftedWornOverAShrunkenHeadAndGiveItBack()
    {
        // The skeleton trophy's icon, which each skull must not reuse.
        Sprite trophyIcon = ObjectDB.instance.GetItemPrefab("TrophySkeleton").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
        foreach (var (skull, fuel, amount) in new[] { ("HelmetHelSkull", "SurtlingCore", 1), ("HelmetWraithSkull", "GreydwarfEye", 5), ("HelmetDraugrSkull", "Guck", 5) })
        {
            // Each skull gives no armor, has a single 128-wide icon, and is crafted at the
            // workbench from the trophy, its own fuel and two leather scraps.
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(skull).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(0f, shared.m_armor);
            Sprite icon = Assert.Single(shared.m_icons);
            Assert.NotSame(trophyIcon, icon);
            Assert.Equal(128, icon.texture.width);
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == skull);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            Assert.Equal(new[] { ("TrophySkeleton", 1), (fuel, amount), ("LeatherScraps", 2) },
                recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        }
        Assert.Contains("Flaming skulls: HelmetHelSkull, HelmetWraithSkull, HelmetDraugrSkull", Log);

        Inventory inventory = Play.Player.GetInventory();
        float up = MotorModPlugin.SkullUp.Value;
        try
        {
            MotorModPlugin.SkullUp.Value = 0.12f;
            inventory.RemoveAll();
            inventory.AddItem("HelmetWraithSkull", 1, 1, 0, 0L, "");
            // The skull added at grid slot 0,0 is in the first hotbar slot, so pressing 1 equips
            // it.
            Play.Press(KeyCode.Alpha1);
            Play.Seconds(0.1f);
            Transform head = Bone(HumanBodyBones.Head);
            Transform attach = Play.Player.GetComponent<VisEquipment>().GetHelmetInstance().transform;
            Transform worn = attach.Find("skull");
            // Wearing it shrinks the head bone to the SkullHeadShrink setting.
            Assert.Equal(MotorModPlugin.SkullHeadShrink.Value, head.localScale.x, 3);
            // The skull keeps the wearer's size and sits by the settings, whatever the head's scale.
            Assert.Equal(MotorModPlugin.SkullScale.Value, worn.lossyScale.x, 3);
            // The skull sits SkullUp, here 0.12 m, away from the helmet attach point.
            Assert.Equal(0.12f, Vector3.Distance(attach.position, worn.position), 3);
            Assert.Equal(new[] { "flames", "flames_trail" }, worn.GetComponentsInChildren<ParticleSystem>().Select(p => p.name).OrderBy(n => n));

            // Pressing 1 again takes it off and gives the head back its full scale.
            Play.Press(KeyCode.Alpha1);
            Assert.Equal(Vector3.one, head.localScale);
        }
        finally { MotorModPlugin.SkullUp.Value = up; }
    }

    [Fact]
    public void FireTrailsBurnUnderTheWheelsWhileRidingFast()
    {
        MotorcycleController wraith = Play.Spawn("wra");
        ParticleSystem torch = ZNetScene.instance.GetPrefab("fx_Torch_Blue").GetComponent<ParticleSystem>();
        // The wraith bike's blue fire has two emitters, coloured like fx_Torch_Blue, plus a
        // TrailGlow light.
        Assert.Equal(2, Emitters(wraith, "Trail_fire_blue").Length);
        Assert.All(Emitters(wraith, "Trail_"), p => Assert.Equal(torch.main.startColor.color, p.main.startColor.color));
        Assert.NotNull(wraith.GetComponentsInChildren<Light>().SingleOrDefault(l => l.name == "TrailGlow"));
        Play.Reset();

        MotorcycleController bike = Ride("hel");
        ParticleSystem[] trail = Emitters(bike, "Trail_fire");
        Assert.Equal(2, trail.Length);
        Assert.Contains("HelCycle(Clone): trail 'fire' with 2 emitters", Log);
        Play.Seconds(0.5f);
        Assert.True(bike.EngineOn);
        // The engine is running, but at a standstill the trail emits nothing.
        Assert.All(trail, p => Assert.Equal(0, p.particleCount));

        float density = MotorModPlugin.TrailDensity.Value;
        try
        {
            ZInput.SetKey(KeyCode.W, true);
            Play.Seconds(2f);
            float speed = bike.SyncedSpeed;
            Assert.True(speed > 2f);
            // Per metre, the rate is 10 × (1 + speed / top speed), e.g. 9 m/s with a top speed of
            // 18 gives 15.
            Assert.All(trail, p => Assert.Equal(10f * (1f + speed / bike.m_definition.CfgTopSpeed.Value), p.emission.rateOverDistance.constant, 2));
            Assert.All(trail, p => Assert.True(p.particleCount > 0));
            MotorModPlugin.TrailDensity.Value = 2f;
            Play.Seconds(0.02f);
            // Density 2 doubles the base to 20; one 0.02 s step is enough for the change to apply.
            Assert.All(trail, p => Assert.Equal(20f * (1f + bike.SyncedSpeed / bike.m_definition.CfgTopSpeed.Value), p.emission.rateOverDistance.constant, 2));

            MotorModPlugin.Trails.Value = false;
            Play.Seconds(0.02f);
            // Turning trails off drops the rate to 0.
            Assert.All(trail, p => Assert.Equal(0f, p.emission.rateOverDistance.constant));
        }
        finally
        {
            MotorModPlugin.Trails.Value = true;
            MotorModPlugin.TrailDensity.Value = density;
        }
    }

    [Fact]
    public void TheTrailBurnsCreaturesOnceASecondButSparesPlayersAndTames()
    {
        MotorcycleController bike = Ride("hel");
        Character Creature(float side)
        {
            // Two boars, 1 m to each side and 6 m ahead, standing at y = 0, so the wheels pass
            // beside them.
            Vector3 at = bike.transform.position + bike.transform.right * side + bike.transform.forward * 6f;
            Character c = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(at.x, 0f, at.z), Quaternion.identity).GetComponent<Character>();
            c.SetMaxHealth(1000f);
            return c;
        }
        Character wild = Creature(1f), tame = Creature(-1f);
        tame.SetTamed(true);
        float rider = Play.Player.GetHealth();
        var hits = new List<(float time, float health)>();
        try
        {
            ZInput.SetKey(KeyCode.W, true);
            // W is held for the first 1.5 s and then released; each drop in the wild boar's health
            // is recorded with its time.
            for (float t = 0f; t < 4f; t += Time.deltaTime)
            {
                if (t > 1.5f) ZInput.SetKey(KeyCode.W, false);
                Play.Seconds(0.02f);
                float h = wild.GetHealth();
                if (h < (hits.Count > 0 ? hits[^1].health : 1000f)) hits.Add((Time.time, h));
            }
            Assert.True(hits.Count >= 2, "hits: " + hits.Count);
            for (int i = 0; i < hits.Count; i++)
            {
                // Each hit takes FireDamage once, and hits come at least 0.99 s apart.
                Assert.Equal(1000f - MotorModPlugin.FireDamage.Value * (i + 1), hits[i].health);
                if (i > 0) Assert.True(hits[i].time - hits[i - 1].time >= 0.99f);
            }
            // The tamed boar and the rider take no damage.
            Assert.Equal(1000f, tame.GetHealth());
            Assert.Equal(rider, Play.Player.GetHealth());
        }
        finally
        {
            ZNetScene.instance.Destroy(wild.gameObject);
            ZNetScene.instance.Destroy(tame.gameObject);
        }
    }

    [Fact]
    public void TheWakeSpraysOnWaterOnlyAndFasterWithSpeed()
    {
        MotorcycleController bike = Ride("hel");
        ParticleSystem[] wake = Emitters(bike, "Wake_");
        Assert.Equal(9, wake.Length);
        ParticleSystem crest = wake.Single(p => p.name == "Wake_aft_particles");
        ZInput.SetKey(KeyCode.W, true);
        Play.Seconds(1.5f);
        // On land, all nine wake emitters stay off and empty.
        Assert.All(wake, p => Assert.Equal((0f, 0f, 0), (p.emission.rateOverTime.constant, p.emission.rateOverDistance.constant, p.particleCount)));

        Floating.SetWater(0.5f, bike.transform.position, 500f);
        Play.Seconds(0.5f);
        float slow = crest.emission.rateOverTime.constant;
        Play.Seconds(1f);
        Assert.True(bike.OnWaterSynced);
        // On water, the crest's rate rises with speed between the two samples, and every emitter
        // has particles.
        Assert.True(crest.emission.rateOverTime.constant > slow && slow > 0f);
        Assert.All(wake, p => Assert.True(p.particleCount > 0, p.name));
        // With water at 0.5, the crest sits at a height of 0.53.
        Assert.Equal(0.53f, crest.transform.position.y, 3);

        // A puddle over the ground is land.
        Floating.SetWater(0.2f, bike.transform.position, 500f);
        Play.Seconds(0.1f);
        Assert.False(bike.OnWaterSynced);
        Assert.All(wake, p => Assert.Equal((0f, 0f), (p.emission.rateOverTime.constant, p.emission.rateOverDistance.constant)));
    }

    [Fact]
    public void RiderPoseSeatsTheRiderWithHandsOnTheGripsAndFeetOnThePegs()
    {
        // Nothing animates here, so the bones keep the pose they have; a pose left behind by a bike
        // removed under its rider goes, and the new one starts from these bones.
        RiderPose.Detach(Play.Player);
        Play.Seconds(0.02f);
        // The chest bone's up direction in the player's own space before mounting, the rest pose
        // the lean is measured from.
        Vector3 rest = Play.Player.transform.InverseTransformDirection(Bone(HumanBodyBones.UpperChest).up);
        MotorcycleController bike = Ride("hel");
        Play.Seconds(1f);
        RiderPose pose = Play.Player.GetComponentInChildren<RiderPose>();
        Assert.Same(bike, pose.m_bike);
        // The player stands exactly at the seat attach point.
        Assert.Equal(bike.m_attachPoint.position, Play.Player.transform.position);
        Transform frame = bike.BikeFrame;
        // Measured in the bike's frame from the seat marker, the hips sit SitDepth up.
        Vector3 hips = frame.InverseTransformPoint(Bone(HumanBodyBones.Hips).position) - frame.InverseTransformPoint(bike.m_seatMarker.position);
        Assert.Equal(MotorModPlugin.SitDepth.Value, hips.y, 3);
        // The torso leans forward by the bike's RiderLean plus what the arms need to reach the bars.
        float lean = Vector3.Angle(Play.Player.transform.TransformDirection(rest), Bone(HumanBodyBones.UpperChest).up);
        // The reach angle is the fourth space-separated word of the pose's status, parsed with the
        // invariant culture.
        float reach = float.Parse(pose.Status().Split(' ')[3], System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(bike.m_definition.CfgLean.Value + reach, lean, 0);
        // Each palm ends within 10 cm of its grip.
        Assert.True(Vector3.Distance(pose.LeftPalm.position, bike.m_gripLeft.position) < 0.1f);
        Assert.True(Vector3.Distance(pose.RightPalm.position, bike.m_gripRight.position) < 0.1f);

        ZInput.SetKey(KeyCode.W, true);
        Play.Seconds(1f);
        // While riding, the left foot's ankle is within 2 cm of the peg raised by AnkleHeight.
        Vector3 ankle = bike.m_footLeft.position + frame.up * MotorModPlugin.AnkleHeight.Value;
        Assert.True(Vector3.Distance(Bone(HumanBodyBones.LeftFoot).position, ankle) < 0.02f);
        ZInput.SetKey(KeyCode.W, false);

        // E gets off the bike and removes the pose.
        Play.Press(KeyCode.E);
        Assert.Null(Play.Player.GetDoodadController());
        Assert.Null(Play.Player.GetComponentInChildren<RiderPose>());
    }

    [Fact]
    public void TheSeatOffsetIsCountedOnceWithoutASeatMesh()
    {
        BikeDefinition hel = BikeDefinition.Find("hel");
        float up = hel.SeatOffsetUp.Value;
        try
        {
            hel.SeatOffsetUp.Value = 0.1f;
            MotorcycleController bike = Ride("hel");
            Play.Seconds(1f);
            Transform frame = bike.BikeFrame;
            // The marker carries the offset; the hips sit the sit depth above it, not the offset again.
            Assert.Equal(0.1f, frame.InverseTransformPoint(bike.m_seatMarker.position).y, 3);
            float hips = frame.InverseTransformPoint(Bone(HumanBodyBones.Hips).position).y;
            // The hips sit at 0.1 + SitDepth in the bike's frame, not at 0.2 + SitDepth.
            Assert.Equal(0.1f + MotorModPlugin.SitDepth.Value, hips, 3);
        }
        finally { hel.SeatOffsetUp.Value = up; }
    }
}
