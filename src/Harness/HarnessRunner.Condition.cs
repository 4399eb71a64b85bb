/*
 * Runs three in-game checks, two on a freshly spawned bike and one on the soundtrack, and reports
 * through lists instead of throwing: observations go to log, failures to errors and screenshot
 * paths to pics. CheckCondition and CheckUi follow the same start: look up the definition, clear
 * old bikes around m_spawnAt, spawn the prefab facing world +X, and wait before reading
 * components. CheckCondition walks health down in two 40 % blows and then repairs. CheckUi
 * damages, hovers, repairs, rides and then removes the piece to inspect its drops. MusicTest is
 * handed a bike and player, and each later step compares against the song and position it captured
 * first.
 */
using System;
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
        // Bike condition. A fresh bike is clean, 60 % health is worn, 20 % is wrecked
        // and smokes over the engine, and a repair makes it clean again.
        IEnumerator CheckCondition(string key, List<string> errors, List<string> log, List<string> pics)
        {
            // A missing definition, prefab or local player ends the check before anything is
            // spawned, so there is nothing to remove.
            BikeDefinition def = BikeDefinition.Find(key);
            Player player = Player.m_localPlayer;
            if (def == null || def.Prefab == null || player == null)
            {
                errors.Add("condition: no bike '" + key + "'");
                yield break;
            }
            // Clears bikes within 25 m so leftovers from earlier checks cannot be picked up. The
            // half-second wait lets the removal take effect before spawning.
            ClearBikes(m_spawnAt, 25f);
            yield return new WaitForSeconds(0.5f);
            MotorcycleController bike = UnityEngine.Object.Instantiate<GameObject>(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right))
                .GetComponent<MotorcycleController>();
            // Gives the spawned bike 0.8 s before its components are read.
            yield return new WaitForSeconds(0.8f);

            BikeCondition condition = bike.GetComponent<BikeCondition>();
            BikeHealth health = bike.GetComponent<BikeHealth>();
            WearNTear wear = bike.GetComponent<WearNTear>();
            if (condition == null || health == null || wear == null)
            {
                errors.Add("condition: the bike lacks BikeCondition, BikeHealth or WearNTear");
                // The bike already exists at this point, so it is removed before leaving.
                bike.Remove();
                yield break;
            }
            // The player stands 3 m on the bike's left side, facing along the bike's right vector,
            // which points at the bike.
            PlacePlayer(player, bike.transform.position - bike.transform.right * 3f, Quaternion.LookRotation(bike.transform.right));
            log.Add(string.Format("condition: fresh: state {0}, tint {1:0.00}, smoking {2}; hover: {3}",
                condition.Current, Tint(bike), condition.Smoking, bike.GetHoverText().Replace("\n", " | ")));
            if (condition.Current != BikeCondition.State.Fresh || Tint(bike) < 0.99f)
                errors.Add("condition: a fresh bike is not clean");
            ShootStage(def, bike, pics, errors, "fresh");
            // From full health, a 0.4 × Max blow leaves 60 %; for example, Max 1000 takes 400 and
            // leaves 600. The second blow below then leaves 20 %.
            yield return DamageBy(wear, 0.4f * health.Max);

            // Bursts and tint are read right after the blow, before the 1.5 s wait, so the burst
            // from this step is still near the bike.
            int bursts = SmokeBursts(bike);
            float tint = Tint(bike);
            log.Add(string.Format("condition: at {0:0}%: state {1}, tint {2:0.00}, smoke bursts near {3}, smoking {4}",
                health.Fraction * 100f, condition.Current, tint, bursts, condition.Smoking));
            if (condition.Current != BikeCondition.State.Worn)
                errors.Add(string.Format("condition: 60 % is {0}, expected Worn", condition.Current));
            // A worn tint is accepted only within 0.6 to 0.8. The wrecked check below uses 0.35 to
            // 0.55.
            if (tint > 0.8f || tint < 0.6f)
                errors.Add(string.Format("condition: worn tint {0:0.00}", tint));
            if (bursts < 1)
                errors.Add("condition: no smoke burst at the step to worn");
            yield return new WaitForSeconds(1.5f);

            ShootStage(def, bike, pics, errors, "worn");
            yield return DamageBy(wear, 0.4f * health.Max);
            bursts = SmokeBursts(bike);
            tint = Tint(bike);
            // The 2.5 s wait gives the continuous wreck smoke time to build up; at least 3
            // particles are required.
            yield return new WaitForSeconds(2.5f);

            int particles = condition.SmokeParticles;
            log.Add(string.Format("condition: at {0:0}%: state {1}, tint {2:0.00}, smoke bursts near {3}, smoking {4}, {5} smoke particles over the engine after 2.5 s; hover: {6}",
                health.Fraction * 100f, condition.Current, tint, bursts, condition.Smoking, particles, bike.GetHoverText().Replace("\n", " | ")));
            if (condition.Current != BikeCondition.State.Wrecked)
                errors.Add(string.Format("condition: 20 % is {0}, expected Wrecked", condition.Current));
            if (tint > 0.55f || tint < 0.35f)
                errors.Add(string.Format("condition: wrecked tint {0:0.00}", tint));
            if (bursts < 1)
                errors.Add("condition: no smoke burst at the step to wrecked");
            if (particles < 3)
                errors.Add(string.Format("condition: a wrecked bike hardly smokes ({0} particles)", particles));
            ShootStage(def, bike, pics, errors, "wrecked");
            // After the repair, the bike must be Fresh, have a tint of at least 0.99, and no
            // longer smoke.
            health.Repair();
            yield return new WaitForSeconds(0.5f);

            log.Add(string.Format("condition: repaired: state {0}, tint {1:0.00}, smoking {2}", condition.Current, Tint(bike), condition.Smoking));
            if (condition.Current != BikeCondition.State.Fresh || Tint(bike) < 0.99f || condition.Smoking)
                errors.Add("condition: a repaired bike is not clean again");
            bike.Remove();
        }

        // Hammer and wreck. A damaged bike shows its condition bar under the hammer,
        // the hammer's repair restores it, and hammering it down leaves its materials
        // on the ground without a wreck bag.
        IEnumerator CheckUi(string key, List<string> pics, List<string> log, List<string> errors)
        {
            BikeDefinition def = BikeDefinition.Find(key);
            Player player = Player.m_localPlayer;
            if (def == null || def.Prefab == null || player == null)
            {
                errors.Add("ui: no bike '" + key + "'");
                yield break;
            }
            ClearBikes(m_spawnAt, 25f);
            // Existing wreck bags within 20 m are cleared so the later bag count sees only new
            // ones.
            ClearWreckBags(m_spawnAt, 20f);
            yield return new WaitForSeconds(0.5f);
            MotorcycleController bike = UnityEngine.Object.Instantiate<GameObject>(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right))
                .GetComponent<MotorcycleController>();
            yield return new WaitForSeconds(0.8f);

            // Uses Harmony's Traverse to write the Piece's private m_creator field with the local
            // player's id, before any hammer interaction.
            Traverse.Create(bike.GetComponent<Piece>()).Field("m_creator").SetValue(Game.instance.GetPlayerProfile().GetPlayerID());
            bike.Fuel.SetFraction(0.64f);
            WearNTear wear = bike.GetComponent<WearNTear>();
            HitData hit = new HitData();
            // Blunt damage of 0.4 × Max lands 1 m above the bike's origin and leaves it at 60 %.
            // The 0.64 fuel fraction gives the hover text a non-trivial fuel value.
            hit.m_damage.m_blunt = 0.4f * bike.GetComponent<BikeHealth>().Max;
            hit.m_point = bike.transform.position + Vector3.up;
            wear.Damage(hit);
            // The aim point is 0.55 m above the bike's origin. The player stands 1.7 m out along
            // the bike's right vector, at the bike's ground height, facing back toward it.
            Vector3 target = bike.transform.position + Vector3.up * 0.55f;
            Vector3 stand = target + bike.transform.right * 1.7f;
            stand.y = bike.transform.position.y;
            PlacePlayer(player, stand, Quaternion.LookRotation(-bike.transform.right));
            yield return new WaitForSeconds(1f);
            yield return Aim(player, target);
            yield return new WaitForSeconds(0.3f);

            Snapshot(def, pics, "hover");
            log.Add(string.Format("ui: hovering {0}; bike health {1:0}%, fuel {2}",
                player.GetHoverObject() != null ? player.GetHoverObject().name : "nothing",
                bike.GetComponent<BikeHealth>().Fraction * 100f, bike.Fuel.Percent));
            yield return new WaitForSeconds(0.5f);

            Inventory inventory = player.GetInventory();
            // A Hammer is added only if none is held. It is then found by its drop prefab name; if
            // none is found, both equip and unequip are skipped.
            if (CountItems(inventory, "Hammer") == 0)
                inventory.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            ItemDrop.ItemData hammer = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            if (hammer != null) player.EquipItem(hammer, true);
            yield return new WaitForSeconds(1f);
            // Aims again after the equip wait before the HUD is read.
            yield return Aim(player, target);
            yield return new WaitForSeconds(0.4f);

            Hud hud = Hud.instance;
            // The bar counts as shown only if the HUD, its piece health root and that root's
            // active state all agree. A missing HUD is reported as no bar.
            bool barShown = hud != null && hud.m_pieceHealthRoot != null && hud.m_pieceHealthRoot.gameObject.activeInHierarchy;
            Snapshot(def, pics, "hammer");
            log.Add(string.Format("ui: hammer in hand: in place mode {0}, hovering piece {1}, condition bar shown {2}",
                player.InPlaceMode(), player.GetHoveringPiece() != null ? player.GetHoveringPiece().name : "none", barShown));
            if (!barShown) errors.Add("ui: the hammer shows no condition bar on the bike");
            yield return new WaitForSeconds(0.5f);

            float before = bike.GetComponent<BikeHealth>().Fraction;
            // Calls WearNTear.Repair directly. The pass test uses the BikeHealth fraction (at
            // least 0.999), whatever Repair returned.
            bool repaired = wear.Repair();
            yield return new WaitForSeconds(0.5f);
            log.Add(string.Format("ui: the hammer's repair: {0}, health {1:0}% -> {2:0}%",
                repaired ? "repaired" : "REFUSED", before * 100f, bike.GetComponent<BikeHealth>().Fraction * 100f));
            if (bike.GetComponent<BikeHealth>().Fraction < 0.999f)
                errors.Add("ui: the hammer's repair did not repair the bike");
            if (hammer != null) player.UnequipItem(hammer, true);
            yield return new WaitForSeconds(0.5f);

            // Mounts, looks along the bike, takes the riding shot and dismounts before the bike is
            // removed.
            yield return Mount(bike, player);
            player.SetLookDir(bike.transform.forward, 0f);
            yield return new WaitForSeconds(1.5f);
            Snapshot(def, pics, "riding");
            yield return Dismount(player);

            // Turns off the static auto-pickup flag so the player does not collect the drops being
            // counted. The old value is restored at the end.
            Traverse autoPickup = Traverse.Create(typeof(Player)).Field("m_enableAutoPickup");
            bool autoPickupWas = autoPickup.GetValue<bool>();
            autoPickup.SetValue(false);
            // The position and the set of existing drops are captured before removal, because the
            // bike is gone afterwards. LooseItems counts only drops that were not in this set.
            Vector3 wreckAt = bike.transform.position;
            HashSet<int> dropsBefore = DropsNow();
            wear.Remove(false);
            yield return new WaitForSeconds(2.5f);

            var loose = LooseItems(wreckAt, 15f, dropsBefore);
            int bags = WreckBags(wreckAt, 15f).Item1;
            // Item1 holds piles, Item2 the item count and Item4 a description. Any wreck bag near
            // the spot counts as a failure.
            log.Add(string.Format("ui: hammered: {0} items in {1} piles on the ground ({2}), {3} wreck bag(s)", loose.Item2, loose.Item1, loose.Item4, bags));
            if (bags > 0) errors.Add("ui: a wreck bag appeared for the bike's materials");
            string shot = Path.Combine(HarnessMode.Dir, def.Key + "_wreck_land.png");
            // The try holds no yield, since C# forbids yield return inside a try that has a catch.
            // A failed shot is recorded and the check continues.
            try
            {
                HarnessCamera.Shoot(shot, wreckAt + new Vector3(2.4f, 1.8f, 2.4f), wreckAt + Vector3.up * 0.2f, 1280, 800, 45f);
                pics.Add(shot);
            }
            catch (Exception ex)
            {
                errors.Add("ui: wreck shot " + ex.Message);
            }
            PlacePlayer(player, wreckAt + new Vector3(2.2f, 0f, 0f), Quaternion.LookRotation(Vector3.left));
            yield return new WaitForSeconds(0.6f);
            yield return Aim(player, wreckAt + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.4f);

            Snapshot(def, pics, "wreck_hover");
            // Clears drops and bags around the spawn point before restoring auto-pickup.
            ClearDrops(m_spawnAt, 15f);
            ClearWreckBags(m_spawnAt, 20f);
            autoPickup.SetValue(autoPickupWas);
        }

        // Music on the bike. A short step-off fades the level over FadeOutSeconds and
        // resumes the same song where it was; an absence past the grace period pauses
        // the playlist, which resumes where it paused. Mute and skip are checked last.
        IEnumerator MusicTest(MotorcycleController bike, Player player, List<string> log, List<string> errors)
        {
            SoundtrackManager music = SoundtrackManager.Instance;
            if (music == null) { errors.Add("music: no soundtrack component"); yield break; }

            log.Add(string.Format("music: bike on water {0}, uid {1}", bike.IsOnWater, ZNet.GetUID()));
            float waitFrom = Time.time;
            while (!music.Audible && Time.time - waitFrom < 20f) yield return null;
            log.Add(string.Format("music: audible {0} after {1:0.0} s. {2}", music.Audible, Time.time - waitFrom, music.Describe()));
            if (!music.Audible) { errors.Add("music never became audible on water"); yield break; }
            yield return new WaitForSeconds(2.5f);

            // Song, source position and real time at step-off are the baseline for the resume
            // checks below.
            string song = music.CurrentSong;
            float songAt = music.SourceTime;
            float leftAt = Time.time;
            log.Add(string.Format("music: playing '{0}' at {1:0.0} s, level {2:0.00}, volume {3:0.000}", song, songAt, music.Level, music.SourceVolume));
            player.StopDoodadControl();
            yield return new WaitForSeconds(3f);

            float fade = SoundtrackManager.FadeOutSeconds.Value;
            // Assumes a linear fade from 1. With a 10 s fade, 3 s leaves 0.7, and the accepted
            // range is 0.60 to 0.76.
            float expected = 1f - 3f / fade;
            log.Add(string.Format("music: 3 s off the bike: level {0:0.00} (a {1:0} s fade-out gives about {2:0.00}), audible {3}, host paused {4}",
                music.Level, fade, expected, music.Audible, music.HostPaused));
            if (music.Level > expected + 0.06f || music.Level < expected - 0.10f)
                errors.Add(string.Format("music: off the bike the music should fade over {0:0} s; the level is {1:0.00} after 3 s", fade, music.Level));

            yield return Remount(player, bike, errors);
            yield return new WaitForSeconds(2.5f);
            // The song is expected to have kept running while off the bike. For example, 40 s at
            // step-off plus 8 s elapsed gives 48 s, with a tolerance of ±1 s.
            float expected2 = songAt + (Time.time - leftAt);
            log.Add(string.Format("music: back on within the grace: '{0}' at {1:0.0} s (expected {2:0.0}), level {3:0.00}",
                music.CurrentSong, music.SourceTime, expected2, music.Level));
            if (music.CurrentSong != song) errors.Add("music: a new song after a short hop");
            if (Mathf.Abs(music.SourceTime - expected2) > 1f) errors.Add("music: the song did not continue from where it was");

            float grace = SoundtrackManager.GraceSeconds.Value;
            // The grace period is shortened to 4 s so that 9 s off the bike must pause the
            // playlist. The original value is restored before remounting.
            SoundtrackManager.GraceSeconds.Value = 4f;
            player.StopDoodadControl();
            yield return new WaitForSeconds(9f);
            float pausedAt = music.HostPausedOffset;
            log.Add(string.Format("music: 9 s off the bike with a 4 s grace: host paused {0} at {1:0.0} s, audible {2}", music.HostPaused, pausedAt, music.Audible));
            if (!music.HostPaused) errors.Add("music: playlist did not pause after the grace period");
            SoundtrackManager.GraceSeconds.Value = grace;

            yield return Remount(player, bike, errors);
            yield return new WaitForSeconds(3f);
            log.Add(string.Format("music: back on after the pause: '{0}' at {1:0.0} s (paused at {2:0.0}), host paused {3}, level {4:0.00}",
                music.CurrentSong, music.SourceTime, pausedAt, music.HostPaused, music.Level));
            if (music.CurrentSong != song) errors.Add("music: a different song after the pause");
            // After the pause, the position must lie between the paused offset and 4 s past it,
            // which covers the 3 s wait plus some slack.
            if (music.HostPaused || music.SourceTime < pausedAt || music.SourceTime > pausedAt + 4f) errors.Add("music: did not resume where it paused");

            // Toggle is called twice, first to mute and then to unmute. Each call is followed by a
            // wait for the level to move.
            music.Toggle();
            yield return new WaitForSeconds(2f);
            log.Add(string.Format("music: muted: level {0:0.00}, audible {1}", music.Level, music.Audible));
            if (music.Audible) errors.Add("music: still audible after the mute key");
            music.Toggle();
            yield return new WaitForSeconds(2.5f);
            log.Add(string.Format("music: unmuted: level {0:0.00}, audible {1}", music.Level, music.Audible));
            if (!music.Audible) errors.Add("music: silent after unmuting");

            music.RequestSkip();
            waitFrom = Time.time;
            while ((music.CurrentSong == song || music.ClipSong != music.CurrentSong || !music.Audible) && Time.time - waitFrom < 8f) yield return null;
            log.Add(string.Format("music: skip: '{0}' -> '{1}' after {2:0.0} s, audible {3}. {4}",
                song, music.CurrentSong, Time.time - waitFrom, music.Audible, music.Describe()));
            if (music.CurrentSong == song || music.ClipSong != music.CurrentSong || !music.Audible)
                errors.Add("music: skip did not start another song");
        }
    }
}
