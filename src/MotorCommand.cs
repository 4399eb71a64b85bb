/*
 * Adds a console command, "motor", that branches on its first argument. The list, reload, music
 * and harness branches run before the cheat check. Everything after that check needs devcommands
 * and a local player. Music requests go to SoundtrackManager and harness runs to HarnessRunner.
 * Repair, fuel and remove scan the scene for bike components within a radius of the player, and
 * any other word is looked up as a bike key and spawned in front of the player. Each branch prints
 * one line to the console and returns.
 */
using System.Linq;
using Jotunn.Entities;
using MotorMod.Harness;
using MotorMod.Soundtrack;
using UnityEngine;

namespace MotorMod
{
    /// <summary>Console commands for testing: `motor list`, `motor &lt;bike&gt;`, `motor remove`.</summary>
    public class MotorCommand : ConsoleCommand
    {
        public override string Name => "motor";

        /// <summary>
        /// The bike keys are read from BikeDefinition.All each time Help is built. The unknown-bike
        /// message reuses this text.
        /// </summary>
        public override string Help => "motor <bike>|list|remove|removeall|repair|fuel [percent]|reload|music [open|rescan|status|skip]"
                                     + " : spawn a bike (" + string.Join(", ", BikeDefinition.All.Select(b => b.Key)) + "), list them, remove the nearest / all"
                                     + " within 50 m, repair or fill the tanks of bikes within 10 m, reload settings,"
                                     + " or control the sea soundtrack";

        /// <summary>
        /// The command is not marked as a cheat. Instead, Run checks Terminal.m_cheat itself, after
        /// the harmless branches and inside "music skip".
        /// </summary>
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // With no arguments the subcommand is empty. It matches none of the words and falls
            // through to the cheat check and the bike lookup.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";

            if (sub == "list")
            {
                Console.instance.Print("Bikes: " + string.Join(", ", BikeDefinition.All.Select(b => b.Key + " (" + b.DisplayName + ")")));
                return;
            }

            if (sub == "reload")
            {
                MotorModPlugin.Instance.Config.Reload();
                Console.instance.Print("Motor settings reloaded");
                return;
            }

            if (sub == "music")
            {
                SoundtrackManager music = SoundtrackManager.Instance;
                if (music == null) { Console.instance.Print("Soundtrack not running"); return; }

                // No second argument leaves this empty, which falls through to the soundtrack
                // toggle at the end of the branch.
                string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                if (what == "status") { Console.instance.Print(music.Describe()); return; }

                // "folder" only prints the path; "open" also opens it. Uri.AbsoluteUri turns the
                // local path into the file URI that OpenURL expects.
                if (what == "open" || what == "folder")
                {
                    string folder = music.MusicFolderPath;
                    Console.instance.Print("Music folder: " + folder + "  (drop MP3, OGG or WAV files here, then: motor music rescan)");
                    if (what == "open" && !string.IsNullOrEmpty(folder))
                        Application.OpenURL(new System.Uri(folder).AbsoluteUri);
                    return;
                }
                if (what == "rescan")
                {
                    music.Rescan();
                    Console.instance.Print("Looking at the music folder again; new songs are measured in the background (motor music status)");
                    return;
                }
                if (what == "skip")
                {
                    if (!global::Terminal.m_cheat) { Console.instance.Print("motor music skip is a test tool: type devcommands first"); return; }
                    music.RequestSkip();
                    Console.instance.Print("Asked the host for the next song");
                    return;
                }

                music.Toggle();
                Console.instance.Print("Soundtrack " + (SoundtrackManager.Enabled.Value ? "on" : "off"));
                return;
            }

            if (sub == "harness")
            {
                if (!HarnessMode.Enabled || HarnessRunner.Instance == null)
                {
                    Console.instance.Print("Harness is only available when the game was started with -motorharness");
                    return;
                }
                // Any words after "harness" are passed on as bike keys. An empty list is reported
                // as a run over all bikes.
                HarnessRequest request = new HarnessRequest { bikes = args.Skip(1).ToArray() };
                HarnessRunner.Instance.Trigger(request);
                Console.instance.Print("Harness run started: " + (request.bikes.Length == 0 ? "all bikes" : string.Join(", ", request.bikes)));
                return;
            }

            if (!global::Terminal.m_cheat)
            {
                Console.instance.Print("motor " + (sub.Length > 0 ? sub : "<bike>") + " is a cheat: type devcommands first (on a server you must be an admin)");
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null) { Console.instance.Print("No player"); return; }

            if (sub == "repair")
            {
                int n = 0;
                // Only BikeHealth components within 10 m of the player are repaired, and the count
                // printed is how many matched.
                foreach (BikeHealth h in Object.FindObjectsByType<BikeHealth>(FindObjectsSortMode.None))
                    if (Vector3.Distance(h.transform.position, player.transform.position) < 10f) { h.Repair(); ++n; }
                Console.instance.Print(string.Format("Repaired {0} bike(s) within 10 m", n));
                return;
            }

            if (sub == "fuel")
            {
                // The tank level defaults to 100 when no percent is given. A trailing % is
                // trimmed, and the invariant culture makes "2.5" parse the same in every locale.
                // For example, "motor fuel 25%" gives 25, which is passed on as 0.25.
                float pct = 100f;
                if (args.Length > 1 && !float.TryParse(args[1].TrimEnd('%'),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out pct))
                {
                    Console.instance.Print("motor fuel [percent], e.g. motor fuel 25");
                    return;
                }
                int n = 0;
                foreach (BikeFuel f in Object.FindObjectsByType<BikeFuel>(FindObjectsSortMode.None))
                    if (Vector3.Distance(f.transform.position, player.transform.position) < 10f) { f.SetFraction(pct / 100f); ++n; }
                Console.instance.Print(string.Format("Set the tank of {0} bike(s) within 10 m to {1:0}%", n, pct));
                return;
            }

            if (sub == "remove" || sub == "removeall")
            {
                bool all = sub == "removeall";
                // Starting best at 50 means "remove" only ever picks a bike closer than 50 m. With
                // none in range it removes nothing and reports 0.
                int n = 0; MotorcycleController nearest = null; float best = 50f;
                foreach (MotorcycleController m in Object.FindObjectsByType<MotorcycleController>(FindObjectsSortMode.None))
                {
                    float d = Vector3.Distance(m.transform.position, player.transform.position);
                    // removeall removes every bike within 50 m as it scans. The single-bike case
                    // waits until the scan ends so that only the closest bike is removed.
                    if (all) { if (d < 50f) { m.Remove(); ++n; } }
                    else if (d < best) { best = d; nearest = m; }
                }
                if (!all && nearest != null) { nearest.Remove(); n = 1; }
                Console.instance.Print(string.Format("Removed {0} bike(s)", n));
                return;
            }

            BikeDefinition bike = BikeDefinition.Find(sub);
            if (bike == null) { Console.instance.Print("Unknown bike. " + Help); return; }

            // The prefab is null both when there is no ZNetScene yet and when the bike's prefab
            // name was never registered with it.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(bike.PrefabName) : null;
            if (prefab == null) { Console.instance.Print(bike.DisplayName + " is not registered (missing bundle?)"); return; }

            // Flattening the look direction spawns the bike level, 3.5 m ahead and 0.6 m up,
            // facing the way the player faces, even when the player is looking up or down.
            Vector3 fwd = player.transform.forward; fwd.y = 0f; fwd.Normalize();
            Object.Instantiate(prefab,
                player.transform.position + fwd * 3.5f + Vector3.up * 0.6f,
                Quaternion.LookRotation(fwd));
            Console.instance.Print("Spawned a " + bike.DisplayName);
        }
    }
}
