/*
 * Crash and inspection tests for the bikes, run as coroutines that drive a bike through
 * m_forceThrottle and m_forceBoost and yield frame by frame while they measure. RamTest puts a
 * creature in front of the bike three times: a live one walking into the standing bike, a standing
 * one rammed from rest, and one rammed after a 16 m run from m_spawnAt. WallTest rides into a
 * spawned building piece and checks wall damage, bike survival, fireball and returned items.
 * Measurements go to the log list and failed expectations to the errors list. The other helpers
 * describe prefabs, effects and live particles as text for the log or for prefabs.txt in the
 * harness directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MotorMod.Harness
{
    /// <summary>
    /// Runs the in-game test sequence for the bikes and writes what it finds to the report.
    /// </summary>
    public partial class HarnessRunner : MonoBehaviour
    {
        /// <summary>
        /// Sets both the transform and the rigidbody position and zeroes the velocity, so the body
        /// does not carry its old motion to the new place; SyncTransforms pushes the change into
        /// the physics scene at once.
        /// </summary>
        private static void MoveBike(MotorcycleController bike, Vector3 pos)
        {
            Rigidbody rb = bike.GetComponent<Rigidbody>();
            bike.transform.position = pos;
            if (rb)
            {
                rb.position = pos;
                rb.linearVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
        }

        /// <summary>A creature set down still, its brain off: it stays where it lands. Faced
        /// towards 'faceTowards'.</summary>
        private static Character SpawnStill(GameObject prefab, Vector3 p, Vector3 faceTowards)
        {
            // Lifts the creature 5 cm above the ground when a ground height is found; otherwise
            // the given height is kept.
            if (ZoneSystem.instance.GetGroundHeight(p, out float gh)) p.y = gh + 0.05f;
            // The facing is flattened so the creature stands upright; a near-zero direction, with
            // the target straight above or at the same point, falls back to the identity rotation.
            Vector3 dir = faceTowards - p;
            dir.y = 0f;
            GameObject go = Object.Instantiate(prefab, p, dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir) : Quaternion.identity);
            // Inactive children are included, so no AI component is left running.
            foreach (BaseAI ai in go.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Only objects with a valid ZNetView are removed, through the network scene after claiming
        /// ownership; anything else, or an already destroyed component, is left alone.
        /// </summary>
        private static void RemoveObject(Component c)
        {
            if (!c) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv && nv.IsValid())
            {
                nv.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
        }

        private IEnumerator RamTest(BikeDefinition def, MotorcycleController bike, string creature, List<string> log, List<string> errors)
        {
            GameObject cprefab = ZNetScene.instance.GetPrefab(creature);
            // A missing prefab, or one without Character, is an error and ends the test before the
            // bike is touched.
            if (cprefab == null || cprefab.GetComponent<Character>() == null) { errors.Add("ram: no creature '" + creature + "'"); yield break; }

            BikeHealth health = bike.GetComponent<BikeHealth>();
            // Distance from the bike's origin to the front edge of the front wheel along its
            // forward axis: the wheel's offset projected on forward plus the radius, e.g. 1.1 +
            // 0.35 = 1.45 m; 1.5 m when there is no front wheel.
            float front = bike.m_wheelFront ? Vector3.Dot(bike.m_wheelFront.position - bike.transform.position, bike.transform.forward) + bike.m_wheelRadius : 1.5f;

            // Ram 0 (a hazard, not a hit): something alive walks into the standing bike and
            // must not get hurt.
            Character live = SpawnStill(cprefab, bike.transform.position + bike.transform.forward * (front + 1.5f), bike.transform.position);
            // Spawned still first so it lands facing the bike, then its AI is switched back on so
            // it moves on its own.
            foreach (BaseAI ai in live.GetComponentsInChildren<BaseAI>(true)) ai.enabled = true;
            float liveHp = live.GetHealth();
            float liveLast = liveHp;
            int liveHits = 0;
            // Runs up to 4 s, ending early if the creature is gone or dead; each frame where
            // health drops by more than 0.01 counts as one hit, and the new level becomes the
            // baseline for the next.
            for (float t = Time.time; Time.time - t < 4f && live != null && !live.IsDead(); )
            {
                yield return null;
                float h = live.GetHealth();
                if (h < liveLast - 0.01f) { liveHits++; liveLast = h; }
            }
            log.Add($"{def.Key}: ram 0, a live {creature} at the standing bike for 4 s: {liveHits} hits from the bike, health {liveHp:0} -> {(live == null || live.IsDead() ? "dead" : live.GetHealth().ToString("0"))}");
            // Any hit at all is a failure for this standing case.
            if (liveHits > 0) errors.Add(def.Key + ": a creature walking into the standing bike got hurt");
            RemoveObject(live);
            yield return new WaitForSeconds(0.5f);

            // A standing target just ahead of the front wheel.
            Character target = SpawnStill(cprefab, bike.transform.position + bike.transform.forward * (front + 0.6f), bike.transform.position);
            // Gives the target time to settle before its starting health is read.
            yield return new WaitForSeconds(0.6f);
            float hp0 = target.GetHealth();
            float last = hp0;
            float top = 0f;
            int hits = 0;

            // Ram 1: full throttle, head on, from a standing start.
            bike.m_forceThrottle = 1f;
            // Same per-frame hit counting as ram 0, over 3 s, also tracking the highest bike
            // speed; this ram is only logged, never an error.
            for (float t0 = Time.time; Time.time - t0 < 3f && target != null && !target.IsDead(); )
            {
                yield return null;
                float h = target.GetHealth();
                if (h < last - 0.01f) { hits++; last = h; }
                top = Mathf.Max(top, bike.Speed);
            }
            log.Add($"{def.Key}: ram 1, {creature} standing {0.6f:0.0} m ahead of the front wheel, throttle held 3 s: {hits} hits, health {hp0:0} -> {(target == null || target.IsDead() ? "dead" : target.GetHealth().ToString("0"))}, bike speed up to {top:0.0} m/s");
            RemoveObject(target);

            // Ride back, then move the bike to the spawn point.
            bike.m_forceThrottle = -1f;
            yield return new WaitForSeconds(1.2f);
            bike.m_forceThrottle = 0f;
            yield return new WaitForSeconds(0.6f);
            Vector3 was = bike.transform.position;
            // m_spawnAt is the class's spawn point; the 1 s wait lets the bike settle before its
            // position and facing are read.
            MoveBike(bike, m_spawnAt);
            yield return new WaitForSeconds(1f);
            // Forward is flattened so the target sits 16 m ahead on the level, and SpawnStill then
            // sets it on the ground there.
            Vector3 fwd = bike.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 front2 = bike.transform.position + fwd * 16f;
            log.Add($"{def.Key}: bike moved from {Fmt(was)} to {Fmt(m_spawnAt)}, now at {Fmt(bike.transform.position)} facing {Fmt(bike.transform.forward)}; ram 2 target at {Fmt(front2)}");
            target = SpawnStill(cprefab, front2, bike.transform.position);
            yield return new WaitForSeconds(0.6f);
            hp0 = target.GetHealth();
            last = hp0;
            hits = 0;
            top = 0f;
            // -1 marks a bike without BikeHealth.
            float bike0 = health ? health.Health : -1f;
            float hitSpeed = 0f;
            bike.m_forceThrottle = 1f;
            // Stops after 5 s, or earlier once the bike is more than 3 m past the target along its
            // own forward axis.
            for (float t0 = Time.time; Time.time - t0 < 5f; )
            {
                yield return null;
                top = Mathf.Max(top, bike.Speed);
                // A target killed (and gone) by the hit counts as down to 0 health.
                float h = target != null && !target.IsDead() ? target.GetHealth() : 0f;
                if (h < last - 0.01f)
                {
                    hits++;
                    last = h;
                    // top is a running maximum, so this is the highest speed reached up to the
                    // first hit, e.g. 11.8 m/s if the bike peaked there before contact.
                    if (hitSpeed == 0f) hitSpeed = top;
                }
                if (Vector3.Dot(bike.transform.position - front2, bike.transform.forward) > 3f) break;
            }
            log.Add($"{def.Key}: ram 2, {creature} 16 m down the lane at full throttle: {hits} hits (at {hitSpeed:0.0} m/s), health {hp0:0} -> {(target == null || target.IsDead() ? "dead" : target.GetHealth().ToString("0"))}; bike {bike0:0} -> {(health ? health.Health : -1f):0}");
            // Only a full miss is an error; any number of hits passes.
            if (hits == 0) errors.Add(def.Key + ": the full-speed ram did not hurt the " + creature);
            log.Add($"{def.Key}: after ram 2 the bike is at {Fmt(bike.transform.position)}, the {creature} at {(target != null ? Fmt(target.transform.position) : "gone")}; ahead: {WhatIsAhead(bike)}");
            RemoveObject(target);
            bike.m_forceThrottle = -1f;
            yield return new WaitForSeconds(1.5f);
            // Reverses for 1.5 s, then ends with the throttle set to NaN.
            bike.m_forceThrottle = float.NaN;
        }

        // Ride at a wall piece with full throttle (and the booster when 'boost'), with a
        // clear run-up. The hit must damage the wall; without the boost the bike must
        // survive, with it the crash must break the bike, make a fireball and give back
        // the recipe's items.
        private IEnumerator WallTest(BikeDefinition def, MotorcycleController bike, string piece, bool boost, List<string> pics, List<string> log, List<string> errors)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(piece);
            // The piece must have WearNTear, since its health is what the test measures.
            if (prefab == null || prefab.GetComponent<WearNTear>() == null) { errors.Add("wall: no building piece '" + piece + "'"); yield break; }
            // 22 m ahead gives the run-up; the piece is set at ground height and turned to face
            // along the bike's forward axis.
            Vector3 at = bike.transform.position + bike.transform.forward * 22f;
            if (ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(bike.transform.forward));
            // After the settle time the object may already be gone, which is an error rather than
            // a hit.
            yield return new WaitForSeconds(1.2f);
            WearNTear wall = go != null ? go.GetComponent<WearNTear>() : null;
            if (wall == null) { errors.Add("wall: the " + piece + " fell down before the test"); yield break; }
            BikeHealth health = bike.GetComponent<BikeHealth>();
            float max = wall.m_health;
            // The percentage times m_health gives health in points, e.g. 0.8 × 400 = 320.
            float before = wall.GetHealthPercentage() * max;
            float bike0 = health ? health.Health : -1f;
            float top = 0f;
            // The configured acceleration is saved here and put back right after the run,
            // whichever way it ends.
            float accel0 = def.CfgAcceleration.Value;
            // Auto pickup is switched off for the boosted run, so the rider set down beside the
            // wreck cannot gather the crash's items before they are counted. Its value is put
            // back on both ways out below.
            Traverse pickup = Traverse.Create(typeof(Player)).Field("m_enableAutoPickup");
            // Read before any change, so both exits restore the player's own setting.
            bool pickupWas = pickup.GetValue<bool>();
            if (boost)
            {
                pickup.SetValue(false);
                // Mark the local player as the bike's builder.
                Traverse.Create(bike.GetComponent<Piece>()).Field("m_creator").SetValue(Game.instance.GetPlayerProfile().GetPlayerID());
                // The boosted run uses a fixed acceleration of 30 to reach crash speed within the
                // run-up.
                def.CfgAcceleration.Value = 30f;
            }
            // Snapshot taken before the run and handed to LooseItems with the crash spot, so items
            // are counted against the state before the crash.
            HashSet<int> drops0 = DropsNow();
            bike.m_forceThrottle = 1f;
            bike.m_forceBoost = boost;
            float t0 = Time.time;
            float hitAt = -1f;
            float brokeAt = -1f;
            // Kept every frame because it is the only position left once the bike is destroyed.
            Vector3 last = bike.transform.position;
            while (Time.time - t0 < 6f)
            {
                yield return null;
                // A destroyed bike means it broke apart; brokeAt is seconds since the throttle
                // went on.
                if (bike == null) { brokeAt = Time.time - t0; break; }
                last = bike.transform.position;
                top = Mathf.Max(top, bike.Speed);
                // The first hit is when the wall is gone or has lost more than 0.01 health; hitAt
                // is an absolute time.
                if (hitAt < 0f && (wall == null || wall.GetHealthPercentage() * max < before - 0.01f)) hitAt = Time.time;
                // The run ends 1.5 s after the hit, or at the 6 s cap if nothing is hit.
                if (hitAt > 0f && Time.time - hitAt > 1.5f) break;
            }
            def.CfgAcceleration.Value = accel0;
            float after = wall != null ? wall.GetHealthPercentage() * max : 0f;
            if (bike == null)
            {
                // Fireballs are counted by name prefix within 10 m of the bike's last position.
                int fireballs = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Count(v => v != null && v.gameObject.name.StartsWith("fx_dynamite_explosion") && Vector3.Distance(v.transform.position, last) < 10f);
                Vector3 cam = last + new Vector3(-4f, 2.2f, 6f);
                // Two shots 0.25 s apart; a failed shot is recorded as an error and the test goes
                // on.
                for (int i = 0; i < 2; i++)
                {
                    string f = Path.Combine(HarnessMode.Dir, $"{def.Key}_crash{i}.png");
                    try { HarnessCamera.Shoot(f, cam, last + Vector3.up * 0.8f, 1280, 800, 50f); pics.Add(f); }
                    catch (Exception e) { errors.Add("crash shot: " + e.Message); }
                    yield return new WaitForSeconds(0.25f);
                }
                // The 2.5 s wait lets the items land before those within 15 m are counted, and
                // auto pickup is restored only afterwards.
                yield return new WaitForSeconds(2.5f);
                var (_, total, _, names) = LooseItems(last, 15f, drops0);
                pickup.SetValue(pickupWas);
                // The expected count is the sum of the recipe amounts, e.g. 10 + 5 = 15, and the
                // returned total must match exactly.
                int items = def.Requirements.Sum(r => r.Amount);
                log.Add($"{def.Key}: wall, {piece} ({max:0} health) 22 m ahead {(boost ? "with boost" : "at full throttle")}: hit at {top:0.0} m/s and broke apart at {brokeAt:0.0} s; wall {before:0} -> {(wall == null ? "destroyed" : after.ToString("0"))}; fireballs {fireballs}; {total} items (recipe {items}) loose ({names})");
                // Breaking without the boost is a failure; for the boosted run breaking is the
                // expected outcome.
                if (!boost) errors.Add(def.Key + ": the crash without boost broke the bike");
                if (fireballs < 1) errors.Add(def.Key + ": the fatal crash made no fireball");
                if (total != items) errors.Add($"{def.Key}: {total} of {items} items came back from the crash");
                if (wall != null) RemoveObject(wall);
                yield break;
            }
            // From here the bike survived.
            pickup.SetValue(pickupWas);
            log.Add($"{def.Key}: wall, {piece} ({max:0} health) 22 m ahead {(boost ? "with boost" : "at full throttle")}: hit at {top:0.0} m/s; wall {before:0} -> {(wall == null ? "destroyed" : after.ToString("0"))}; bike {bike0:0} -> {(health ? health.Health : -1f):0}; bike speed while pushing on {bike.Speed:0.0} m/s");
            // An undamaged wall is an error only while the wall still exists.
            if (wall != null && after >= before - 0.01f) errors.Add(def.Key + ": the crash did not damage the " + piece);
            // Surviving the boosted crash is itself a failure.
            if (boost) errors.Add($"{def.Key}: the crash at boost speed did not break the bike ({(health ? health.Health : -1f):0} health left)");
            // Reverses for 1 s with the boost off, then sets the throttle to NaN; on the
            // broken-bike path there is no bike left to reset.
            bike.m_forceThrottle = -1f;
            bike.m_forceBoost = false;
            yield return new WaitForSeconds(1f);
            bike.m_forceThrottle = float.NaN;
            if (wall != null) RemoveObject(wall);
        }

        /// <summary>
        /// Writes one entry per matching prefab name to prefabs.txt, replacing the file, and logs
        /// the match count.
        /// </summary>
        private static void ListPrefabs(string pattern, List<string> log, List<string> errors)
        {
            Regex rx;
            // Matching ignores case; an invalid pattern is an error and nothing is written.
            try { rx = new Regex(pattern, RegexOptions.IgnoreCase); }
            catch (Exception e) { errors.Add("prefabs: bad pattern: " + e.Message); return; }
            var all = new List<GameObject>();
            ZNetScene zs = ZNetScene.instance;
            all.AddRange(zs.m_prefabs);
            all.AddRange(zs.m_nonNetViewPrefabs);
            // Both the networked and the non-networked prefab lists are searched; names are
            // de-duplicated and sorted, so the file order is stable.
            var names = all.Where(p => p != null && rx.IsMatch(p.name)).Select(p => p.name).Distinct().OrderBy(n => n).ToList();
            var lines = names.Select(n =>
            {
                GameObject p = zs.GetPrefab(n);
                // Header with component counts, then one indented line per renderer, including
                // inactive ones, with its path under the prefab, particle settings and each
                // material's shader and main texture.
                return $"{n}\tparticles {p.GetComponentsInChildren<ParticleSystem>(true).Length}\tlights {p.GetComponentsInChildren<Light>(true).Length}\taudio {p.GetComponentsInChildren<AudioSource>(true).Length}\tnetview {(p.GetComponent<ZNetView>() ? "yes" : "no")}" +
                    string.Concat(p.GetComponentsInChildren<Renderer>(true).Select(r => "\n    " + r.GetType().Name + " " + PathOf(r.transform, p.transform) + PsInfo(r) + ": " +
                        string.Join("; ", r.sharedMaterials.Where(m => m).Select(m => m.name + " [" + (m.shader ? m.shader.name : "?") + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture ? m.mainTexture.name : "-")))));
            });
            File.WriteAllText(Path.Combine(HarnessMode.Dir, "prefabs.txt"), string.Join("\n", lines) + "\n");
            // The total counts every list entry, so a name in both lists is counted twice there
            // but once in the matches.
            log.Add($"prefabs: {names.Count} of {all.Count} match '{pattern}' (harness/prefabs.txt)");
        }

        // 'inspect' records what a piece's visual and effects are, straight out of the prefabs.
        private static void Inspect(string[] names, List<string> log, List<string> errors)
        {
            string[] props = { "_Color", "_MainTex", "_MetallicGlossMap", "_Metallic", "_Glossiness", "_GlossMapScale", "_BumpMap", "_EmissionColor", "_Cutoff" };
            foreach (string name in names)
            {
                // Falls back to Jotunn's PrefabManager for prefabs not in the network scene.
                GameObject p = ZNetScene.instance.GetPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
                // Obj is only called after the null check below, so p is set when it runs.
                string Obj(GameObject o) => o == null ? "-" : $"{PathOf(o.transform, p.transform)} ({o.GetComponentsInChildren<Renderer>(true).Length} renderers, {o.GetComponentsInChildren<ParticleSystem>(true).Length} particle systems)";
                if (p == null) { errors.Add("inspect " + name + ": no such prefab"); continue; }
                WearNTear w = p.GetComponent<WearNTear>();
                if (w != null)
                {
                    log.Add($"inspect {name}: WearNTear health {w.m_health}, material {w.m_materialType}; new {Obj(w.m_new)}; worn {Obj(w.m_worn)}; broken {Obj(w.m_broken)}; wet {Obj(w.m_wet)}; hitNoise {w.m_hitNoise}, destroyNoise {w.m_destroyNoise}");
                    log.Add($"    hit: {Fx(w.m_hitEffect)}");
                    log.Add($"    switch: {Fx(w.m_switchEffect)}");
                    log.Add($"    destroyed: {Fx(w.m_destroyedEffect)}");
                }
                else log.Add("inspect " + name + ": no WearNTear");
                // The visual itself, one line per renderer: where it sits in the object and
                // what it is wearing.
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true).Take(16))
                    log.Add($"    renderer {PathOf(r.transform, p.transform)}: " + string.Join("; ", r.sharedMaterials.Where(m => m).Select(m => m.name + " [" + (m.shader ? m.shader.name : "?") + "]" + (m.HasProperty("_MainTex") && m.mainTexture ? " tex " + m.mainTexture.name : ""))));
            }
        }

        /// <summary>
        /// Returns "none" for a null or empty list and skips entries without a prefab; each effect
        /// shows its particle systems, audio clips ("?" for a source without a clip), attach flag
        /// and scale.
        /// </summary>
        private static string Fx(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return "none";
            return string.Join(" | ", list.m_effectPrefabs.Where(e => e != null && e.m_prefab != null)
                .Select(e => $"{e.m_prefab.name} (ps {string.Join("/", e.m_prefab.GetComponentsInChildren<ParticleSystem>(true).Select(ps => ps.name))}; audio {string.Join("/", e.m_prefab.GetComponentsInChildren<AudioSource>(true).Select(a => a.clip ? a.clip.name : "?"))}; attach {e.m_attach}, scale {e.m_scale})"));
        }

        /// <summary>
        /// Only systems with live particles within r of p are listed, sorted alphabetically; the
        /// null root gives full scene paths.
        /// </summary>
        private static void Census(Vector3 p, float r, string key, List<string> log)
        {
            var hits = new List<string>();
            foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (ps == null || ps.particleCount == 0) continue;
                float d = Vector3.Distance(ps.transform.position, p);
                if (d > r) continue;
                ParticleSystemRenderer rend = ps.GetComponent<ParticleSystemRenderer>();
                hits.Add($"{PathOf(ps.transform, null)} at {d:0.0} m: {ps.particleCount} particles, {(rend && rend.sharedMaterial ? rend.sharedMaterial.name : "-")}, {ps.main.simulationSpace}");
            }
            log.Add($"{key}: census of live particle systems within {r:0} m ({hits.Count}):");
            foreach (string s in hits.OrderBy(x => x)) log.Add("    " + s);
        }

        /// <summary>
        /// Collects names while walking up from t to root, then reverses them, e.g. root "bike" and
        /// t at bike/body/wheel gives "body/wheel"; when t is root itself the result is root's own
        /// name.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return parts.Count > 0 ? string.Join("/", parts) : root.name;
        }

        /// <summary>
        /// Returns an empty string for renderers without a ParticleSystem; the curve mode is
        /// printed beside the min–max values so it shows how to read them.
        /// </summary>
        private static string PsInfo(Renderer r)
        {
            ParticleSystem ps = r.GetComponent<ParticleSystem>();
            if (ps == null) return "";
            var main = ps.main;
            var em = ps.emission;
            return $" [life {main.startLifetime.constantMin:0.##}-{main.startLifetime.constantMax:0.##} ({main.startLifetime.mode}) size {main.startSize.constantMin:0.##}-{main.startSize.constantMax:0.##} speed {main.startSpeed.constantMax:0.##} space {main.simulationSpace} rate {em.rateOverTime.constantMax:0.#}/s {em.rateOverDistance.constantMax:0.#}/m shape {(ps.shape.enabled ? ps.shape.shapeType.ToString() : "off")} colour {main.startColor.color}]";
        }
    }
}
