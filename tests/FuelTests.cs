/*
 * Tests a bike's fuel tank and saddlebags by acting as a player would: aiming at the bike and
 * pressing E, Shift+E or hotbar keys. Hands wraps those actions, and each FuelTests test spawns a
 * fresh bike after Play.Reset. The numbers the tests rely on are a 6670 m tank and 1334 m per
 * surtling core, so 5 cores fill an empty tank. Shift+E takes cores from the player's bag first
 * and then from the saddlebags. A hotbar key takes cores from the bag only.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

/// <summary>What the player does to a bike by hand: E, Shift+E and hotbar keys aimed at it.</summary>
public static class Hands
{
    /// <summary>
    /// CountItems matches the shared name, while Give adds by the prefab name "SurtlingCore".
    /// </summary>
    public const string Core = "$item_surtlingcore";

    public static void Give(Inventory inv, string item, int n) => inv.AddItem(item, n, 1, 0, 0, "");

    public static int Count(Inventory inv, string shared = Core) => inv.CountItems(shared);

    public static Inventory Bag => Play.Player.GetInventory();

    /// <summary>
    /// LeftShift and E are pressed in the same frame through Play.Use.
    /// </summary>
    public static void AltUse(GameObject at) => Play.Use(at, KeyCode.LeftShift, KeyCode.E);

    /// <summary>
    /// Null when no message has been shown since the last reset.
    /// </summary>
    public static string Last => Play.Messages.LastOrDefault();

    /// <summary>Mounts the bike with E, standing beside it.</summary>
    public static void Mount(MotorcycleController bike)
    {
        // Places the player one metre to the bike's right, beside it, before pressing E.
        Play.Player.transform.position = bike.transform.position + bike.transform.right;
        Play.Mount(bike);
    }

    /// <summary>Another peer's player in the saddle (or nobody, with 0).</summary>
    public static void RiddenBy(MotorcycleController bike, long user) =>
        bike.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_user, user);

    /// <summary>
    /// Horizontal distance only, so climbs and drops do not count as travel.
    /// </summary>
    public static float Flat(Vector3 a, Vector3 b) { Vector3 d = a - b; d.y = 0f; return d.magnitude; }
}

[Collection("game")]
public class FuelTests
{
    /// <summary>
    /// Taking the fixture makes sure the shared game is running before Reset touches it.
    /// </summary>
    public FuelTests(GameFixture game) { Play.Reset(); }

    [Fact]
    public void NewBikeIsEmptyUntilShiftEPoursCoresFromTheBagThenTheSaddlebags()
    {
        // A freshly spawned bike starts with an empty tank.
        MotorcycleController bike = Play.Spawn();
        Assert.True(bike.Fuel.Empty);  // (riding it empty: RidingTests)
        Hands.Give(Hands.Bag, "SurtlingCore", 4);
        Hands.Give(bike.Storage.GetInventory(), "SurtlingCore", 3);
        Hands.AltUse(bike.gameObject);
        // The 4 bag cores plus 1 from the saddlebags give 5 × 1334 m = 6670 m, exactly full. That
        // leaves 3 − 1 = 2 cores in the saddlebags.
        Assert.Equal("Fuel 100% (5 surtling core, 1 from the saddlebags)", Hands.Last);
        Assert.Equal(0, Hands.Count(Hands.Bag));
        Assert.Equal(2, Hands.Count(bike.Storage.GetInventory()));
        Assert.Equal(6670f, bike.Fuel.Metres, 1);
        string hover = bike.GetHoverText();
        Assert.Contains("Fuel 100%", hover);
        Assert.Contains("[<color=yellow><b>Shift + E</b></color>] Fill tank (Surtling core)", hover);
        Assert.Contains("[<color=yellow><b>1-8</b></color>] Add Surtling core", hover);

        Hands.Mount(bike);
        Assert.True(bike.EngineOn);
    }

    [Fact]
    public void FillRoundsUpNearlyFullAndIsRefusedWhenFullEmptyRiddenRollingOrOpen()
    {
        MotorcycleController bike = Play.Spawn();
        GameObject bags = bike.Storage.gameObject;
        // Shift+E on the saddlebags object also tries to fill the tank, and with no cores anywhere
        // it reports that.
        Hands.AltUse(bags);
        Assert.Equal("No surtling core in your bag or the saddlebags", Hands.Last);

        // 1500 m free takes two cores of 1334 m, the tank capped at its 6670 m.
        bike.Fuel.SetFraction(1f - 1500f / 6670f);
        Hands.Give(Hands.Bag, "SurtlingCore", 5);
        Hands.AltUse(bags);
        Assert.Equal("Fuel 100% (2 surtling core)", Hands.Last);
        // Five cores were given and two were used, so three remain.
        Assert.Equal(3, Hands.Count(Hands.Bag));
        Assert.Equal(6670f, bike.Fuel.Metres, 1);
        Hands.AltUse(bike.gameObject);
        Assert.Equal("The tank is full", Hands.Last);

        bike.Fuel.SetFraction(0.5f);
        // Any nonzero user in the bike's ZDO counts as another peer in the saddle. Setting it back
        // to 0 clears it.
        Hands.RiddenBy(bike, 424242L);
        Hands.AltUse(bike.gameObject);
        Assert.Equal("Someone is riding it", Hands.Last);
        Hands.RiddenBy(bike, 0L);

        ZDO zdo = bike.GetComponent<ZNetView>().GetZDO();
        // While s_inUse is set, the saddlebags count as open somewhere, so filling is refused.
        zdo.Set(ZDOVars.s_inUse, 1);
        Hands.AltUse(bike.gameObject);
        Assert.Equal("Someone has the saddlebags open", Hands.Last);
        zdo.Set(ZDOVars.s_inUse, 0);

        Hands.Mount(bike);
        // After a second of throttle, E gets off while the bike is still rolling. Standing is
        // false, so the fill hint is hidden and Shift+E is refused without taking a core.
        Play.Hold(1f, KeyCode.W);
        Play.Press(KeyCode.E);
        Assert.False(bike.Standing);
        Assert.DoesNotContain("Fill tank", bike.GetHoverText());
        Hands.AltUse(bike.gameObject);
        Assert.Equal("Stop the bike before filling the tank", Hands.Last);
        Assert.Equal(3, Hands.Count(Hands.Bag));
    }

    [Fact]
    public void HotbarCoreFillsFromTheBagOnlyAndOtherItemsAreNotTaken()
    {
        MotorcycleController bike = Play.Spawn();
        Hands.Give(Hands.Bag, "SurtlingCore", 2);
        Hands.Give(Hands.Bag, "Wood", 5);
        Hands.Give(Hands.Bag, "Coal", 5);
        Hands.Give(bike.Storage.GetInventory(), "SurtlingCore", 3);
        // Given in that order, the cores sit in hotbar slot 1, wood in slot 2 and coal in slot 3.
        // Slots 2 and 3 must do nothing and show no message.
        Play.Use(bike.gameObject, KeyCode.Alpha2);
        Play.Use(bike.gameObject, KeyCode.Alpha3);
        Assert.Equal(0f, bike.Fuel.Metres);
        Assert.Equal(5, Hands.Count(Hands.Bag, "$item_wood"));
        Assert.Equal(5, Hands.Count(Hands.Bag, "$item_coal"));
        Assert.DoesNotContain(Play.Messages, m => m.Contains("tank") || m.Contains("Fuel"));

        Play.Use(bike.gameObject, KeyCode.Alpha1);
        // Two cores give 2 × 1334 = 2668 m, which is 40 % of 6670. The pattern also accepts any
        // shown percentage from 40 to 49. The saddlebag cores stay untouched.
        Assert.Matches(@"^Fuel 4\d% \(2 surtling core\)$", Hands.Last);
        Assert.Equal(2668f, bike.Fuel.Metres, 1);
        Assert.Equal(0, Hands.Count(Hands.Bag));
        Assert.Equal(3, Hands.Count(bike.Storage.GetInventory()));
    }

    [Fact]
    public void RidingBurnsTheDistanceBoostingTwiceWarnsAt20And10OnceAndStopsWhenEmpty()
    {
        MotorcycleController bike = Play.Spawn(fuel: 100);
        Hands.Mount(bike);
        ZInput.SetKey(KeyCode.W, true);
        // Fuel burnt per metre of flat travel must be about 1 normally and 2 with Shift held,
        // within 5 %.
        foreach (float rate in new[] { 1f, 2f })
        {
            ZInput.SetKey(KeyCode.LeftShift, rate > 1f);
            Vector3 at = bike.transform.position;
            float before = bike.Fuel.Metres;
            Play.Seconds(1f);
            Assert.InRange((before - bike.Fuel.Metres) / Hands.Flat(bike.transform.position, at), rate * 0.95f, rate * 1.05f);
        }
        ZInput.SetKey(KeyCode.LeftShift, false);

        // Sets the tank 10 m above 20 % so that riding crosses the threshold within the 3 s
        // allowed.
        bike.Fuel.SetFraction(0.2f + 10f / 6670f);
        Assert.True(EngineLoop.RunUntil(() => Play.Messages.Contains("Fuel low: 20 %"), 3f));
        bike.Fuel.SetFraction(0.1f + 10f / 6670f);
        Assert.True(EngineLoop.RunUntil(() => Play.Messages.Contains("Fuel very low: 10 %"), 3f));
        Play.Seconds(0.5f);
        bike.Fuel.SetFraction(5f / 6670f);
        Assert.True(EngineLoop.RunUntil(() => Play.Messages.Contains("Out of fuel"), 3f));
        Assert.False(bike.EngineOn);
        Assert.Equal(0f, bike.Fuel.Metres);
        // With the engine off, the bike coasts until it stands still.
        Assert.True(EngineLoop.RunUntil(() => bike.Standing, 20f));
        ZInput.SetKey(KeyCode.W, false);
        // Each warning appears exactly once, even though the bike stayed below each threshold
        // afterwards.
        Assert.Single(Play.Messages, m => m == "Fuel low: 20 %");
        Assert.Single(Play.Messages, m => m == "Fuel very low: 10 %");
        Assert.Single(Play.Messages, m => m == "Out of fuel");
    }

    [Fact]
    public void FuelOffReadsFullNeverBurnsRefusesCoresAndShiftEMounts()
    {
        MotorcycleController bike = Play.Spawn();
        try
        {
            bike.Fuel.SetFraction(0.5f);
            // The finally block turns fuel back on, since the setting is shared by every later
            // test.
            MotorModPlugin.FuelEnabled.Value = false;
            // The stored half tank now reads as full.
            Assert.Equal(1f, bike.Fuel.Fraction);
            Assert.DoesNotContain("Fuel", bike.GetHoverText());
            Hands.Give(Hands.Bag, "SurtlingCore", 1);
            Play.Use(bike.gameObject, KeyCode.Alpha1);
            Assert.Equal("Fuel is switched off on this world", Hands.Last);
            Assert.Equal(1, Hands.Count(Hands.Bag));

            Play.Player.transform.position = bike.transform.position + bike.transform.right;
            // With fuel off, Shift+E mounts the bike instead of filling it.
            Hands.AltUse(bike.gameObject);
            Assert.Same(bike, Play.Player.GetDoodadController());
            Assert.True(bike.EngineOn);
            Vector3 at = bike.transform.position;
            Play.Hold(1f, KeyCode.W);
            Assert.True(Hands.Flat(bike.transform.position, at) > 2f);
            // 3335 m is the half tank set earlier, so riding more than 2 m burnt nothing.
            Assert.Equal(3335f, bike.Fuel.Metres, 1);
        }
        finally { MotorModPlugin.FuelEnabled.Value = true; }
    }

    [Fact]
    public void SaddlebagsAreTwoSlotsThatOpenOnAParkedBikeButNotARiddenOne()
    {
        MotorcycleController bike = Play.Spawn();
        Inventory inv = bike.Storage.GetInventory();
        // The saddlebags are two slots wide and one slot high.
        Assert.Equal((2, 1), (inv.GetWidth(), inv.GetHeight()));
        // The saddlebags' hover text shows the bike's fuel, which is 0 % on a new bike.
        Assert.Contains("Fuel 0%", bike.Storage.GetHoverText());

        Hands.RiddenBy(bike, 424242L);
        Play.Use(bike.Storage.gameObject, KeyCode.E);
        Assert.Equal("Someone is riding it", Hands.Last);
        Assert.False(InventoryGui.IsVisible());
        Hands.RiddenBy(bike, 0L);

        Play.Use(bike.Storage.gameObject, KeyCode.E);
        // E on a parked bike's saddlebags opens them as the current container. Hiding the GUI
        // afterwards leaves nothing open for the next test.
        Assert.Same(bike.Storage, InventoryGui.instance.GetCurrentContainer());
        Assert.True(bike.BagsOpen);
        InventoryGui.instance.Hide();
    }
}
