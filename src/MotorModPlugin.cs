/*
 * Sets up the mod once when the plugin loads. Awake first checks for a command-line switch that
 * leaves the mod idle; otherwise it creates the Harmony instance, enables harness mode if
 * requested, binds the global settings into the static config fields and applies all patches. It
 * then loads asset bundles for each bike key through a per-key cache. It resolves each bike's
 * prefab, cloning it when the definition has a base, and binds every bike's own settings. Bikes
 * that ended up with a prefab are registered as hammer pieces with an icon tinted in their colour,
 * followed by vanilla parts, the console command and the soundtrack component. The static config
 * fields stay null until BindConfig has run, so code reading them must not run before Awake
 * finishes.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MotorMod.Harness;
using UnityEngine;

namespace MotorMod
{
    // The plugin and the bootstrap: config binding, bundle loading, bike and vanilla-part
    // registration, harness setup.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class MotorModPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id names the BepInEx plugin and the Harmony instance, so every patch applied in
        /// Awake is grouped under it.
        /// </summary>
        public const string PluginGuid = "com.solvino.valheim.motormod";
        public const string PluginName = "MotorMod";
        public const string PluginVersion = "0.8.0";

        /// <summary>
        /// Log and Instance are set at the very start of Awake, before the idle check, so both
        /// exist even in a session started with -nomotormod.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static MotorModPlugin Instance;

        /// <summary>
        /// Each ConfigEntry field below is assigned only in BindConfig; in an idle session they all
        /// stay null.
        /// </summary>
        internal static ConfigEntry<float> BarTurn, BarTurnFast;
        internal static ConfigEntry<float> SkullScale, SkullUp, SkullForward, SkullTilt, SkullTurn, SkullHeadShrink;

        internal static ConfigEntry<float> Coasting, ReverseSpeed, SteerResponse;
        internal static ConfigEntry<float> EngineVolume, HeadlightIntensity, HeadlightRange;
        internal static ConfigEntry<float> GripOffsetSide, GripOffsetUp, GripOffsetForward;
        internal static ConfigEntry<bool> DebugLog, UseFullStartup, HandsOnBars, Headlights;
        internal static ConfigEntry<float> GlowSize, GlowStrength;
        internal static ConfigEntry<float> SitDepth, AnkleHeight;
        internal static ConfigEntry<string> LampMaterials;

        internal static ConfigEntry<float> MaxHealth, HitDamageScale, CrashSpeed, CrashDamage;
        internal static ConfigEntry<float> FatalCrashSpeed,
            RamMinSpeed, RamDamage, ObjectMinSpeed, ObjectDamage;

        internal static ConfigEntry<bool> Glow, Sinking, Wake, DamageLook;
        internal static ConfigEntry<float> CruiseSinkRate, SinkSeconds, WakeSize;

        internal static ConfigEntry<bool> Trails, WheelieTimer;
        internal static ConfigEntry<float> TrailDensity, FireDamage;
        internal static ConfigEntry<KeyCode> WheelieKey;

        // Fuel and boost: Shift+E or the hotbar while the bike stands still refuels it.
        internal static ConfigEntry<bool> FuelEnabled;
        public static EffectList CrashBreakEffect;
        internal static ConfigEntry<float> TankKm, BoostBurn;

        /// <summary>
        /// Null when the saddlebag bundle is missing or lacks the asset; it is passed as it is to
        /// the setup of every bike.
        /// </summary>
        internal static GameObject SaddlebagPrefab;

        private Harmony _harmony;
        /// <summary>
        /// Maps a bundle key to its loaded bundle, and also holds null for keys whose load failed,
        /// so a missing file is looked for only once. The saddlebag bundle is loaded directly and
        /// is not stored here.
        /// </summary>
        private readonly Dictionary<string, AssetBundle> _bundles = new Dictionary<string, AssetBundle>();

        // One switch for all debug output. Harness mode forces it on.
        internal static bool Verbose =>
            (DebugLog != null && DebugLog.Value) || HarnessMode.Enabled;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Only an argument exactly equal to the switch counts; no prefix or case variant
            // matches.
            if (System.Array.Exists(System.Environment.GetCommandLineArgs(),
                a => a == "-nomotormod"))
            {
                Log.LogInfo("-nomotormod given: MotorMod stays idle this session " +
                    "(no patches, no bikes)");
                // Returning here skips everything below: no Harmony instance, no config, no
                // patches, no registered bikes.
                return;
            }

            _harmony = new Harmony(PluginGuid);

            // Harness mode is decided before the configs bind.
            if (HarnessMode.Requested()) HarnessMode.Enable(this, _harmony);

            BindConfig();
            // Patches every Harmony-annotated class in this assembly under the plugin's id; this
            // runs after the settings are bound, so the config fields are already set.
            _harmony.PatchAll(typeof(MotorModPlugin).Assembly);

            // The saddlebag is shared by every bike.
            AssetBundle commonBundle = LoadBundle("saddlebag");
            SaddlebagPrefab = commonBundle != null
                ? commonBundle.LoadAsset<GameObject>("Saddlebag") : null;
            if (SaddlebagPrefab == null)
            {
                Log.LogWarning("No saddlebag model: bikes have no saddlebags");
            }

            // One bundle per bike key; types with a base are cloned under their own prefab
            // name. No bundle: that bike is not registered.
            var prefabs = new Dictionary<BikeDefinition, GameObject>();
            // First pass: bikes sharing a BundleKey share one loaded bundle through the cache. A
            // bike whose bundle is missing gets no entry in prefabs.
            foreach (BikeDefinition bike in BikeDefinition.All)
            {
                AssetBundle assets = Bundle(bike.BundleKey);
                GameObject prefab = assets != null
                    ? assets.LoadAsset<GameObject>(bike.BundlePrefab) : null;
                // The bundle loaded but the named asset is absent; this is logged as an error and
                // the bike is left out, the same as a missing bundle.
                if (assets != null && prefab == null)
                {
                    Log.LogError($"Bundle {bike.BundleKey} has no prefab named " +
                                 $"{bike.BundlePrefab}");
                }
                if (prefab != null)
                {
                    // A bike without a base uses the bundle prefab directly. A bike with one gets
                    // a Jotunn clone under its own PrefabName, so several types can come from one
                    // bundle asset yet register as distinct prefabs.
                    prefabs[bike] = bike.BaseKey == null
                        ? prefab
                        : PrefabManager.Instance.CreateClonedPrefab(bike.PrefabName, prefab);
                }
            }

            // Every bike binds its config, also bikes without a prefab.
            foreach (BikeDefinition bike in BikeDefinition.All)
            {
                // Bound before the prefab check, so a bike without a model still has its settings
                // in the config file.
                bike.BindConfig(Config);
                if (!prefabs.TryGetValue(bike, out GameObject prefab) || prefab == null)
                {
                    continue;
                }
                // The indexer cannot miss here, because the first pass called Bundle for every
                // bike's key. The bundle is also non-null, since a prefab only exists when it
                // loaded.
                AssetBundle assets = _bundles[bike.BundleKey];
                // A missing icon asset yields null, and Tinted passes null through unchanged.
                Sprite icon = Tinted(assets.LoadAsset<Sprite>(bike.IconAsset), bike.IconTint);
                BikePrefabSetup.Configure(prefab, assets, bike, SaddlebagPrefab, icon);
                // Registered on the hammer in the Misc category, with the crafting station and
                // requirements taken from the bike definition.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
                {
                    Name = bike.DisplayName,
                    Description = bike.Description,
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = bike.CraftingStation,
                    Icon = icon,
                    Requirements = bike.Requirements
                }));
                // Prefab is set only after a successful registration; the loaded-bikes count at
                // the end counts exactly these.
                bike.Prefab = prefab;
                Log.LogInfo($"Registered {bike.DisplayName} ({bike.PrefabName}) as a " +
                            "hammer piece");
            }
            // Runs once after every bike has been handled, whether or not any bike registered.
            BikeVanillaParts.Register();

            CommandManager.Instance.AddConsoleCommand(new MotorCommand());

            // The soundtrack manager lives on the plugin's own GameObject, so it shares the
            // plugin's lifetime.
            gameObject.AddComponent<Soundtrack.SoundtrackManager>();

            // Example: with three definitions, one of which lacks a bundle, the log reports 2
            // bikes.
            Log.LogInfo($"{PluginName} {PluginVersion} loaded with " +
                        $"{System.Linq.Enumerable.Count(BikeDefinition.All, b => b.Prefab != null)} " +
                        $"bikes{(HarnessMode.Enabled ? " (harness mode)" : "")}");
        }

        /// <summary>
        /// Each Bind reads the entry from the plugin's config file under the given section and key,
        /// or writes the default when it is absent. The returned entry tracks later edits to the
        /// file, so readers see the current Value.
        /// </summary>
        private void BindConfig()
        {
            Coasting = Config.Bind("Ride", "Coasting", 1.2f,
                "Deceleration when the throttle is released, m/s^2.");
            ReverseSpeed = Config.Bind("Ride", "ReverseSpeed", 2.5f,
                "Max speed when pushing backwards, m/s.");
            SteerResponse = Config.Bind("Ride", "SteerResponse", 8f,
                "How fast steering input eases in and out (per second). Lower is smoother.");
            BarTurn = Config.Bind("Ride", "HandlebarTurn", 22f,
                "How far the handlebars, fork and front wheel turn at walking pace, degrees.");
            BarTurnFast = Config.Bind("Ride", "HandlebarTurnFast", 5f,
                "How far they turn at top speed, degrees (a fast bike turns by leaning).");
            DebugLog = Config.Bind("Debug", "RideLog", false,
                "Write ride details to the BepInEx log (throttle, steer and speed twice a " +
                "second, hits, crashes): for bug reports.");
            EngineVolume = Config.Bind("Sound", "EngineVolume", 0.8f,
                "Engine loudness, 0 to 1.");
            UseFullStartup = Config.Bind("Sound", "UseFullStartup", false,
                "Play the long cold start instead of the short one.");
            Headlights = Config.Bind("Headlight", "Enabled", true,
                "Headlights shine while the engine runs.");
            HeadlightIntensity = Config.Bind("Headlight", "Intensity", 3f, "Headlight brightness.");
            HeadlightRange = Config.Bind("Headlight", "Range", 40f, "Headlight reach, metres.");
            Glow = Config.Bind("Headlight", "Glow", false,
                "The soft glowing disc at the lamp. Off: only the beam lights the road ahead.");
            GlowSize = Config.Bind("Headlight", "GlowSize", 0.2f,
                "Size of the soft glow at the lamp, metres.");
            GlowStrength = Config.Bind("Headlight", "GlowStrength", 0.55f,
                "Brightness of the glow, 0 to 1.");
            MaxHealth = Config.Bind("Durability", "MaxHealth", 3000f,
                "Bike health (the hammer shows it as the game's condition bar and repairs it " +
                "near a forge). A troll club hit is about 70, a crash into a rock at 15 m/s " +
                "about 300.");
            HitDamageScale = Config.Bind("Durability", "HitDamageScale", 1f,
                "Multiplier on damage from creatures and weapons.");
            CrashSpeed = Config.Bind("Durability", "CrashSpeed", 8f,
                "Impact speed into terrain or buildings (m/s, straight into the surface) " +
                "below which crashes do no damage.");
            CrashDamage = Config.Bind("Durability", "CrashDamage", 100f,
                "Damage per m/s of impact speed above CrashSpeed (100: a head-on at plain top " +
                "speed costs about a quarter of a 3000-health bike; see FatalCrashSpeed for " +
                "the crash that breaks it outright).");
            FatalCrashSpeed = Config.Bind("Durability", "FatalCrashSpeed", 24f,
                "Impact speed (m/s, straight into the surface) from which a crash breaks the " +
                "bike outright, whatever its condition, and it goes up in a fireball: a " +
                "head-on at boost speed. A head-on at plain top speed is about 15.");
            DamageLook = Config.Bind("Durability", "DamageLook", true,
                "A damaged bike shows it: soot below 75 % health, heavy soot and engine smoke " +
                "below 25 %, and a burst of smoke with a metal crunch at each step down.");
            RamMinSpeed = Config.Bind("Durability", "RamMinSpeed", 4f,
                "The bike's own speed into a creature (m/s) needed to hurt it. A creature " +
                "walking into a parked or crawling bike takes nothing.");
            RamDamage = Config.Bind("Durability", "RamDamage", 4f,
                "Blunt damage to a rammed creature per m/s of the bike's speed into it " +
                "(15 m/s = 60). Each creature is hurt at most once a second.");
            ObjectMinSpeed = Config.Bind("Durability", "ObjectMinSpeed", 6f,
                "Impact speed (m/s, straight into it) needed to damage a building or other " +
                "breakable object.");
            ObjectDamage = Config.Bind("Durability", "ObjectDamage", 8f,
                "Blunt damage to a building or breakable object per m/s of impact speed " +
                "(15 m/s = 120). Trees and rocks need an axe or pickaxe and shrug it off.");
            Sinking = Config.Bind("Water", "Sinking", true,
                "A bike on water stays up only at boost speed (Shift+W) or in a wheelie; " +
                "otherwise it settles lower and lower, and swamped, the engine floods and " +
                "the bike breaks apart.");
            SinkSeconds = Config.Bind("Water", "SinkSeconds", 1.5f,
                "Seconds from standing still on water to swamped (then the engine floods " +
                "and 1.5 s later the bike breaks apart).");
            CruiseSinkRate = Config.Bind("Water", "CruiseSinkRate", 0.5f,
                "How fast a bike cruising without boost sinks, compared with standing still " +
                "(0.5 = half as fast: about 3 s to swamped at full speed).");
            Wake = Config.Bind("Water", "Wake", true,
                "Foam wake, bow spray and a rooster tail while riding on water (looks only).");
            WakeSize = Config.Bind("Water", "WakeSize", 1f,
                "Size of the wake and spray (1 = normal).");
            Trails = Config.Bind("Trails", "Enabled", true,
                "The bikes leave a trail of fire while moving (orange, blue or green). It " +
                "hurts enemies only, never players, tamed animals or buildings.");
            TrailDensity = Config.Bind("Trails", "Density", 1f,
                "How thick the trails are (1 = normal; they double at top speed).");
            FireDamage = Config.Bind("Trails", "FireDamage", 8f,
                "Fire damage to enemies in the flames (they also catch fire).");
            // One attributes object is shared by the three fuel settings, marking them admin-only
            // for Jotunn's config sync.
            ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            FuelEnabled = Config.Bind("Fuel", "Enabled", true, new ConfigDescription(
                "Bikes need fuel: Surtling cores, 1.33 km each, by Shift+E or from the " +
                "hotbar while the bike stands still. Off: they run forever.",
                null, adminOnly));
            // BepInEx clamps values outside the acceptable range to its nearest bound; a TankKm of
            // 0.5 in the file reads back as 1, and 500 as 200.
            TankKm = Config.Bind("Fuel", "TankKm", 6.67f, new ConfigDescription(
                "How far a full tank goes, kilometres (6.67: five Surtling cores).",
                new AcceptableValueRange<float>(1f, 200f), adminOnly));
            // Clamped to 1..5, so boosting never burns less fuel than plain riding.
            BoostBurn = Config.Bind("Fuel", "BoostBurn", 2f, new ConfigDescription(
                "Fuel use while boosting (Shift), against riding without it.",
                new AcceptableValueRange<float>(1f, 5f), adminOnly));
            SkullScale = Config.Bind("FlamingSkull", "Scale", 1f,
                "Size of a worn flaming skull (1 = the skeleton trophy's skull).");
            SkullUp = Config.Bind("FlamingSkull", "Up", 0f,
                "Move a worn skull up (+) or down (-), metres.");
            SkullForward = Config.Bind("FlamingSkull", "Forward", 0f,
                "Move a worn skull forward (+) or back (-), metres.");
            SkullTilt = Config.Bind("FlamingSkull", "Tilt", 0f,
                "Tilt a worn skull nose-down (+) or nose-up (-), degrees.");
            SkullTurn = Config.Bind("FlamingSkull", "Turn", 0f,
                "Turn a worn skull, degrees.");
            // The wearer's own head pokes through the mesh; shrink it a little.
            SkullHeadShrink = Config.Bind("FlamingSkull", "HeadShrink", 0.6f,
                "How small the wearer's own head becomes inside the skull, so the face does " +
                "not poke through (1 = as it is).");
            WheelieKey = Config.Bind("Wheelie", "Key", KeyCode.LeftControl,
                "Hold with throttle to lift the front; feather it to keep the wheelie up. " +
                "Overshooting just sets the front down.");
            WheelieTimer = Config.Bind("Wheelie", "ShowTime", true,
                "After a wheelie of 2 s or more, show how long it lasted.");
            LampMaterials = Config.Bind("Headlight", "LampMaterials", "glass|lens|lamp|light|reflektor|headl|przod",
                "Materials matching this pattern light up (emission) while the engine runs.");
            HandsOnBars = Config.Bind("Rider", "HandsOnBars", true,
                "Pull the rider's hands onto the handlebar grips.");
            // The soundtrack binds its own entries into the same config file here, in the middle
            // of the rider settings.
            Soundtrack.SoundtrackManager.BindConfig(Config);
            SitDepth = Config.Bind("Rider", "SitDepth", 0.08f,
                "Height of the rider's hip joint above the seat surface when seated, metres " +
                "(lower = sinks into the saddle).");
            AnkleHeight = Config.Bind("Rider", "AnkleHeight", 0.07f,
                "Height of the ankle joint above the footpeg when the sole rests on it, metres.");
            GripOffsetSide = Config.Bind("Rider", "GripOffsetSide", 0f,
                "Move every bike's grips outward (+) or inward (-), metres.");
            GripOffsetUp = Config.Bind("Rider", "GripOffsetUp", 0f,
                "Move every bike's grips up (+) or down (-), metres.");
            GripOffsetForward = Config.Bind("Rider", "GripOffsetForward", 0f,
                "Move every bike's grips forward (+) or back (-), metres.");
        }

        /// <summary>
        /// Gives the suffix of bundle file names: "osx" for the macOS player and editor, "win" for
        /// any other platform.
        /// </summary>
        private static string Platform()
        {
            return Application.platform == RuntimePlatform.OSXPlayer ||
                   Application.platform == RuntimePlatform.OSXEditor ? "osx" : "win";
        }

        // Cached per bundle key; a bundle that failed to load is cached as null.
        private AssetBundle Bundle(string key) =>
            _bundles.TryGetValue(key, out AssetBundle hit) ? hit : _bundles[key] = LoadBundle(key);

        // Tints the icon toward the bike's colour. The bundle texture is rendered into a
        // temporary target and read back from there. Without a graphics device the icon
        // stays as it is.
        private static Sprite Tinted(Sprite icon, Color tint)
        {
            // A tint with zero alpha means the bike asks for no tinting. A Null graphics device,
            // as in a headless server, has no render target to read back, so the icon is returned
            // untouched.
            if (icon == null || tint.a <= 0f ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return icon;
            }
            Texture2D source = icon.texture;
            Rect rect = icon.textureRect;
            // Bundle textures are usually not readable from the CPU, so the whole texture is first
            // drawn into a temporary GPU target of the same size.
            var target = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32);
            // The active render target is saved here and restored once the pixels are read, so
            // other rendering is not left pointing at the temporary target.
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, target);
            RenderTexture.active = target;
            // The readable copy is only as large as the sprite's own rect, so a sprite cut from an
            // atlas comes out cropped to itself.
            var readable = new Texture2D((int)rect.width, (int)rect.height,
                TextureFormat.RGBA32, false);
            // Reads from the active target, now the temporary one, starting at the sprite's offset
            // and writing to the copy's origin.
            readable.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            Color[] pixels = readable.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color pixel = pixels[i];
                // Each pixel moves 60 % of the way toward its brightness times the tint, boosted
                // by 1.25. Example: a red pixel (1, 0, 0) has luma 0.3. With tint (1, 0.5, 0) the
                // targets are 0.375 and 0.1875, so the result is about (0.625, 0.1125, 0). Alpha
                // is kept as it is.
                float luma = (0.3f * pixel.r) + (0.59f * pixel.g) + (0.11f * pixel.b);
                pixels[i] = new Color(
                    Mathf.Lerp(pixel.r, luma * tint.r * 1.25f, 0.6f),
                    Mathf.Lerp(pixel.g, luma * tint.g * 1.25f, 0.6f),
                    Mathf.Lerp(pixel.b, luma * tint.b * 1.25f, 0.6f),
                    pixel.a);
            }
            // Apply uploads the changed pixels to the GPU; without it the sprite would still show
            // the unchanged copy.
            readable.SetPixels(pixels);
            readable.Apply();
            // The new sprite spans the whole cropped texture with a centred pivot, keeping only
            // the original's pixels-per-unit.
            return Sprite.Create(readable,
                new Rect(0, 0, readable.width, readable.height),
                new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
        }

        /// <summary>
        /// Tries two paths in order and returns the first bundle that loads, or null. The path is
        /// the key plus a platform suffix, under the DLL's folder.
        /// </summary>
        private AssetBundle LoadBundle(string key)
        {
            // Bundles live in a bundles folder next to the DLL; the flat layout next to the
            // DLL is the fallback.
            string dir = System.IO.Path.GetDirectoryName(Info.Location);
            foreach (string path in new[]
            {
                System.IO.Path.Combine(dir, "bundles", key + "_" + Platform()),
                System.IO.Path.Combine(dir, key + "_" + Platform())
            })
            {
                // A missing file is skipped silently; only the final warning reports that neither
                // path existed.
                if (!System.IO.File.Exists(path)) continue;
                // On a failed load the result is null, which the Unity object's bool conversion
                // turns into false for the log line and the check below.
                AssetBundle loaded = AssetBundle.LoadFromFile(path);
                Log.LogInfo($"{key}: {System.IO.Path.GetFileName(path)} -> " +
                            (loaded ? "loaded" : "failed"));
                // A file that exists but fails to load does not end the search, so the flat path
                // is still tried after a bad file in the bundles folder.
                if (loaded) return loaded;
            }
            Log.LogWarning($"{key}: no bundle file found (looked for bundles/{key}_" +
                           $"{Platform()}); this bike is unavailable");
            // The null is stored by Bundle for this key, so a failed key is not searched again in
            // this session.
            return null;
        }
    }
}
