/*
 * Runs an automated test mode for the motorcycle mod, switched on by a command-line flag. Enable
 * points save data at a sandbox folder under the plugin directory, patches the main menu and game
 * startup, and adds a HarnessRunner component. Once the menu has started, a coroutine checks that
 * the sandbox path is active, then loads or creates a local world and enters it with an empty
 * profile name. While the mode is on, Harmony prefixes block player input. SinkTest drives a bike
 * through boost, cruise and wheelie phases, brakes it until it sinks, and writes readings to log
 * and failures to errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MotorMod.Harness
{
    public partial class HarnessRunner : MonoBehaviour
    {
        /// <summary>
        /// A destroyed bike compares equal to null through Unity's overloaded ==, and the test uses
        /// that to detect sinking. After each phase the bike is checked, and the later phases are
        /// skipped once it is gone.
        /// </summary>
        private IEnumerator SinkTest(BikeDefinition def, MotorcycleController bike, Player player, List<string> log, List<string> errors)
        {
            BikeHealth health = bike.GetComponent<BikeHealth>();
            // -1 stands for a bike with no BikeHealth component, and the log prints it that way.
            float healthBefore = health ? health.Health : -1f;
            // Writes the local player's ID into the private m_creator field of the bike's Piece
            // through Traverse.
            Traverse.Create(bike.GetComponent<Piece>()).Field("m_creator").SetValue(Game.instance.GetPlayerProfile().GetPlayerID());
            List<string> notes = new List<string>();

            // The first phase runs with m_noSink set, so the bike can reach speed before sinking
            // is allowed.
            bike.m_noSink = true;
            yield return Drive(bike, "Shift+W, held up", 4f, 1f, true, false, notes);
            bike.m_noSink = false;
            yield return Drive(bike, "Shift+W", 3f, 1f, true, false, notes);
            // The 9.99 placeholder is only used when the bike is already gone, and that case ends
            // at the null check below before any depth is compared.
            float boostDepth = bike != null ? bike.SinkDepth : 9.99f;
            if (bike != null)
                yield return Drive(bike, "W only", 1f, 1f, false, false, notes);
            float cruiseDepth = bike != null ? bike.SinkDepth : 9.99f;
            if (bike != null)
                yield return Drive(bike, "Shift+W again", 2f, 1f, true, false, notes);
            float reboostDepth = bike != null ? bike.SinkDepth : 9.99f;
            if (bike != null)
                yield return Drive(bike, "wheelie, W only", 3f, 1f, false, true, notes);

            if (bike == null)
            {
                errors.Add(def.Key + ": sank during the planing phases (" + string.Join("; ", notes) + ")");
                yield break;
            }

            float wheelieDepth = bike.SinkDepth;
            // Clears the forced boost and wheelie overrides before the braking run.
            bike.m_forceBoost = false;
            bike.m_forceWheelie = -1;
            log.Add(string.Format("{0}: sink 1: {1}; health {2:0} -> {3:0}", def.Key, string.Join("; ", notes), healthBefore, health ? health.Health : -1f));
            // Boost and re-boost must keep the depth at or under 0.05 m. The wheelie may reach 0.1
            // m.
            if (boostDepth > 0.05f)
                errors.Add(string.Format("{0}: at boost speed it did not stay up ({1:0.00} m)", def.Key, boostDepth));
            // Cruising must sit at least 0.15 m deeper than at boost. For example, a boost depth
            // of 0.02 needs a cruise depth of at least 0.17.
            if (cruiseDepth < boostDepth + 0.15f)
                errors.Add(def.Key + ": cruising without boost did not sink");
            if (reboostDepth > 0.05f)
                errors.Add(string.Format("{0}: boost did not lift it back up ({1:0.00} m)", def.Key, reboostDepth));
            if (wheelieDepth > 0.1f)
                errors.Add(string.Format("{0}: it sank during the wheelie ({1:0.00} m)", def.Key, wheelieDepth));

            // Records the drops already present, so LooseItems can leave them out when it counts
            // what the wreck left behind.
            HashSet<int> dropsBefore = DropsNow();
            // The negative forced throttle is the braking phase. The first frame where speed falls
            // under 0.5 records stoppedAt and sets the throttle to 0, which happens only once.
            bike.m_forceThrottle = -1f;
            float start = Time.time;
            float swampedAt = -1f;
            float brokeAt = -1f;
            float stoppedAt = -1f;
            float nextSample = 0f;
            Vector3 lastPosition = bike.transform.position;
            List<string> samples = new List<string>();
            // Polls every frame for up to 20 s and stops early when the bike is destroyed.
            // lastPosition is refreshed each frame while the bike exists, so it holds the last
            // spot before destruction, and the item searches are centred there.
            while (Time.time - start < 20f)
            {
                yield return null;
                if (bike == null)
                {
                    brokeAt = Time.time - start;
                    break;
                }
                lastPosition = bike.transform.position;
                if (stoppedAt < 0f && Mathf.Abs(bike.Speed) < 0.5f)
                {
                    stoppedAt = Time.time - start;
                    bike.m_forceThrottle = 0f;
                }
                if (swampedAt < 0f && bike.Swamped)
                    swampedAt = Time.time - start;
                // nextSample starts at 0, so the first frame always records a sample. After that
                // one is taken every 0.5 s, written as depth@speed, for example "0.42@7".
                if (Time.time >= nextSample)
                {
                    nextSample = Time.time + 0.5f;
                    samples.Add(string.Format("{0:0.00}@{1:0}", bike.SinkDepth, bike.Speed));
                }
            }

            // True only when the loop ended because the bike was destroyed, not because the 20 s
            // ran out.
            bool sank = bike == null;
            // Gives dropped items 4 s to settle before they are counted.
            yield return new WaitForSeconds(4f);

            var (piles, items, depth, names) = LooseItems(lastPosition, 15f, dropsBefore);
            var (bags, bagItems, _) = WreckBags(lastPosition, 15f);
            // The expected item count is the sum of the recipe amounts. Requirements of 5 and 3
            // expect 8 items in loose piles.
            int recipe = def.Requirements.Sum(r => r.Amount);
            log.Add(string.Format("{0}: sink 2, braking from cruise: stopped at {1:0.0} s, swamped at {2:0.0} s, {3} (depth@speed every 0.5 s: {4}); rider attached {5}, on a bike {6}, swimming {7}; {8} items (recipe {9}) in {10} piles ({11}), {12:0.0} m under the surface on average; {13} wreck bag(s) holding {14}",
                def.Key, stoppedAt, swampedAt,
                sank ? string.Format("broke apart at {0:0.0} s", brokeAt) : "STILL THERE after 20 s",
                string.Join(" ", samples), player.IsAttached(), player.GetDoodadController() != null, player.IsSwimming(),
                items, recipe, piles, names, depth, bags, bagItems));
            if (!sank)
                errors.Add(def.Key + ": the bike never sank");
            // Checked whether or not the bike sank.
            if (player.GetDoodadController() != null)
                errors.Add(def.Key + ": the rider still holds the controls after the bike broke");
            if (sank && items != recipe)
                errors.Add(string.Format("{0}: {1} of {2} items went down with the sunk bike", def.Key, items, recipe));
            if (bags > 0)
                errors.Add(def.Key + ": a wreck bag came up for the bike's materials");
            // Optional callback that receives the last known bike position.
            m_sinkShot?.Invoke(lastPosition);
        }
    }

    [HarmonyPatch]
    internal static class HarnessInputLock
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, and __result becomes its
        /// return value. So while the mode is on, TakeInput reports false for both Player and
        /// PlayerController. With the mode off the prefix returns true and the original method
        /// runs.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPrefix]
        private static bool PlayerTakeInput(ref bool __result)
        {
            if (!HarnessMode.Enabled)
                return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        [HarmonyPrefix]
        private static bool ControllerTakeInput(ref bool __result)
        {
            if (!HarnessMode.Enabled)
                return true;
            __result = false;
            return false;
        }
    }

    internal static class HarnessMode
    {
        public const string Flag = "-motorharness";
        public const string WorldName = "Harness";
        public const string WorldSeed = "motorharness";

        /// <summary>
        /// Makes AfterMenuStart launch AutoStart only once per process, even if the menu's Start
        /// runs again.
        /// </summary>
        private static bool s_started;

        public static bool Enabled { get; private set; }

        public static string Dir { get; private set; }

        public static string SaveDir { get; private set; }

        public static bool Requested()
        {
            // Requires an argument that exactly matches Flag. Prefixes or different casing do not
            // count.
            return Array.Exists(Environment.GetCommandLineArgs(), a => a == Flag);
        }

        /// <summary>
        /// The save path is set and Enabled is true before the startup patches are added. The
        /// input-lock prefixes and SandboxActive both depend on that state.
        /// </summary>
        public static void Enable(MotorModPlugin plugin, Harmony harmony)
        {
            Dir = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "harness");
            SaveDir = Path.Combine(Dir, "save");
            Directory.CreateDirectory(SaveDir);
            Utils.SetSaveDataPath(SaveDir);
            Enabled = true;
            Application.runInBackground = true;

            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"),
                prefix: new HarmonyMethod(typeof(HarnessMode), nameof(BeforeMenuAwake)));
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Start"),
                postfix: new HarmonyMethod(typeof(HarnessMode), nameof(AfterMenuStart)));
            harmony.Patch(AccessTools.Method(typeof(Game), "Awake"),
                prefix: new HarmonyMethod(typeof(HarnessMode), nameof(BeforeGameAwake)));

            plugin.gameObject.AddComponent<HarnessRunner>();
            File.Delete(Path.Combine(Dir, "ready.json"));
            MotorModPlugin.Log.LogWarning("HARNESS MODE: save folder is " + SaveDir + "; no character is picked; world 'Harness' is local only");
        }

        /// <summary>
        /// Returns false if Enable never ran. Otherwise it compares full paths with any trailing
        /// '/' removed, so ".../save/" and ".../save" match.
        /// </summary>
        public static bool SandboxActive()
        {
            if (!Enabled || string.IsNullOrEmpty(SaveDir))
                return false;
            string path = Utils.GetSaveDataPath(FileHelpers.FileSource.Local);
            return !string.IsNullOrEmpty(path)
                && Path.GetFullPath(path).TrimEnd('/') == Path.GetFullPath(SaveDir).TrimEnd('/');
        }

        private static void ApplyWindow()
        {
            Application.runInBackground = true;
            // The resolution changes only when the game is fullscreen or wider than 1400 pixels.
            // Then it becomes a 1280x800 window.
            if (Screen.fullScreen || Screen.width > 1400)
                Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
        }

        /// <summary>
        /// This prefix and BeforeGameAwake reapply the sandbox save path and the window settings
        /// before the menu's and the game's own Awake run.
        /// </summary>
        private static void BeforeMenuAwake()
        {
            Utils.SetSaveDataPath(SaveDir);
            ApplyWindow();
        }

        private static void BeforeGameAwake()
        {
            Utils.SetSaveDataPath(SaveDir);
            ApplyWindow();
        }

        private static void AfterMenuStart(FejdStartup __instance)
        {
            if (s_started)
                return;
            s_started = true;
            __instance.StartCoroutine(AutoStart(__instance));
        }

        private static IEnumerator AutoStart(FejdStartup menu)
        {
            // Waits 1.5 s, then refuses to enter any world unless the sandbox save path is active.
            yield return new WaitForSeconds(1.5f);
            if (!SandboxActive())
            {
                MotorModPlugin.Log.LogError("Harness refused to start: save path is '" + Utils.GetSaveDataPath(FileHelpers.FileSource.Local) + "', expected the sandbox '" + SaveDir + "'");
                yield break;
            }
            try
            {
                // Uses an empty profile name with the local file source.
                Game.SetProfile("", FileHelpers.FileSource.Local);
                World world = LoadOrCreateWorld();
                ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
                ZSteamMatchmaking.instance?.StopServerListing();
                ZNet.SetServer(true, false, false, WorldName, "", world);
                ZNet.ResetServerHost();
                MotorModPlugin.Log.LogInfo(string.Format("Harness: entering world '{0}' (seed {1}, {2}) with the throwaway character", world.m_name, world.m_seedName, world.m_fileSource));
                // LoadMainScene is not public, so it is called through reflection. Any exception
                // in these steps is logged, and the game stays on the menu.
                AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(menu, null);
            }
            catch (Exception e)
            {
                MotorModPlugin.Log.LogError("Harness auto-start failed: " + e);
            }
        }

        private static World LoadOrCreateWorld()
        {
            // An existing "Harness" save is reused only if it is not deleted, loads without a data
            // error and comes from the local file source. Any other case falls through to building
            // a new world.
            if (SaveSystem.TryGetSaveByName(WorldName, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted)
            {
                World loaded = World.LoadWorld(save);
                if (loaded.m_dataError == World.SaveDataError.None && loaded.m_fileSource == FileHelpers.FileSource.Local)
                    return loaded;
                MotorModPlugin.Log.LogWarning(string.Format("Harness world unusable ({0}, {1}); creating a fresh one", loaded.m_dataError, loaded.m_fileSource));
            }
            // The new world is built from the fixed seed with save number 0, and its metadata is
            // written before it is returned.
            World world = new World(WorldName, WorldSeed) { m_fileSource = FileHelpers.FileSource.Local };
            SaveSystem.SetSaveNumber(0u);
            world.SaveWorldFWLData(DateTime.Now);
            return world;
        }
    }

    [Serializable]
    public class HarnessRequest
    {
        public string[] bikes;
        public string[] views;
        public bool markers;
        public bool grass;
        public bool probe;
        public float ride;
        public int fps;
        public bool water;
        public bool music;
        public string[] fx;
        public string prefabs;
        public string icons;
        public bool wheelie;
        public string[] targets;
        public bool census;
        public string ram;
        public string wall;
        public bool sink;
        public string[] inspect;
        public bool songs;
        public bool boost;
        public string refund;
        public string fuel;
        public string storage;
        public string[] gear;
        public string biome;
        public string condition;
        public string ui;
        public bool seadry;
        public bool steerOn;
        public float steer;
        public bool pause;
        public bool quit;
        public float time = -1f;
        public string env = "";
        public int width = 1280;
        public int height = 800;
        public float fov = 40f;
        public float settle = 2f;
        public string skull = "";
        public float fxEarly = 0.35f;
        public string phase = "";
    }

    [Serializable]
    public class HarnessDone
    {
        public bool ok;
        public float seconds;
        public string stage;
        public string[] pictures;
        public string[] errors;
        public string[] log;
    }
}
