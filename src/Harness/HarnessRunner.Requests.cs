/*
 * Drives a file-based test harness and some of its bike checks. Update polls once a second: it
 * writes status.json, waits until the player is in the world, runs Guard, writes ready.json once,
 * then reads and deletes request.json and passes it to Trigger, which starts the Run coroutine.
 * Run prepares the player and a land or water stage, runs each requested check, shoots the chosen
 * bikes and writes the result through WriteDone. The m_running and m_refused flags gate polling.
 * The stage fields (m_stage, m_haveStage, m_levelled, m_water, m_spawnAt) carry a found spot over
 * from one run to the next, so later requests reuse it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MotorMod.Soundtrack;
using UnityEngine;

namespace MotorMod.Harness
{
    public partial class HarnessRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs a bike at sea until its fuel is gone, then checks that it planed without settling,
        /// sank and broke apart, released the rider, and dropped exactly its recipe's items with no
        /// wreck bag. Findings go to log and failures go to errors.
        /// </summary>
        IEnumerator SeaDryTest(BikeDefinition def, MotorcycleController bike, Player player,
            List<string> log, List<string> errors)
        {
            // Writes the Piece's private m_creator field through Harmony's Traverse, giving the
            // bike the local player's ID as its creator.
            Traverse.Create(bike.GetComponent<Piece>()).Field("m_creator")
                .SetValue(Game.instance.GetPlayerProfile().GetPlayerID());
            // Keeps the bike from sinking at full throttle and boost for 3 s so it reaches planing
            // speed. Sinking is then allowed again for 1 s before the planing depth is read.
            bike.m_noSink = true;
            bike.m_forceThrottle = 1f;
            bike.m_forceBoost = true;
            yield return new WaitForSeconds(3f);
            bike.m_noSink = false;
            yield return new WaitForSeconds(1f);
            float planing = bike.SinkDepth;
            float speedPlaning = Mathf.Abs(bike.Speed);
            // Records the drops that already exist, so LooseItems counts only items that appear
            // after this point.
            HashSet<int> before = DropsNow();
            // SetFraction takes a share of BikeFuel.Capacity, so this leaves 30 units of fuel.
            // With a capacity of 120, for example, the fraction is 0.25.
            bike.Fuel.SetFraction(30f / BikeFuel.Capacity);
            float t0 = Time.time;
            // Waits until the engine stops or 15 s pass. dryAfter is therefore how long those 30
            // units lasted, capped near 15 s.
            while (bike != null && bike.EngineOn && Time.time - t0 < 15f)
            {
                yield return null;
            }
            float dryAfter = Time.time - t0;
            float speedDry = bike != null ? Mathf.Abs(bike.Speed) : 0f;
            // The last known bike position, or the player's position if the bike is already gone;
            // the item search centres on it.
            Vector3 at = bike != null ? bike.transform.position : player.transform.position;
            float swampAt = -1f;
            float brokeAt = -1f;
            float next = 0f;
            List<string> depth = new List<string>();
            // Second phase, timed from the moment the engine stopped. For up to 20 s it records
            // when the bike first swamps, samples depth and speed, and records when the bike
            // disappears.
            while (bike != null && Time.time - t0 - dryAfter < 20f)
            {
                yield return null;
                // The bike may be destroyed during the yield. Unity's overloaded null check treats
                // a destroyed object as null, so the break time is taken here.
                if (bike == null)
                {
                    brokeAt = Time.time - t0 - dryAfter;
                    break;
                }
                at = bike.transform.position;
                if (swampAt < 0f && bike.Swamped)
                {
                    swampAt = Time.time - t0 - dryAfter;
                }
                if (Time.time >= next)
                {
                    next = Time.time + 0.5f;
                    depth.Add(string.Format("{0:0.00}@{1:0.0}", bike.SinkDepth, bike.Speed));
                }
            }
            // Also true if the bike was already gone before the second loop began; brokeAt then
            // stays at -1.
            bool gone = bike == null;
            // Gives the dropped items 4 s to spawn and settle before they are counted.
            yield return new WaitForSeconds(4f);
            (int, int, float, string) loose = LooseItems(at, 15f, before);
            int bags = WreckBags(at, 15f).Item1;
            // The expected item total is the sum of the bike's recipe amounts.
            int recipe = def.Requirements.Sum(r => r.Amount);
            log.Add(string.Format("{0}: dry at sea: planing at {1:0.0} m/s, {2:0.00} m deep; engine died after {3:0.0} s at {4:0.0} m/s; "
                + "swamped {5:0.0} s later, {6} (depth@speed every 0.5 s: {7}); rider swimming {8}, holds the controls {9}; "
                + "{10} items (recipe {11}) in {12} piles near the spot ({13}), {14:0.0} m under the surface on average, {15} wreck bag(s)",
                def.Key, speedPlaning, planing, dryAfter, speedDry, swampAt,
                gone ? string.Format("broke apart at {0:0.0} s", brokeAt) : "STILL AFLOAT after 20 s",
                string.Join(" ", depth), player.IsSwimming(), player.GetDoodadController() != null,
                loose.Item2, recipe, loose.Item1, loose.Item4, loose.Item3, bags));
            if (planing > 0.05f)
            {
                errors.Add(string.Format("{0}: it settled while planing under boost ({1:0.00} m)", def.Key, planing));
            }
            if (!gone)
            {
                errors.Add(def.Key + ": the bike that ran dry at sea did not sink");
            }
            if (player.GetDoodadController() != null)
            {
                errors.Add(def.Key + ": the rider still holds the controls after the bike broke");
            }
            // The count is only compared once the bike has broken, because a bike still afloat has
            // dropped nothing.
            if (gone && loose.Item2 != recipe)
            {
                errors.Add(string.Format("{0}: {1} of {2} items went down", def.Key, loose.Item2, recipe));
            }
            if (bags > 0)
            {
                errors.Add(def.Key + ": a wreck bag came up for the bike's materials");
            }
        }

        /// <summary>
        /// Returns the instance IDs of every ItemDrop currently loaded, for use as the before set
        /// in LooseItems.
        /// </summary>
        static HashSet<int> DropsNow()
        {
            return new HashSet<int>(FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Select(d => d.GetInstanceID()));
        }

        /// <summary>
        /// Returns (pile count, total stack count, average depth under the water surface, a "name
        /// xN" summary) for new drops within radius of centre. Distance is measured between the
        /// Flat forms of both positions. A null before set counts every drop.
        /// </summary>
        static (int, int, float, string) LooseItems(Vector3 centre, float radius, HashSet<int> before)
        {
            List<ItemDrop> drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d != null
                    && (before == null || !before.Contains(d.GetInstanceID()))
                    && Vector3.Distance(Flat(d.transform.position), Flat(centre)) < radius)
                .ToList();
            // Depth is the water level at the drop minus its y, so it is positive below the
            // surface: water at 30 and a drop at 28.5 gives 1.5. With no drops the average is 0.
            float under = drops.Count > 0
                ? drops.Average(d => Floating.GetLiquidLevel(d.transform.position, 1f, LiquidType.Water)
                    - d.transform.position.y)
                : 0f;
            // Groups the drops by shared item name, localizes each name and sums its stacks. Two
            // piles of 5 and 3 of one item give "Name x8".
            string names = string.Join(", ", drops
                .GroupBy(d => d.m_itemData.m_shared.m_name)
                .Select(g => string.Format("{0} x{1}", Localization.instance.Localize(g.Key),
                    g.Sum(d => d.m_itemData.m_stack))));
            return (drops.Count, drops.Sum(d => d.m_itemData.m_stack), under, names);
        }

        /// <summary>
        /// Checks each saddlebag box collider for bike vertices inside it. It then logs where the
        /// bags sit relative to the rear axle, or records an error if the bike has no bags.
        /// </summary>
        static void BagReport(BikeDefinition def, MotorcycleController bike, List<string> log, List<string> errors)
        {
            if (bike.m_bags == null)
            {
                errors.Add(def.Key + ": no saddlebags");
                return;
            }
            BoxCollider[] boxes = bike.m_bags.GetComponents<BoxCollider>();
            Vector3 bagsAt = bike.BagsAt;
            List<string> inside = new List<string>();
            foreach (BoxCollider box in boxes)
            {
                Vector3 centre = box.center;
                // Shrinks each box by 0.01 m per side so that vertices lying on a face are not
                // counted. A 0.4 m side becomes 0.38 m.
                Vector3 half = box.size * 0.5f - Vector3.one * 0.01f;
                int count = BikePrefabSetup.PointsInside(bike, new Bounds(centre, half * 2f));
                inside.Add(count.ToString());
                if (count > 0)
                {
                    errors.Add(string.Format("{0}: {1} vertices of the bike inside a saddlebag at {2}", def.Key, count, centre));
                }
            }
            // The rear axle in the bike's local space. With no rear wheel it is the bike origin,
            // so the logged offset is then from the origin.
            Vector3 rear = bike.m_wheelRear != null
                ? bike.transform.InverseTransformPoint(bike.m_wheelRear.position)
                : Vector3.zero;
            // The format forces a sign on the offset: it is positive when the bags lie further
            // along local +z than the axle.
            log.Add(string.Format("{0}: saddlebags back face {1:0.000} m out, centre {2:0.000} m up, {3:+0.000;-0.000} m from the rear axle; "
                + "bike vertices inside them: {4}",
                def.Key, bagsAt.x, bagsAt.y, bagsAt.z - rear.z, string.Join("/", inside)));
        }

        /// <summary>
        /// The harness exchanges files in HarnessMode.Dir. request.json is consumed, done.json
        /// holds results, ready.json reports the Guard outcome, and stage.txt caches the land stage
        /// position.
        /// </summary>
        string RequestPath
        {
            get { return Path.Combine(HarnessMode.Dir, "request.json"); }
        }

        string DonePath
        {
            get { return Path.Combine(HarnessMode.Dir, "done.json"); }
        }

        string ReadyPath
        {
            get { return Path.Combine(HarnessMode.Dir, "ready.json"); }
        }

        string StagePath
        {
            get { return Path.Combine(HarnessMode.Dir, "stage.txt"); }
        }

        /// <summary>
        /// Publishes this component as the static Instance.
        /// </summary>
        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Returns the RiderPose on the local player's Animator object, or null when there is no
        /// player, no Animator or no such component.
        /// </summary>
        static RiderPose CurrentPose()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return null;
            }
            Animator animator = player.GetComponentInChildren<Animator>();
            if (!animator)
            {
                return null;
            }
            return animator.GetComponent<RiderPose>();
        }

        /// <summary>
        /// Nothing runs while harness mode is off. Once Guard has refused, m_refused stays set, so
        /// the refusal lasts for the rest of the session.
        /// </summary>
        void Update()
        {
            if (!HarnessMode.Enabled || m_refused)
            {
                return;
            }
            GameCamera cam = GameCamera.instance;
            if (cam)
            {
                // Runs on every frame, ahead of the throttle below, setting the camera's
                // mouse-capture field to false through the cached accessor.
                s_cache.MouseCapture.SetValue(cam, false);
            }
            // The rest runs at most once per unscaled second, so it is unaffected by
            // Time.timeScale.
            if (Time.unscaledTime < m_nextPoll)
            {
                return;
            }
            m_nextPoll = Time.unscaledTime + 1f;
            Application.runInBackground = true;
            AudioListener.volume = 0f;
            // Caps the frame rate at the override when it is positive. Otherwise the cap is 60 fps
            // during a run and 20 fps while idle.
            Application.targetFrameRate = m_fpsOverride > 0
                ? m_fpsOverride
                : m_running ? 60 : 20;
            // Status is written every 5 s, even before a world is loaded.
            if (Time.unscaledTime >= m_nextStatus)
            {
                m_nextStatus = Time.unscaledTime + 5f;
                WriteStatus();
            }
            // InWorld is checked first, so Guard only runs once the player, ZNet and ZNetScene
            // exist.
            if (!InWorld())
            {
                return;
            }
            if (!Guard())
            {
                return;
            }
            // ready.json is written once per session, after the first successful Guard.
            if (!m_readyWritten)
            {
                m_readyWritten = true;
                Player player = Player.m_localPlayer;
                File.WriteAllText(ReadyPath,
                    "{\"ok\":true,\"player\":\"" + player.GetPlayerName() + "\","
                    + "\"world\":\"" + ZNet.instance.GetWorldName() + "\","
                    + "\"save\":\"" + HarnessMode.SaveDir + "\"}\n");
                MotorModPlugin.Log.LogInfo("Harness ready: player " + player.GetPlayerName()
                    + " in world " + ZNet.instance.GetWorldName() + "; watching " + RequestPath);
            }
            // A request is only picked up when no run is active. A file that arrives during a run
            // is read at the first poll after the run ends.
            if (m_running || !File.Exists(RequestPath))
            {
                return;
            }
            string json;
            try
            {
                json = File.ReadAllText(RequestPath);
                // The request is deleted right after reading so it never runs twice. If reading or
                // deleting throws, a warning is logged and the file is tried again on the next
                // poll.
                File.Delete(RequestPath);
            }
            catch (System.Exception ex)
            {
                MotorModPlugin.Log.LogWarning("Harness: could not read request: " + ex.Message);
                return;
            }
            HarnessRequest req;
            try
            {
                // A null parse result falls back to a default request. A parse exception instead
                // reports failure through done.json.
                req = JsonUtility.FromJson<HarnessRequest>(json) ?? new HarnessRequest();
            }
            catch (System.Exception ex)
            {
                WriteDone(false, 0f, new List<string>(), new List<string>
                    { "bad request.json: " + ex.Message }, new List<string>());
                return;
            }
            Trigger(req);
        }

        /// <summary>
        /// Public entry point, also used outside the file poll. quit is checked before m_running,
        /// so it takes effect even during a run.
        /// </summary>
        public void Trigger(HarnessRequest req)
        {
            if (req.quit)
            {
                MotorModPlugin.Log.LogInfo("Harness: quit requested");
                Application.Quit();
                return;
            }
            if (m_running)
            {
                MotorModPlugin.Log.LogWarning("Harness: a run is already in progress");
                return;
            }
            StartCoroutine(Run(req));
        }

        /// <summary>
        /// Writes a small JSON snapshot to status.json. Booleans are lowercased to make them JSON
        /// literals. Exceptions are only logged, so polling continues.
        /// </summary>
        void WriteStatus()
        {
            try
            {
                Player player = Player.m_localPlayer;
                string json = player == null ? "{\"player\":false}"
                    : "{\"player\":true,\"dead\":" + player.IsDead().ToString().ToLower()
                    + ",\"teleporting\":" + player.IsTeleporting().ToString().ToLower()
                    + ",\"intro\":" + player.InIntro().ToString().ToLower()
                    + ",\"areaReady\":" + (ZNetScene.instance != null
                        && ZNetScene.instance.IsAreaReady(player.transform.position)).ToString().ToLower()
                    + ",\"running\":" + m_running.ToString().ToLower()
                    + ",\"refused\":" + m_refused.ToString().ToLower()
                    + string.Format(",\"pos\":\"{0}\",\"health\":{1:0},\"time\":{2:0}}}",
                        Fmt(player.transform.position), player.GetHealth(), Time.unscaledTime);
                File.WriteAllText(Path.Combine(HarnessMode.Dir, "status.json"), json + "\n");
            }
            catch (System.Exception ex)
            {
                MotorModPlugin.Log.LogWarning("Harness status: " + ex.Message);
            }
        }

        /// <summary>
        /// True only with a local player, a network and a scene present, and the player not
        /// teleporting, in the intro or dead.
        /// </summary>
        static bool InWorld()
        {
            Player player = Player.m_localPlayer;
            return player && ZNetScene.instance && ZNet.instance
                && !player.IsTeleporting() && !player.InIntro() && !player.IsDead();
        }

        /// <summary>
        /// Applies four checks in order and reports only the first failure. On failure it sets
        /// m_refused permanently and writes ready.json with ok false. Double quotes in the message
        /// become single quotes so the JSON string stays well formed.
        /// </summary>
        bool Guard()
        {
            string problem = null;
            if (!HarnessMode.SandboxActive())
            {
                problem = "save path is '" + Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy) + "', not the sandbox";
            }
            else if (!ZNet.instance.IsServer())
            {
                problem = "not hosting the world locally";
            }
            else if (ZNet.IsOpenServer())
            {
                problem = "the world is open to others";
            }
            else if (ZNet.instance.GetWorldName() != HarnessMode.WorldName)
            {
                problem = "world is '" + ZNet.instance.GetWorldName() + "', not 'Harness'";
            }
            if (problem == null)
            {
                return true;
            }
            m_refused = true;
            MotorModPlugin.Log.LogError("HARNESS REFUSED TO RUN: " + problem);
            File.WriteAllText(ReadyPath,
                "{\"ok\":false,\"error\":\"" + problem.Replace("\"", "'") + "\"}\n");
            return false;
        }

        /// <summary>
        /// m_running is set for the whole run and cleared only after done.json is written. Update
        /// and Trigger use it to reject overlapping runs.
        /// </summary>
        IEnumerator Run(HarnessRequest req)
        {
            m_running = true;
            float t0 = Time.realtimeSinceStartup;
            Player me = Player.m_localPlayer;
            if (me != null)
            {
                // God mode, ghost mode and full health stay in place for the rest of the run.
                me.SetGodMode(true);
                me.SetGhostMode(true);
                me.SetHealth(me.GetMaxHealth());
            }
            List<string> pics = new List<string>();
            List<string> errors = new List<string>();
            List<string> log = new List<string>();
            // Reloads the plugin config so edits to settings apply to this run.
            MotorModPlugin.Instance.Config.Reload();
            log.Add("config reloaded");
            ClutterSystem clutter = ClutterSystem.instance;
            if (clutter)
            {
                // Grass is off unless the request asks for it. ClearAll then drops the clutter
                // already placed.
                clutter.m_amountScale = req.grass ? 1f : 0f;
                clutter.ClearAll();
            }
            // Gear or a skull is only worn when requested. A swimming player is moved to the land
            // stage first. The stage call below runs again, but it does not relocate a stage that
            // is already set for the same biome.
            if (me != null && ((req.gear != null && req.gear.Length > 0)
                               || !string.IsNullOrEmpty(req.skull)))
            {
                if (me.IsSwimming())
                {
                    yield return EnsureStage(req.biome, errors, log);
                }
                WearGear(me, req.gear, log, errors);
                Wear(me, req.skull, log, errors);
            }
            // A run uses either the water stage or a land stage, never both.
            if (req.water)
            {
                yield return EnsureWaterStage(errors, log);
            }
            else
            {
                yield return EnsureStage(req.biome, errors, log);
            }
            // Removes effects and fires within 120 m of whichever stage this run used.
            int near = ClearEffects(req.water ? m_water : m_stage, 120f);
            if (near > 0)
            {
                log.Add("removed " + near + " stray effects and fires near the stage");
            }
            EnvMan envMan = EnvMan.instance;
            if (envMan)
            {
                // A negative time leaves the normal day cycle. Otherwise the time is clamped to
                // 0..1, so 1.4 becomes 1. A null env is passed as an empty string.
                envMan.m_debugTimeOfDay = req.time >= 0f;
                if (req.time >= 0f)
                {
                    envMan.m_debugTime = Mathf.Clamp01(req.time);
                }
                envMan.SetForceEnvironment(req.env ?? "");
            }

            // The optional checks run in this fixed order, each only when its field is set. All of
            // them append to the same pics, errors and log lists.
            if (!string.IsNullOrEmpty(req.prefabs))
            {
                ListPrefabs(req.prefabs, log, errors);
            }
            if (req.inspect != null && req.inspect.Length > 0)
            {
                Inspect(req.inspect, log, errors);
            }
            if (!string.IsNullOrEmpty(req.icons))
            {
                RenderIcons(req.icons, pics, log, errors);
            }
            if (req.songs && SoundtrackManager.Instance != null)
            {
                yield return SoundtrackManager.Instance.CheckAllSongs(log, errors);
            }
            if (!string.IsNullOrEmpty(req.refund))
            {
                yield return CheckRefund(req.refund, log, errors);
            }
            if (!string.IsNullOrEmpty(req.fuel))
            {
                yield return CheckFuel(req.fuel, log, errors);
            }
            if (!string.IsNullOrEmpty(req.storage))
            {
                yield return CheckStorage(req.storage, log, errors);
            }
            if (!string.IsNullOrEmpty(req.ui))
            {
                yield return CheckUi(req.ui, pics, log, errors);
            }
            if (!string.IsNullOrEmpty(req.condition))
            {
                yield return CheckCondition(req.condition, errors, log, pics);
            }
            if (req.fx != null && req.fx.Length > 0)
            {
                yield return ShootEffects(req, pics, errors, log);
            }

            // Null, empty or a first entry of "all" selects every bike definition, and a first
            // entry of "none" selects none. Only the first entry is tested, so ["none","x"] shoots
            // nothing.
            string[] keys = req.bikes == null || req.bikes.Length == 0 || req.bikes[0] == "all"
                ? BikeDefinition.All.Select(b => b.Key).ToArray()
                : (req.bikes[0] == "none" ? new string[0] : req.bikes);
            // Falls back to DefaultViews when no views are given.
            string[] views = req.views == null || req.views.Length == 0 ? DefaultViews : req.views;
            foreach (string key in keys)
            {
                BikeDefinition def = BikeDefinition.Find(key);
                if (def == null)
                {
                    errors.Add("unknown bike '" + key + "'");
                    continue;
                }
                // An unknown key is recorded as an error and the remaining bikes are still shot.
                yield return ShootBike(def, views, req, pics, errors, log);
            }
            // ok is true only when no errors were collected. The duration is measured in real
            // time, so it includes time spent waiting.
            WriteDone(errors.Count == 0, Time.realtimeSinceStartup - t0, pics, errors, log);
            m_running = false;
        }

        /// <summary>
        /// Picks a new stage only when none exists or the biome has changed. An empty biome reuses
        /// stage.txt or searches for a flat Meadows spot near the player and saves it. A named
        /// biome is parsed case-insensitively and searched from the world origin. A new stage
        /// resets the levelled and lane flags.
        /// </summary>
        IEnumerator EnsureStage(string biome, List<string> errors, List<string> log)
        {
            Player player = Player.m_localPlayer;
            biome = biome ?? "";
            if (!m_haveStage || biome != m_stageBiome)
            {
                if (biome.Length == 0)
                {
                    // A missing or unparseable stage.txt leads to a fresh search, which overwrites
                    // the file.
                    if (File.Exists(StagePath) && TryParseStage(File.ReadAllText(StagePath), out m_stage))
                    {
                        log.Add("stage from file " + Fmt(m_stage));
                    }
                    else
                    {
                        m_stage = FindFlatSpot(player.transform.position);
                        File.WriteAllText(StagePath, Fmt(m_stage) + "\n");
                        log.Add("stage found " + Fmt(m_stage));
                    }
                }
                else
                {
                    Heightmap.Biome wanted;
                    if (!System.Enum.TryParse(biome, true, out wanted))
                    {
                        errors.Add("unknown biome '" + biome + "'");
                        // The yield break leaves m_spawnAt unchanged, with the error already
                        // recorded.
                        yield break;
                    }
                    if (!FindBiomeSpot(wanted, out Vector3 spot))
                    {
                        errors.Add("no flat " + biome + " spot with a clear lane found");
                        yield break;
                    }
                    m_stage = spot;
                    log.Add(wanted + " stage found " + Fmt(m_stage) + ", "
                        + Vector3.Distance(player.transform.position, m_stage).ToString("0") + " m away");
                }
                m_stageBiome = biome;
                m_haveStage = true;
                m_levelled = false;
                m_laneCleared = false;
            }
            float d = Vector3.Distance(player.transform.position, m_stage);
            // Teleports only when the player is more than 25 m away, to a point 1 m up and 4 m
            // along +z. TeleportTo is retried every 0.5 s for up to 10 s, then the teleport gets
            // up to 40 s to finish.
            if (d > 25f)
            {
                float teleportStart = Time.time;
                while (!player.TeleportTo(m_stage + new Vector3(0f, 1f, 4f), Quaternion.identity, true)
                       && Time.time - teleportStart < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                teleportStart = Time.time;
                while (player.IsTeleporting() && Time.time - teleportStart < 40f)
                {
                    yield return null;
                }
                log.Add("teleported to the stage");
            }
            float t0 = Time.time;
            // Waits up to 90 s for the stage area to load. A timeout is recorded as an error, but
            // the run continues.
            while (!ZNetScene.instance.IsAreaReady(m_stage) && Time.time - t0 < 90f)
            {
                yield return null;
            }
            if (!ZNetScene.instance.IsAreaReady(m_stage))
            {
                errors.Add("stage area never became ready");
            }
            yield return new WaitForSeconds(0.5f);
            float y;
            // Snaps y to the ground height, which can differ from the generator height used to
            // choose the spot.
            if (ZoneSystem.instance.GetGroundHeight(m_stage, out y))
            {
                m_stage.y = y;
            }
            // Clearing and levelling happen once per stage. Biome stages also clear a lane along
            // +x with circles of radius 8 m centred at 8, 16, … 48 m, which reach out to 56 m.
            if (!m_levelled)
            {
                int cleared = ClearArea(m_stage, 14f);
                if (m_stageBiome.Length > 0)
                {
                    for (float x = 8f; x <= 50f; x += 8f)
                    {
                        cleared += ClearArea(m_stage + Vector3.right * x, 8f);
                    }
                    m_laneCleared = true;
                }
                Level(m_stage);
                m_levelled = true;
                // Waits 2 s after levelling, then reads the ground height again, because Level
                // changes it.
                yield return new WaitForSeconds(2f);
                if (ZoneSystem.instance.GetGroundHeight(m_stage, out y))
                {
                    m_stage.y = y;
                }
                log.Add("stage cleared (" + cleared + " objects) and levelled at " + Fmt(m_stage));
            }
            // Bikes spawn 0.6 m above the stage.
            m_spawnAt = m_stage + Vector3.up * 0.6f;
        }

        /// <summary>
        /// Finds open water once per session, then moves the player there. The search covers rings
        /// 40 m to 3000 m from the player, 40 m apart, with 32 directions each (75 rings, 2400
        /// candidates). The first candidate to pass every AcceptsFloor test wins, and it is placed
        /// at water level.
        /// </summary>
        IEnumerator EnsureWaterStage(List<string> errors, List<string> log)
        {
            Player player = Player.m_localPlayer;
            float level = ZoneSystem.instance.m_waterLevel;
            if (!m_haveWater)
            {
                WorldGenerator wg = WorldGenerator.instance;
                Vector3 from = player.transform.position;
                for (float reach = 40f; reach <= 3000f && !m_haveWater; reach += 40f)
                {
                    for (int step = 0; step < 32 && !m_haveWater; step++)
                    {
                        float angle = step * Mathf.PI * 2f / 32f;
                        float x = from.x + Mathf.Cos(angle) * reach;
                        float z = from.z + Mathf.Sin(angle) * reach;
                        if (!AcceptsFloor(wg, level, x, z, 4f))
                        {
                            continue;
                        }
                        bool settled = true;
                        // Eight points 12 m around the candidate must also pass AcceptsFloor with
                        // the smaller 3 argument.
                        for (int s = 0; s < 8 && settled; s++)
                        {
                            float a = s * Mathf.PI / 4f;
                            settled = AcceptsFloor(wg, level, x + Mathf.Cos(a) * 12f, z + Mathf.Sin(a) * 12f, 3f);
                        }
                        // A lane along +x is then tested every 20 m out to 500 m, with side points
                        // 15 m either side of it.
                        for (float r = 20f; r <= 500f && settled; r += 20f)
                        {
                            settled = AcceptsFloor(wg, level, x + r, z, 3f)
                                && AcceptsFloor(wg, level, x + r, z + 15f, 2f)
                                && AcceptsFloor(wg, level, x + r, z - 15f, 2f);
                        }
                        if (settled)
                        {
                            m_water = new Vector3(x, level, z);
                            m_haveWater = true;
                        }
                    }
                }
                if (!m_haveWater)
                {
                    errors.Add("no open water within 3 km");
                    yield break;
                }
                log.Add("water found " + Fmt(m_water) + ", "
                    + Vector3.Distance(from, m_water).ToString("0") + " m away");
            }
            // The teleport follows the same pattern as the land stage: retry for up to 10 s, then
            // wait up to 40 s.
            if (Vector3.Distance(player.transform.position, m_water) > 25f)
            {
                float t = Time.time;
                while (!player.TeleportTo(m_water + new Vector3(0f, 1f, 4f), Quaternion.identity, true)
                       && Time.time - t < 10f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                t = Time.time;
                while (player.IsTeleporting() && Time.time - t < 40f)
                {
                    yield return null;
                }
                log.Add("teleported to the water");
            }
            float t0 = Time.time;
            // Waits up to 40 s for the water area to load. A timeout here adds no error.
            while (!ZNetScene.instance.IsAreaReady(m_water) && Time.time - t0 < 40f)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);
            m_spawnAt = m_water + Vector3.up * 0.6f;
        }

        /// <summary>
        /// Searches rings around the world origin from 300 m to 9800 m, 150 m apart, with 48
        /// directions each (64 rings, 3072 candidates). A spot must be in the biome and at least 3
        /// m above water. Eight points 14 m around it must be within 1.5 m of its height and above
        /// water + 2 m. Returns the first spot that passes every test.
        /// </summary>
        static bool FindBiomeSpot(Heightmap.Biome biome, out Vector3 spot)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            spot = Vector3.zero;
            for (float reach = 300f; reach <= 9800f; reach += 150f)
            {
                for (int step = 0; step < 48; step++)
                {
                    float angle = step * Mathf.PI * 2f / 48f;
                    float x = Mathf.Cos(angle) * reach;
                    float z = Mathf.Sin(angle) * reach;
                    if (wg.GetBiome(x, z, 0.02f, false) != biome)
                    {
                        continue;
                    }
                    float height = wg.GetHeight(x, z);
                    if (height < water + 3f)
                    {
                        continue;
                    }
                    bool ok = true;
                    for (int s = 0; s < 8 && ok; s++)
                    {
                        float a = s * Mathf.PI / 4f;
                        float around = wg.GetHeight(x + Mathf.Cos(a) * 14f, z + Mathf.Sin(a) * 14f);
                        ok = Mathf.Abs(around - height) < 1.5f && around > water + 2f;
                    }
                    // The +x lane is sampled at 8, 14, … 50 m. Each sample must be within 3 m of
                    // the spot's height and above water + 2 m.
                    for (float r = 8f; r <= 50f && ok; r += 6f)
                    {
                        float lane = wg.GetHeight(x + r, z);
                        ok = Mathf.Abs(lane - height) < 3f && lane > water + 2f;
                    }
                    // Points 60 m away in each of the four axis directions must be the same biome,
                    // so the stage is not at a biome edge.
                    for (int q = 0; q < 4 && ok; q++)
                    {
                        float a = q * Mathf.PI / 2f;
                        ok = wg.GetBiome(x + Mathf.Cos(a) * 60f, z + Mathf.Sin(a) * 60f, 0.02f, false) == biome;
                    }
                    if (ok)
                    {
                        spot = new Vector3(x, height, z);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Searches Meadows rings 30 m to 500 m from the given point, 10 m apart, with 24
        /// directions each. Slope is the largest height difference to 24 points (8 directions at 3,
        /// 6 and 9 m). The first spot with slope under 0.3 wins. If no Meadows spot is found, from
        /// is returned unchanged.
        /// </summary>
        static Vector3 FindFlatSpot(Vector3 from)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            Vector3 best = from;
            float bestScore = float.MaxValue;
            for (float reach = 30f; reach <= 500f; reach += 10f)
            {
                for (int step = 0; step < 24; step++)
                {
                    float angle = step * Mathf.PI * 2f / 24f;
                    float x = from.x + Mathf.Cos(angle) * reach;
                    float z = from.z + Mathf.Sin(angle) * reach;
                    if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }
                    float height = wg.GetHeight(x, z);
                    if (height < water + 2f)
                    {
                        continue;
                    }
                    float slope = 0f;
                    for (int s = 0; s < 8; s++)
                    {
                        float a = s * Mathf.PI / 4f;
                        for (float r = 3f; r <= 9f; r += 3f)
                        {
                            slope = Mathf.Max(slope,
                                Mathf.Abs(wg.GetHeight(x + Mathf.Cos(a) * r, z + Mathf.Sin(a) * r) - height));
                        }
                    }
                    if (slope < 0.3f)
                    {
                        return new Vector3(x, height, z);
                    }
                    // The fallback score adds 0.002 per metre of distance. Slope 0.5 at 100 m
                    // scores 0.7, which beats slope 0.45 at 400 m (1.25).
                    float score = slope + reach * 0.002f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = new Vector3(x, height, z);
                    }
                }
            }
            return best;
        }
    }
}
