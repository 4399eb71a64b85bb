using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace MotorMod;

/// <summary>One kind of bike: its prefab to copy, its recipe and its config section.</summary>
public class BikeDefinition
{
    public string Key;            // config section
    public string PrefabName;
    public string DisplayName;
    public string Description;
    public string BaseKey;        // key of the bike a variant was made from; null on the original
    public Color IconTint;
    public string CraftingStation = CraftingStations.Forge;
    public string Pose = "attach_lox"; // rider animation while riding: attach_lox, attach_chair...
    public RequirementConfig[] Requirements;
    public GameObject Prefab;

    /// <summary>Speed and steering model defaults, bound as config entries.</summary>
    public float WheelieEase = 1f; // wheelie difficulty: above 1 slower and easier to hold, below 1 quicker and harder.
    public float TopSpeed = 16f;
    public float Acceleration = 5f;
    public float BrakeForce = 9f;
    public float TurnRateSlow = 60f;   // degrees per second at rest
    public float TurnRateFast = 28f;   // degrees per second at top speed
    public float LeanAngle = 22f;      // visual lean into turns at speed, degrees
    public float BoostMultiplier = 2f; // top speed while holding Run
    public float Terrain = 0.5f;       // 0..1 ride quality
    public float Lean = 12f;           // rider torso toward the bars, degrees
    public float LeanMax = 30f;        // most extra lean added when the grips are out of reach

    /// <summary>Fuel: the item prefab name the bike takes and the metres one item adds.</summary>
    public string FuelItem;
    public float FuelMetres;

    // Footpeg spot defaults; a bike that differs defines its own here.
    public float DefaultFootForward = 0.55f;
    public float DefaultFootUp = 0.38f;
    public float DefaultFootSide = 0.32f;

    private static RequirementConfig R(string item, int n) => new RequirementConfig(item, n);

    /// <summary>One bike, plus two colour variants: the same model and numbers, with the
    /// skeleton trophy in the recipe swapped for the variant's own trophy and the flame
    /// swapped for the trophy's colour.</summary>
    private static List<BikeDefinition> Roster()
    {
        var hel = new BikeDefinition
        {
            Key = "hel", PrefabName = "HelCycle", DisplayName = "Hel Cycle",
            Description = "Silver, bone and a skull that remembers being alive.",
            WheelieEase = 0.85f,
            TopSpeed = 18f, Acceleration = 6f, TurnRateSlow = 60f, TurnRateFast = 28f, Terrain = 0.3f,
            Lean = 0f, DefaultSeatForward = -0.1f, DefaultFootForward = 0.6f, DefaultFootUp = 0.45f, DefaultFootSide = 0.34f,
            FuelItem = "SurtlingCore", FuelMetres = 1334f,
            Requirements = new[] { R("Silver", 40), R("Iron", 10), R("BoneFragments", 50),
                R("SurtlingCore", 8), R("TrophySkeleton", 1), R("Chain", 4) }
        };
        return new List<BikeDefinition>
        {
            hel,
            Variant(hel, "wraith", "WraithCycle", "Wraith Cycle",
                "The Hel Cycle's cold twin. Its flames burn blue, like the lights the wraiths carry through the swamp at night.",
                "fire_blue", "TrophyWraith", new Color(0.55f, 0.75f, 1f, 1f)),
            Variant(hel, "draugr", "DraugrCycle", "Draugr Cycle",
                "The Hel Cycle risen from the swamp. Its flames burn green as rot.",
                "fire_green", "TrophyDraugr", new Color(0.55f, 1f, 0.55f, 1f))
        };
    }

    private static BikeDefinition Variant(BikeDefinition b, string key, string prefab, string name,
        string description, string trail, string trophy, Color tint)
    {
        // Shallow copy: every tuning value carries over, and Requirements is replaced below so
        // variants never share the base's array.
        var v = (BikeDefinition)b.MemberwiseClone();
        v.Key = key;
        v.PrefabName = prefab;
        v.DisplayName = name;
        v.Description = description;
        v.Trail = trail;
        v.BaseKey = b.Key;
        v.IconTint = tint;
        // Only the skeleton trophy is swapped; every other item and each amount stay as in the
        // base recipe.
        v.Requirements = Array.ConvertAll(b.Requirements,
            r => r.Item == "TrophySkeleton" ? R(trophy, r.Amount) : R(r.Item, r.Amount));
        return v;
    }

    /// <summary>
    /// Built once on type load, so a variant sees the base's values as written in Roster, not any
    /// later config change.
    /// </summary>
    public static readonly List<BikeDefinition> All = Roster();

    /// <summary>Resolve a free-form name: exact key, then prefix on key or display name.</summary>
    public static BikeDefinition Find(string nameOrKey)
    {
        if (string.IsNullOrEmpty(nameOrKey)) return null;
        // Keys are matched against the lower-cased input, so keys must stay lower case to be found
        // exactly.
        string n = nameOrKey.ToLowerInvariant();
        // Exact key wins first; otherwise the first bike in roster order whose key, prefab or
        // display name starts with the input, so "hel" and short prefixes resolve to the earliest
        // match.
        return All.Find(d => d.Key == n)
            ?? All.Find(d => d.Key.StartsWith(n) || d.PrefabName.ToLowerInvariant().StartsWith(n)
                          || d.DisplayName.ToLowerInvariant().StartsWith(n));
    }

    public static BikeDefinition ForObject(string gameObjectName)
    {
        // Object names are the prefab name, optionally with (Clone).
        return All.Find(d => gameObjectName.StartsWith(d.PrefabName));
    }

    public ConfigEntry<float> CfgTopSpeed, CfgAcceleration, CfgBrakeForce, CfgTurnRateSlow, CfgTurnRateFast,
        CfgLeanAngle, CfgBoostMultiplier, CfgTerrain,
        SeatOffsetUp, SeatOffsetForward, SeatOffsetSide, Scale;
    // Grip rest position is per bike.
    public ConfigEntry<float> GripOffsetUp, GripOffsetSide, GripOffsetForward;
    public ConfigEntry<string> CfgPose;
    /// <summary>
    /// The Cfg prefix keeps these entries distinct from the plain default fields of the same
    /// meaning.
    /// </summary>
    public ConfigEntry<float> CfgWheelieEase, CfgLean, CfgLeanMax; // named apart from the plain defaults

    public void BindConfig(ConfigFile config)
    {
        CfgTopSpeed = config.Bind(Key, "TopSpeed", TopSpeed, "Top speed, metres per second.");
        CfgAcceleration = config.Bind(Key, "Acceleration", Acceleration, "Throttle acceleration, m/s^2.");
        CfgBrakeForce = config.Bind(Key, "BrakeForce", BrakeForce, "Braking deceleration, m/s^2.");
        CfgTurnRateSlow = config.Bind(Key, "TurnRateSlow", TurnRateSlow, "Turn rate at walking pace, degrees per second.");
        CfgTurnRateFast = config.Bind(Key, "TurnRateFast", TurnRateFast, "Turn rate at top speed, degrees per second.");
        CfgLeanAngle = config.Bind(Key, "LeanAngle", LeanAngle, "Visual lean into turns at speed, degrees.");
        CfgBoostMultiplier = config.Bind(Key, "BoostMultiplier", BoostMultiplier, "Top speed multiplier while holding Run.");
        CfgTerrain = config.Bind(Key, "Terrain", Terrain, "0 to 1: how well the bike keeps speed and composure over bumps and slopes.");
        CfgWheelieEase = config.Bind(Key, "WheelieEase", WheelieEase,
            "Wheelie difficulty: above 1 slower and easier, below 1 quicker and harder.");
        CfgPose = config.Bind(Key, "Pose", Pose,
            "Rider animation while riding (attach_lox reaches forward, attach_chair sits upright).");
        // The config key is RiderLean, not Lean, so it does not read as the turn lean angle.
        CfgLean = config.Bind(Key, "RiderLean", Lean,
            "Torso lean toward the bars, degrees; more is added automatically when the grips are out of reach.");
        CfgLeanMax = config.Bind(Key, "RiderLeanMax", LeanMax,
            "Most extra lean the rider adds to reach the grips, degrees. Beyond that the arms stretch and the shoulders roll forward instead.");
        FootForward = config.Bind(Key, "FootForward", DefaultFootForward, "Footpegs ahead of the seat, metres.");
        FootUp = config.Bind(Key, "FootUp", DefaultFootUp, "Footpeg height above the ground, metres.");
        FootSide = config.Bind(Key, "FootSide", DefaultFootSide, "Footpegs out from the centre line, metres.");
        SeatOffsetUp = config.Bind(Key, "SeatOffsetUp", DefaultSeatUp,
            "Raise (+) or lower (-) the rider on the seat, metres. Re-mount after \"motor reload\".");
        SeatOffsetForward = config.Bind(Key, "SeatOffsetForward", DefaultSeatForward,
            "Move the rider forward (+) or back (-) on the seat, metres.");
        SeatOffsetSide = config.Bind(Key, "SeatOffsetSide", 0f,
            "Move the rider to the right (+) or left (-), metres.");
        Scale = config.Bind(Key, "Scale", 1f, "Extra size multiplier applied to the whole bike (1 = as modelled).");
        GripOffsetUp = config.Bind(Key, "GripOffsetUp", DefaultGripUp,
            "Move this bike's grips up (+) or down (-), metres. Hands follow.");
        GripOffsetSide = config.Bind(Key, "GripOffsetSide", DefaultGripSide,
            "Move this bike's grips outward (+) or inward (-), metres.");
        GripOffsetForward = config.Bind(Key, "GripOffsetForward", DefaultGripForward,
            "Move this bike's grips forward (+) or back (-), metres.");
        BagForward = config.Bind(Key, "SaddlebagForward", DefaultBagForward,
            "Move the saddlebags forward (+) or back (-) from the rear axle, metres. They sit just outside the bike at that spot.");
        BagUp = config.Bind(Key, "SaddlebagUp", DefaultBagUp,
            "Raise (+) or lower (-) the saddlebags, metres.");
        BagScale = config.Bind(Key, "SaddlebagScale", DefaultBagScale,
            "Size of the saddlebags (1 = 38 cm wide).");
    }

    public float DefaultBagForward, DefaultBagUp;
    public float DefaultSeatForward, DefaultSeatUp;
    public float DefaultGripUp, DefaultGripSide, DefaultGripForward;

    /// <summary>Footpeg entries, bound as FootForward/FootUp/FootSide.</summary>
    public ConfigEntry<float> FootForward, FootUp, FootSide;

    public ConfigEntry<float> BagForward, BagUp, BagScale;
    public float DefaultBagScale = 0.85f;

    /// <summary>Bundle key to load from: a variant uses its base's.</summary>
    public string BundleKey => BaseKey ?? Key;
    /// <summary>
    /// Throws if BaseKey names no bike in All.
    /// </summary>
    public string BundlePrefab => BaseKey == null ? PrefabName : All.Find(d => d.Key == BaseKey).PrefabName;

    /// <summary>Icon asset name; a colour variant borrows its base's.</summary>
    public string IconAsset => BundleKey + "_icon";

    /// <summary>Flame particle to spawn behind the tail.</summary>
    public string Trail = "fire";
}
