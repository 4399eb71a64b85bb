/*
 * Stages and photographs one bike, from a clean spawn point to a removed bike. ShootBike is the
 * coroutine that drives the run: it prepares the stage, clears leftovers and an optional ride
 * lane, spawns and mounts the bike, and runs the tests the request switches on. It can then run a
 * timed full-throttle ride with moving shots and target sampling, pose the rider for the fixed
 * views, and dismount and remove the bike. Every outcome goes into the caller's pics, errors and
 * log lists; a failure ends the run early but is not thrown. The runner fields m_spawnAt,
 * m_laneCleared, m_fpsOverride and m_sinkShot carry state between these steps and across bikes.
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
    /// <summary>
    /// Performs the harness run: place, mount, shoot from fixed cameras, write PNGs and a log.
    /// </summary>
    public partial class HarnessRunner : MonoBehaviour
    {
        /// <summary>Remove trees, logs, rocks, pickables, drops, bikes and creatures (not players) around a point.</summary>
        static int ClearArea(Vector3 c, float r)
        {
            // A set, because several colliders of one object resolve to the same GameObject, and
            // each object must be destroyed once.
            var found = new HashSet<GameObject>();
            foreach (var col in Physics.OverlapSphere(c, r))
            {
                // The ?? chain takes the first kind that matches, in this order, searching from
                // the collider up through its parents.
                Component hit = (Component)col.GetComponentInParent<TreeBase>()
                    ?? (Component)col.GetComponentInParent<TreeLog>()
                    ?? (Component)col.GetComponentInParent<Destructible>()
                    ?? (Component)col.GetComponentInParent<Pickable>()
                    ?? (Component)col.GetComponentInParent<ItemDrop>()
                    ?? (Component)col.GetComponentInParent<MotorcycleController>()
                    ?? (Component)col.GetComponentInParent<MineRock5>();
                // Creatures are only considered when none of the kinds above matched, and players
                // are skipped so the rider is never removed.
                if (hit == null)
                {
                    var ch = col.GetComponentInParent<Character>();
                    if (ch && !(ch is Player)) hit = ch;
                }
                if (hit == null) continue;
                var go = hit.gameObject;
                // Only objects with a valid ZNetView are collected, because removal goes through
                // ZNetScene; anything else is left standing.
                var view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) found.Add(go);
            }
            // Destroying happens after collection, so an object hit by several colliders is
            // destroyed once; ownership is claimed first so this client owns it when it asks the
            // scene to destroy it.
            foreach (var go in found)
            {
                go.GetComponent<ZNetView>().ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            // The count of distinct objects removed, 0 when the sphere held nothing that matched.
            return found.Count;
        }

        /// <summary>Remove every item lying on the ground within r of a point.</summary>
        static void ClearDrops(Vector3 c, float r)
        {
            // Scans every ItemDrop in the scene by transform distance rather than by physics
            // overlap, so a drop counts whatever its colliders are.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // A drop exactly r away is still removed, because only a distance greater than r
                // is skipped.
                if (drop == null || Vector3.Distance(drop.transform.position, c) > r) continue;
                var view = drop.GetComponent<ZNetView>();
                if (view && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
        }

        /// <summary>Remove riderless bikes within r of a point.</summary>
        static int ClearBikes(Vector3 c, float r)
        {
            int n = 0;
            // Squared distance is compared with r*r, which avoids a square root; a bike exactly r
            // away, or one with a rider, is kept.
            foreach (var b in UnityEngine.Object.FindObjectsByType<MotorcycleController>(FindObjectsSortMode.None))
            {
                if (b == null) continue;
                if ((b.transform.position - c).sqrMagnitude < r * r && !b.HasRider)
                {
                    b.Remove();
                    n++;
                }
            }
            return n;
        }

        /// <summary>Remove effects, fires and smoke sources within r of a point.</summary>
        static int ClearEffects(Vector3 c, float r)
        {
            int n = 0;
            // Every networked object in the scene is checked, except anything under a Player.
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid() || view.GetComponentInParent<Player>() != null) continue;
                string name = view.gameObject.name;
                // An object counts as an effect by its name prefix, a Fireplace on the same
                // object, or a SmokeSpawner anywhere below it; names with a clone suffix still
                // match on the prefix.
                bool effect = name.StartsWith("fx_") || name.StartsWith("vfx_") || name.StartsWith("sfx_")
                    || name.StartsWith("lightningAOE") || view.GetComponent<Fireplace>() != null
                    || view.GetComponentInChildren<SmokeSpawner>() != null;
                // Effects exactly r away are removed, because only a squared distance above r*r is
                // skipped.
                if (!effect || (view.transform.position - c).sqrMagnitude > r * r) continue;
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                n++;
            }
            return n;
        }

        /// <summary>Cut the terrain flat across the bit of the training ground this run rides over.</summary>
        static void Level(Vector3 c)
        {
            // Nine overlapping level ops, 3 m apart, so the whole bike stands on one plane.
            for (int dx = -1; dx <= 1; dx++)
            {
                // dx and dz each take -1, 0 and 1, giving centres at -3, 0 and +3 m on both axes.
                // With a 3.5 m radius, neighbours overlap by 4 m and the flat area spans about
                // -6.5 to +6.5 m around c. All nine use c.y, so they level to one height.
                for (int dz = -1; dz <= 1; dz++)
                {
                    var go = new GameObject("harness_level");
                    // Created inactive so the settings below are in place before the component
                    // starts; activating it afterwards triggers that start.
                    go.SetActive(false);
                    go.transform.position = new Vector3(c.x + dx * 3f, c.y, c.z + dz * 3f);
                    var to = go.AddComponent<TerrainOp>();
                    to.m_settings.m_level = true;
                    to.m_settings.m_levelRadius = 3.5f;
                    to.m_settings.m_levelOffset = 0f;
                    to.m_settings.m_square = false;
                    to.m_settings.m_smooth = true;
                    to.m_settings.m_smoothRadius = 5f;
                    to.m_settings.m_smoothPower = 3f;
                    to.m_settings.m_paintCleared = true;
                    to.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
                    to.m_settings.m_paintRadius = 3.5f;
                    go.SetActive(true);   // applies once, in Start
                }
            }
        }

        /// <summary>
        /// Coroutine for one bike. The early yield break exits only end this bike's run; the error
        /// has already been recorded. Optional stages depend on request flags and on whether the
        /// mount succeeded.
        /// </summary>
        IEnumerator ShootBike(BikeDefinition def, string[] views, HarnessRequest req, List<string> pics,
            List<string> errors, List<string> log)
        {
            var player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
            // A missing prefab ends this bike with an error and produces no pictures.
            if (prefab == null) { errors.Add(def.Key + ": prefab " + def.PrefabName + " not registered"); yield break; }
            // Real time, not scaled game time, so the final log line reports wall-clock seconds
            // for the whole bike.
            float t0 = Time.realtimeSinceStartup;

            // Yielding the stage coroutine runs it to completion before this one continues.
            yield return req.water ? EnsureWaterStage(errors, log) : EnsureStage(req.biome, errors, log);
            // Riderless bikes left within 25 m of the spawn point by earlier runs are removed
            // before the new one appears.
            int stray = ClearBikes(m_spawnAt, 25f);
            if (stray > 0)
                log.Add($"{def.Key}: removed {stray} stray bikes at the spawn point");
            // One lane of clear ground ahead of the spawn point for a ride, cleared once.
            if (req.ride > 0f && !req.water && !m_laneCleared)
            {
                // d takes 12, 20, … 60, giving seven 8 m circles along world +x. Together they
                // clear roughly 4 m to 68 m ahead of the spawn point, the way the bike faces when
                // spawned.
                int lane = 0;
                // Circles of 8 m radius every 8 m, from 12 m out to 60 m.
                for (float d = 12f; d <= 60f; d += 8f)
                    lane += ClearArea(m_spawnAt + Vector3.right * d, 8f);
                // The flag lives on the runner, so later bikes in the same session reuse the lane
                // without clearing it again.
                m_laneCleared = true;
                log.Add($"ride lane cleared ({lane} objects)");
                // Gives the destroys half a second before the bike is spawned into the lane.
                yield return new WaitForSeconds(0.5f);
            }
            // Facing world +x, the direction the ride lane was cleared.
            var go = UnityEngine.Object.Instantiate(prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right));
            var bike = go.GetComponent<MotorcycleController>();
            // A prefab without the controller is destroyed again at once, and the run ends with an
            // error.
            if (bike == null) { errors.Add(def.Key + ": no controller on the prefab"); ZNetScene.instance.Destroy(go); yield break; }
            if (req.water) bike.m_noSink = true;     // for riding along rather than sunk: float, don't pitch under
            // After the wait, the reference is checked again; Unity's overloaded equality makes a
            // destroyed component compare equal to null.
            yield return new WaitForSeconds(0.8f);
            if (bike == null)
            {
                errors.Add(def.Key + ": the bike vanished right after spawning (outside the loaded area?)");
                yield break;
            }
            // Fuel is filled so the ride and tests do not stall on an empty tank.
            if (bike.Fuel != null) bike.Fuel.SetFraction(1f);
            // Beside the bike, facing it.
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            // One frame passes between placing the player and interacting with the bike.
            yield return null;
            bike.Interact(player, false, false);
            // Polls for up to 4 s until the player's doodad controller is this bike; the run
            // continues unmounted if it never becomes one.
            float t = Time.time;
            while (player.GetDoodadController() != bike && Time.time - t < 4f) yield return null;
            // mounted gates every riding test below; views are still shot when it is false.
            bool mounted = player.GetDoodadController() == bike;
            if (!mounted) errors.Add(def.Key + ": mount did not happen within 4 s");
            // Face where the bike points.
            player.SetLookDir(bike.transform.forward, 0f);
            BagReport(def, bike, log, errors);
            if (!string.IsNullOrEmpty(req.skull))
            {
                SkullHead h = null;
                // Waits up to 3 s for a SkullHead to appear under the player, and logs its scales
                // or NOT FOUND.
                float ts = Time.time;
                while (h == null && Time.time - ts < 3f) { yield return null; h = player.GetComponentInChildren<SkullHead>(); }
                log.Add($"{def.Key}: skull " + (h != null
                    ? $"worn, head bone scale {h.HeadScale:0.00}, skull size {h.transform.lossyScale.x:0.00}"
                    : "NOT FOUND"));
            }

            if (req.steerOn && mounted)
            {
                bike.m_forceSteer = req.steer;   // the ride keys steer the same way; this just holds it on a camera run
                yield return new WaitForSeconds(1.2f);
                // The +0.0;-0.0 format always shows a sign, so a steer of 0.5 prints +0.5 and zero
                // prints +0.0.
                log.Add($"{def.Key}: steering held at {req.steer:+0.0;-0.0}: bars turned {bike.BarAngle:+0.0;-0.0} degrees");
            }

            // Fixed settle time from the request before the tests begin.
            yield return new WaitForSeconds(req.settle);
            if (req.music && mounted) yield return MusicTest(bike, player, log, errors);
            // The test may leave the bike destroyed, in which case the run ends without the final
            // log line.
            if (req.seadry && mounted && req.water) { yield return SeaDryTest(def, bike, player, log, errors); if (bike == null) yield break; }

            if (req.sink && mounted && req.water)
            {
                // Stores a callback on the runner that shoots a 45° view at a given point, from
                // 2.4 m out on x and z and 1.3 m up. It captures def, req, pics and errors.
                m_sinkShot = at =>
                {
                    string sp = Path.Combine(HarnessMode.Dir, $"{def.Key}_sunk.png");
                    try { HarnessCamera.Shoot(sp, at + new Vector3(2.4f, 1.3f, 2.4f), at, req.width, req.height, 45f); pics.Add(sp); }
                    catch (Exception e) { errors.Add("sunk spot shot: " + e.Message); }
                };
                yield return SinkTest(def, bike, player, log, errors);
                // The sink test can leave the bike destroyed, which ends the run here.
                if (bike == null) yield break;
            }
            // Ram and wall tests run only on land and only when mounted.
            if (!string.IsNullOrEmpty(req.ram) && mounted && !req.water) yield return RamTest(def, bike, req.ram, log, errors);
            if (!string.IsNullOrEmpty(req.wall) && mounted && !req.water) { yield return WallTest(def, bike, req.wall, req.boost, pics, log, errors); if (bike == null) yield break; }
            // measure / marker reposition the rider at the SAME pose every call, so every view
            // below ends up on exactly the rider these numbers describe
            RiderPose poseNow = CurrentPose();
            // Set out things to ride at before the ride starts.
            var targets = new List<Target>();
            // Targets are placed only on land, and only when names were given.
            if (req.targets != null && req.targets.Length > 0 && !req.water)
                SpawnTargets(bike, req.targets, targets, errors);
            if (targets.Count > 0)
                yield return new WaitForSeconds(0.5f);   // let the creatures land on the ground first

            // Ride: a fixed frame rate, full throttle, the hand gap sampled per frame.
            if (req.ride > 0f)
            {
                // Frame rate defaults to 60 when req.fps is zero or negative. vSync is switched
                // off because targetFrameRate has no effect while vSync is on.
                m_fpsOverride = req.fps > 0 ? req.fps : 60;
                Application.targetFrameRate = m_fpsOverride;
                QualitySettings.vSyncCount = 0;
                // Throttle stays forced through the ride and the optional wheelie, and is released
                // only after the post-ride target sampling.
                bike.m_forceThrottle = 1f;
                bike.m_forceBoost = req.boost;
                float ts = Time.time;
                int frames = 0;
                var gaps = new List<string>();
                int trailShots = 0;
                // Fractions of the ride length: a 10 s ride takes shot sets at 6.2, 7.2, 8.2 and
                // 9.2 s.
                float[] shotAt = { 0.62f, 0.72f, 0.82f, 0.92f };    // moving trail shots, spread across the run
                while (Time.time - ts < req.ride)
                {
                    yield return null;
                    frames++;
                    // At most one set is taken per frame, and a set fires on the first frame past
                    // its time, so a slow frame delays it rather than skipping it.
                    if (trailShots < shotAt.Length && Time.time - ts > req.ride * shotAt[trailShots])
                    {
                        trailShots++;
                        // Reposition the rider first, so every view below agrees with the
                        // measurement that describes it.
                        if (poseNow) poseNow.Apply();
                        // The trail camera sits 6 m behind, 3 m up and 1.5 m to the right, looking
                        // at a point 2 m behind the bike.
                        var pos = bike.transform.position; Vector3 fwd = bike.transform.forward;
                        // The first set has no number and later sets get 2, 3 and 4, e.g.
                        // Key_moving.png, then Key_moving2.png.
                        string p1 = Path.Combine(HarnessMode.Dir, $"{def.Key}_moving{(trailShots > 1 ? trailShots.ToString() : "")}.png");
                        try { HarnessCamera.Shoot(p1, pos - fwd * 6f + Vector3.up * 3f + bike.transform.right * 1.5f,
                                                  pos - fwd * 2f, req.width, req.height, 50f); pics.Add(p1); }
                        catch (Exception e) { errors.Add("moving shot: " + e.Message); }
                        // and one from alongside it
                        string side = Path.Combine(HarnessMode.Dir, $"{def.Key}_movingside{(trailShots > 1 ? trailShots.ToString() : "")}.png");
                        // Side camera: 6.5 m to the right, 1.1 m up and 1.5 m back, aimed just
                        // behind and above the bike's origin.
                        try { HarnessCamera.Shoot(side, pos + bike.transform.right * 6.5f + Vector3.up * 1.1f - fwd * 1.5f,
                                                  pos - fwd * 1.2f + Vector3.up * 0.3f, req.width, req.height, 45f); pics.Add(side); }
                        catch (Exception e) { errors.Add("moving side shot: " + e.Message); }
                        // And a pair from ahead of it, one from each side, looking back at the
                        // machine and the rider on it.
                        foreach ((string vn, float sign) in new[] { ("movingfront", 1f), ("movingfrontl", -1f) })
                        {
                            // The unit direction halfway between forward and sideways puts the
                            // camera about 4.6 m ahead and 4.6 m aside.
                            string fp = Path.Combine(HarnessMode.Dir, $"{def.Key}_{vn}{(trailShots > 1 ? trailShots.ToString() : "")}.png");
                            // sign 1 places the camera ahead on the right of the bike's path and
                            // -1 on the left, 6.5 m out.
                            try { HarnessCamera.Shoot(fp, pos + (fwd + bike.transform.right * sign).normalized * 6.5f + Vector3.up * 1.4f,
                                                      pos + Vector3.up * 0.5f, req.width, req.height, 45f); pics.Add(fp); }
                            catch (Exception e) { errors.Add(def.Key + ": " + vn + " shot " + e.Message); }
                        }
                        // The census runs once, with the first set of shots.
                        if (trailShots == 1 && req.census)
                            Census(bike.transform.position, 35f, def.Key, log);
                    }
                    // From frame 21 on, six gap samples are taken on consecutive frames; each
                    // reapplies the pose and keeps the text after the first '|' of Measure().
                    if (frames > 20 && gaps.Count < 6 && poseNow)
                    {
                        poseNow.Apply();
                        gaps.Add(poseNow.Measure().Split('|')[1].Trim());
                    }
                    // Targets are sampled every ride frame, so closest pass and lowest health come
                    // from per-frame values.
                    SampleTargets(targets, bike);
                }
                // Still moving: the wheelie test runs at speed.
                if (req.wheelie && mounted)
                    yield return WheelieTest(def, bike, player, poseNow, req, pics, log, errors);
                // With targets present, the bike keeps going under throttle for up to 3 s more, so
                // hits just after the ride are still seen.
                float tEnd = Time.time;
                while (targets.Count > 0 && Time.time - tEnd < 3f) { yield return null; SampleTargets(targets, bike); }
                bike.m_forceThrottle = float.NaN;
                bike.m_forceBoost = false;
                // The fps figure is loop frames over ride seconds: 600 frames in a 10 s ride
                // prints 60.
                log.Add($"{def.Key}: ride {req.ride:0.0} s at {frames / req.ride:0} fps, speed {bike.SyncedSpeed:0.0} m/s; hand gap on consecutive frames: {string.Join(" / ", gaps)}");
                m_fpsOverride = 0;
                // Restored to fixed values, 60 fps with vSync on, not to whatever was set before
                // the ride.
                Application.targetFrameRate = 60;
                QualitySettings.vSyncCount = 1;
                yield return new WaitForSeconds(1f);
            }
            // Runs even without a ride, and destroys each target after logging it.
            ReportTargets(def, targets, log);

            // A bike lost during the ride ends the run with rider state in the error, before any
            // dismount or views.
            if (bike == null)
            {
                errors.Add($"{def.Key}: the bike is gone after the ride (rider attached "
                    + $"{player.IsAttached()}, player at {Fmt(player.transform.position)})");
                yield break;
            }
            // Reapplying the pose first makes the logged measurement describe the pose the views
            // will show.
            if (poseNow)
                poseNow.Apply();
            log.Add($"{def.Key}: pose {(poseNow ? poseNow.Status() : "MISSING")}; attached {player.IsAttached()}; "
                    + $"controller {(player.GetDoodadController() == bike ? "bike" : "other")}");
            if (poseNow)
                log.Add($"{def.Key}: measure {poseNow.Measure()} | {BarGaps(bike, poseNow)}");
            if (bike.m_gripLeft && bike.m_gripRight)       // asymmetric hands show up here
            {
                // Grips are taken in bike space, so the asymmetry is bike-relative: left y 0.812
                // and right y 0.800 print up +1.2 cm.
                Vector3 l = bike.transform.InverseTransformPoint(bike.m_gripLeft.position);
                Vector3 r = bike.transform.InverseTransformPoint(bike.m_gripRight.position);
                log.Add($"{def.Key}: grips L ({l.x:0.000},{l.y:0.000},{l.z:0.000}) R ({r.x:0.000},{r.y:0.000},{r.z:0.000}) "
                        + $"asymmetry up {(l.y - r.y) * 100:+0.0} fwd {(l.z - r.z) * 100:+0.0} cm");
            }
            // A failure writing the profile is logged as an error and the views still follow.
            if (req.probe)
            {
                try { WriteProfile(def, bike); log.Add(def.Key + ": profile written"); }
                catch (Exception e) { errors.Add(def.Key + ": probe " + e.Message); }
            }

            if (req.markers) AddMarkers(bike);
            // One frame lets the added markers appear before the shots.
            yield return null;

            // Without a seat marker, the views centre 0.9 m above the bike's origin.
            Vector3 center = bike.m_seatMarker ? bike.m_seatMarker.position : bike.transform.position + Vector3.up * 0.9f;
            float size = BikeSize(bike);
            // Draw the rider on the pose the measurement describes, with markers present too,
            // so a PNG can be checked against the numbers in the log.
            RiderPose posed = CurrentPose();
            if (posed)
                posed.Apply();
            // Make the rider's meshes re-skin on every render, so the shots show the pose
            // just applied.
            int forced = 0;
            // Every skinned mesh under the player is switched over, and the count goes into the
            // log.
            foreach (var smr in player.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                smr.updateWhenOffscreen = true;
                smr.forceMatrixRecalculationPerRender = true;
                forced++;
            }
            log.Add($"{def.Key}: {forced} skinned meshes forced to re-skin per render");
            foreach (string vn in views)
            {
                // An unknown view name is logged and skipped; the remaining views are still shot.
                if (!ViewPose(vn, bike, center, size, out Vector3 camPos, out Vector3 lookAt))
                { errors.Add(def.Key + ": unknown view '" + vn + "'"); continue; }
                string path = Path.Combine(HarnessMode.Dir, $"{def.Key}_{vn}.png");
                try { HarnessCamera.Shoot(path, camPos, lookAt, req.width, req.height, req.fov); pics.Add(path); }
                catch (Exception e) { errors.Add(def.Key + "/" + vn + ": " + e.Message); }
            }
            // Teardown order: markers off, dismount if mounted, then remove the bike, with short
            // waits between.
            yield return null;
            RemoveMarkers();
            if (mounted)
                player.StopDoodadControl();
            yield return new WaitForSeconds(0.3f);
            bike.Remove();
            yield return new WaitForSeconds(0.3f);
            // Logs mount state, view count, real seconds since t0 and the bike size.
            log.Add($"{def.Key}: {(mounted ? "mounted" : "NOT mounted")}, {views.Length} views, {Time.realtimeSinceStartup - t0:0.0} s, size {size:0.0} m");
        }

        // --------------------------------------------------------------- targets
        class Target { public Character creature; public string name; public float hp0, minHp, closest = float.MaxValue; public Vector2 spot; public List<string> effects = new List<string>(); }

        /// <summary>
        /// Takes at most one creature per entry in s_targetSpots; extra names are ignored. A spot's
        /// x is metres to the bike's right and its y metres ahead.
        /// </summary>
        static void SpawnTargets(MotorcycleController bike, string[] names, List<Target> into, List<string> errors)
        {
            for (int i = 0; i < names.Length && i < s_targetSpots.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(names[i]);
                // Names with no prefab, or with a prefab lacking a Character, are logged and
                // skipped.
                if (prefab == null || prefab.GetComponent<Character>() == null)
                { errors.Add("target '" + names[i] + "': no such creature"); continue; }
                // Placed relative to the bike.
                Vector3 pos = bike.transform.position + bike.transform.right * s_targetSpots[i].x
                    + bike.transform.forward * s_targetSpots[i].y;
                // Drop it onto the ground.
                if (ZoneSystem.instance.GetGroundHeight(pos, out float gh)) pos.y = gh + 0.05f;
                // Each creature is turned to face the bike's left-hand direction.
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-bike.transform.right));
                // Freeze the creature's AI so it stays where it was put.
                foreach (var ai in go.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
                var ch = go.GetComponent<Character>();
                // Start and lowest health both begin at max health, not current health.
                into.Add(new Target { creature = ch, name = names[i], hp0 = ch.GetMaxHealth(), minHp = ch.GetMaxHealth(), spot = s_targetSpots[i] });
            }
        }

        /// <summary>Track each target's closest pass of the rear wheel, lowest health and status effects.</summary>
        static void SampleTargets(List<Target> targets, MotorcycleController bike)
        {
            // Without a rear wheel reference, distance is measured from the bike's origin.
            Vector3 rear = bike.m_wheelRear ? bike.m_wheelRear.position : bike.transform.position;
            foreach (var t in targets)
            {
                if (t.creature == null) continue;
                Vector3 d = t.creature.transform.position - rear;
                // Height is dropped, so closest pass is a horizontal distance.
                d.y = 0f;
                t.closest = Mathf.Min(t.closest, d.magnitude);
                t.minHp = Mathf.Min(t.minHp, t.creature.GetHealth());
                var se = t.creature.GetSEMan();
                // Effect names are appended on every sample without removing repeats, so a lasting
                // effect appears once per frame.
                if (se != null) foreach (var e in se.GetStatusEffects()) if (e != null) t.effects.Add(e.name);
            }
        }

        static void ReportTargets(BikeDefinition def, List<Target> targets, List<string> log)
        {
            foreach (var t in targets)
            {
                // A destroyed creature counts as dead, as does one reporting IsDead.
                bool dead = t.creature == null || t.creature.IsDead();
                log.Add($"{def.Key}: target {t.name} at {t.spot.x:+0.0;-0.0} m side {t.spot.y:0} m ahead: rear "
                        + $"wheel passed {t.closest:0.0} m away; health {t.hp0:0} -> {(dead ? "dead" : t.creature.GetHealth().ToString("0"))} "
                        + $"(lowest {t.minHp:0}); effects seen [{string.Join(", ", t.effects)}]");
                if (t.creature != null)
                {
                    var view = t.creature.GetComponent<ZNetView>();
                    // Each target is destroyed after it is reported, with ownership claimed first.
                    if (view && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(t.creature.gameObject); }
                }
            }
        }

        /// <summary>Lift the front end and hold it until it goes over the top, then feather it for
        /// six seconds, checking that the rider stays on and the bike takes no damage.</summary>
        IEnumerator WheelieTest(BikeDefinition def, MotorcycleController bike, Player player,
            RiderPose pose, HarnessRequest req, List<string> pics, List<string> log, List<string> errors)
        {
            // hp0 is -1 when the bike has no BikeHealth, and the health checks at the end are
            // skipped then.
            var health = bike.GetComponent<BikeHealth>();
            float hp0 = health ? health.Health : -1f;
            float speed0 = bike.SyncedSpeed;
            // A crouch press while riding must not toggle crouch.
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, true, false, false, false);
            // Harmony's Traverse reads the player's non-public crouch flag by reflection right
            // after the press.
            bool crouchToggled = Traverse.Create(player).Field("m_crouchToggled").GetValue<bool>();
            log.Add($"{def.Key}: crouch press while riding -> crouch toggled {crouchToggled}");
            if (crouchToggled) errors.Add(def.Key + ": the crouch key toggled crouch while riding");

            // The wheelie force switches between 1 (hold) and 0 (release) inside this method, and
            // is set to -1 at the end.
            bike.m_forceWheelie = 1;
            float t0 = Time.time;
            float peak = 0f;
            float overAt = -1f;
            float nextTrace = 0f;
            bool shot = false;
            var trace = new List<string>();
            // The held phase lasts at most 5 s; it ends earlier once the bike has gone over the
            // top or the rider is off.
            while (Time.time - t0 < 5f)
            {
                yield return null;
                float p = bike.Pitch;
                peak = Mathf.Max(peak, p);
                // Pitch is traced at most every 0.2 s, whole degrees only.
                if (Time.time >= nextTrace) { nextTrace = Time.time + 0.2f; trace.Add($"{p:0}"); }
                // The four wheelie views are shot once, on the first frame above 38°.
                if (!shot && p > 38f)
                {
                    shot = true;
                    if (pose) pose.Apply();
                    Vector3 center = bike.m_seatMarker ? bike.m_seatMarker.position : bike.transform.position + Vector3.up * 0.9f;
                    float size = BikeSize(bike);
                    foreach (string vn in new[] { "right", "rear34", "front34", "front34l" })
                    {
                        if (!ViewPose(vn, bike, center, size, out Vector3 cp, out Vector3 cl)) continue;
                        string path = Path.Combine(HarnessMode.Dir, $"{def.Key}_wheelie_{vn}.png");
                        try { HarnessCamera.Shoot(path, cp, cl, req.width, req.height, req.fov); pics.Add(path); }
                        catch (Exception e) { errors.Add("wheelie shot: " + e.Message); }
                    }
                    if (pose) log.Add($"{def.Key}: wheelie at {p:0} deg, rider {pose.Measure()}");
                }
                // "Over the top" is the first frame at 61.5° or more; the loop ends 1.2 s later,
                // e.g. over at 2.30 s ends at 3.50 s.
                if (overAt < 0f && p >= 61.5f) overAt = Time.time - t0;
                if (overAt >= 0f && Time.time - t0 > overAt + 1.2f) break;
                if (player.GetDoodadController() != bike)
                { errors.Add($"{def.Key}: rider came off {Time.time - t0:0.00} s into the held wheelie at {p:0} deg"); break; }
            }
            log.Add($"{def.Key}: wheelie held from {speed0:0.0} m/s: over the top after "
                    + $"{(overAt < 0f ? "never" : overAt.ToString("0.00") + " s")}, peak {peak:0} deg; "
                    + $"pitch every 0.2 s: {string.Join(" ", trace)}");

            // Then feather it: keep the pitch between 28 and 34 degrees for six seconds while
            // the wheelie timer runs.
            bike.m_forceWheelie = 0;
            // Waits up to 4 s for the front to come down to 1° or less, then 0.4 s more.
            float tw = Time.time; while (bike.Pitch > 1f && Time.time - tw < 4f) yield return null;
            yield return new WaitForSeconds(0.4f);
            // BestWheelie is static, so before and after values show whether this feathered run
            // raised the best time.
            float best0 = MotorcycleController.BestWheelie;
            bike.m_forceWheelie = 1;
            float tf = Time.time;
            float lo = 99f, hi = 0f, up = 0f;
            while (Time.time - tf < 6f)
            {
                yield return null;
                float p = bike.Pitch;
                // Below 28° the wheelie is held, above 34° released, and between them the previous
                // choice stands.
                if (p < 28f) bike.m_forceWheelie = 1;
                else if (p > 34f) bike.m_forceWheelie = 0;
                // The first 1.5 s are left out of the range so the initial rise doesn't count; if
                // the loop ends before then, the range stays 99-0.
                if (Time.time - tf > 1.5f) { lo = Mathf.Min(lo, p); hi = Mathf.Max(hi, p); }
                // Front-up time sums frame times with pitch above 8°.
                if (p > 8f) up += Time.deltaTime;
                if (player.GetDoodadController() != bike)
                { errors.Add($"{def.Key}: rider came off {Time.time - tf:0.00} s into feathering at {p:0} deg"); break; }
            }
            bike.m_forceWheelie = 0;
            tw = Time.time; while (bike.Pitch > 1f && Time.time - tw < 4f) yield return null;
            yield return new WaitForSeconds(0.3f);
            bool still = player.GetDoodadController() == bike;
            log.Add($"{def.Key}: wheelie feathered 6 s: pitch {lo:0}-{hi:0} deg after the first 1.5 s, front up "
                    + $"{up:0.0} s; timer best {best0:0.0} -> {MotorcycleController.BestWheelie:0.0} s; health {hp0:0} "
                    + $"-> {(health ? health.Health : -1f):0}; still riding {still}; speed {bike.SyncedSpeed:0.0} m/s");
            if (!still) errors.Add(def.Key + ": the wheelie threw the rider off");
            // A loss of up to 0.5 health is tolerated.
            if (health && health.Health < hp0 - 0.5f) errors.Add($"{def.Key}: the wheelie cost {hp0 - health.Health:0} health");
            bike.m_forceWheelie = -1;
        }

        static string WhatIsAhead(MotorcycleController bike)
        {
            // The box centre is 2.2 m ahead of and 0.6 m above the origin; the half-extents make
            // it 1.6 m wide, 1.2 m tall and 2.4 m long, turned with the bike.
            var p = bike.transform.position + bike.transform.forward * 2.2f + Vector3.up * 0.6f;
            var found = new List<string>();
            foreach (var col in Physics.OverlapBox(p, new Vector3(0.8f, 0.6f, 1.2f), bike.transform.rotation))
            {
                // The bike's own parts, players and terrain are left out of the list.
                if (col.transform.IsChildOf(bike.transform)) continue;
                if (col.GetComponentInParent<Player>() != null) continue;
                if (col.GetComponentInParent<Heightmap>() != null) continue;        // terrain
                // Colliders on a rigidbody are named after the rigidbody's object, others after
                // their scene root.
                var root = col.attachedRigidbody ? col.attachedRigidbody.transform : col.transform.root;
                found.Add($"{root.name}/{col.name} ({LayerMask.LayerToName(col.gameObject.layer)}) "
                          + $"at {Vector3.Distance(col.ClosestPoint(p), bike.transform.position):0.0} m");
            }
            // Duplicate entries are merged, and an empty box returns "nothing".
            return found.Count > 0 ? string.Join("; ", found.Distinct()) : "nothing";
        }
    }
}
