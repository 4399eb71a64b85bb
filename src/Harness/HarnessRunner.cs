/*
 * Helpers for an in-game test harness that drives a motorcycle mod through scripted checks: they
 * count items, find and clear wreck bags near a point, seat or unseat the local player, equip gear
 * and aim the camera. CheckRefund is a coroutine that builds on these; it spawns the bike at
 * m_spawnAt three times and destroys it by weapon or hammer. It then compares the loose drops with
 * the expected refund. Last, it checks that the hammer may remove a parked bike but not a ridden
 * one. Results go to the log list, and failures to the errors list.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MotorMod.Harness
{
    public partial class HarnessRunner : MonoBehaviour
    {
        public static HarnessRunner Instance;
        private float m_nextPoll;
        private float m_nextStatus;
        private int m_fpsOverride;
        private bool m_laneCleared;
        private bool m_running;
        private bool m_readyWritten;
        private bool m_refused;
        private bool m_haveStage;
        private bool m_levelled;
        private Vector3 m_stage;
        /// <summary>
        /// Ground point where CheckRefund spawns every test bike and around which it clears bikes,
        /// drops and wreck bags.
        /// </summary>
        private Vector3 m_spawnAt;
        private Vector3 m_water;
        private bool m_haveWater;
        private Action<Vector3> m_sinkShot;

        static int CountItems(Inventory inv, string prefab)
        {
            // Returns 0 when the prefab is unknown or there is no inventory; otherwise it counts
            // by the item's shared name taken from the prefab's ItemDrop.
            GameObject p = ObjectDB.instance.GetItemPrefab(prefab);
            if (p == null || inv == null) return 0;
            return inv.CountItems(p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Returns the bag count, the summed stack sizes of everything inside, and the bags
        /// themselves. Bags match by name prefix and must lie strictly closer than r. For example,
        /// two bags holding stacks of 3 and 5 give (2, 8, list).
        /// </summary>
        static (int, int, List<Container>) WreckBags(Vector3 c, float r)
        {
            var bags = UnityEngine.Object.FindObjectsByType<Container>(UnityEngine.FindObjectsSortMode.None)
                .Where(k => k != null && k.gameObject.name.StartsWith(BikeVanillaParts.WreckBagName)
                    && Vector3.Distance(k.transform.position, c) < r).ToList();
            return (bags.Count, bags.Sum(k => k.GetInventory().GetAllItems().Sum(i => i.m_stack)), bags);
        }

        static void ClearWreckBags(Vector3 c, float r)
        {
            foreach (var k in WreckBags(c, r).Item3) RemoveObject(k);
        }

        private IEnumerator Mount(MotorcycleController bike, Player player)
        {
            // Stands the player 1.4 m off the bike's right side, turned to face it.
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f,
                        Quaternion.LookRotation(-bike.transform.right));
            // One frame passes so the new position is in place before the interaction.
            yield return null;
            // The loop below waits up to 4 s for the bike to become the player's controller; a
            // timeout is not reported, and callers carry on regardless.
            bike.Interact(player, hold: false, alt: false);
            float start = Time.time;
            while (player.GetDoodadController() != bike && Time.time - start < 4f) yield return null;
        }

        private static void WearGear(Player p, string[] prefabs, List<string> log, List<string> errors)
        {
            // Null or empty input does nothing and writes no log line.
            if (prefabs == null || prefabs.Length == 0) return;
            var inv = p.GetInventory();
            var done = new List<string>();
            foreach (string prefab in prefabs)
            {
                var it = ObjectDB.instance.GetItemPrefab(prefab);
                if (it == null) { errors.Add("no item " + prefab); continue; }
                var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                    && i.m_dropPrefab.name == prefab);
                // A missing item is added once and then looked up again; if it is still absent, it
                // fails below as "could not equip".
                if (item == null)
                {
                    inv.AddItem(it, 1);
                    item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                        && i.m_dropPrefab.name == prefab);
                }
                // Sheathed weapons sit in the hidden slots.
                var hiddenRight = Traverse.Create(p).Field("m_hiddenRightItem").GetValue<ItemDrop.ItemData>();
                var hiddenLeft = Traverse.Create(p).Field("m_hiddenLeftItem").GetValue<ItemDrop.ItemData>();
                // An item already held in a hidden hand slot counts as success without calling
                // EquipItem.
                bool sheathed = item != null && (item == hiddenRight || item == hiddenLeft);
                // Short-circuiting means EquipItem is only tried when the item is neither equipped
                // nor sheathed.
                if (item == null || (!item.m_equipped && !sheathed && !p.EquipItem(item)))
                    errors.Add("could not equip " + prefab);
                else done.Add(prefab + (sheathed ? " (sheathed)" : ""));
            }
            p.HideHandItems(false, true);
            // Only the successful prefabs are listed, so a partly failed list still logs the ones
            // that worked.
            log.Add("gear: " + string.Join(", ", done));
        }

        static void Wear(Player p, string prefab, List<string> log, List<string> errors)
        {
            var inv = p.GetInventory();
            // If the requested helmet is already equipped, nothing is changed.
            if (!string.IsNullOrEmpty(prefab)
                && inv.GetEquippedItems().Any(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet
                    && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab))
            { log.Add("wearing " + prefab + ": still on"); return; }

            // ToList copies the equipped helmets first, so unequipping does not change the
            // collection being walked.
            foreach (var helmet in inv.GetEquippedItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet).ToList())
                p.UnequipItem(helmet);
            // An empty or null prefab just leaves the head bare.
            if (string.IsNullOrEmpty(prefab)) return;

            Traverse.Create(p).Field("m_hairItem").SetValue("Hair3");
            Traverse.Create(p).Field("m_beardItem").SetValue("Beard5");

            var it = ObjectDB.instance.GetItemPrefab(prefab);
            if (it == null) { errors.Add("no item " + prefab); return; }
            var item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (item == null) { inv.AddItem(it, 1); item = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab); }
            bool on = item != null && p.EquipItem(item);
            log.Add("wearing " + prefab + ": " + (on ? "yes" : "NO"));
            if (!on) errors.Add("could not wear " + prefab);
        }

        static IEnumerator Aim(Player p, Vector3 target)
        {
            // Reapplies the aim for 45 frames, recomputing from the eye point each frame as the
            // camera moves.
            for (int k = 0; k < 45; k++)
            {
                var eye = GameCamera.instance != null ? GameCamera.instance.transform.position
                          : p.transform.position + Vector3.up * 1.6f;
                var dir = (target - eye).normalized;
                var flat = new Vector3(dir.x, 0f, dir.z);
                // When the target is almost straight up or down, the flat vector is near zero, so
                // the player's current forward keeps the yaw defined.
                Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(flat.sqrMagnitude > 0.0001f ? flat : p.transform.forward));
                // Pitch is negative arcsine of the vertical component; the clamp keeps rounding
                // error inside the arcsine domain. A target 45° above gives dir.y of about 0.707
                // and a pitch of -45.
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
                p.SetLookDir(dir, 0f);
                yield return null;
            }
        }

        private IEnumerator Dismount(Player player)
        {
            if (player.GetDoodadController() != null) player.StopDoodadControl();
            // Fixed pause so the player is fully off before the next step.
            yield return new WaitForSeconds(0.6f);
        }

        private IEnumerator CheckRefund(string key, List<string> log, List<string> errors)
        {
            var def = BikeDefinition.Find(key);
            var player = Player.m_localPlayer;
            // This exits before auto-pickup is touched, so nothing needs restoring.
            if (def == null || def.Prefab == null || player == null) { errors.Add("refund: no bike '" + key + "'"); yield break; }
            var pickup = Traverse.Create(typeof(Player)).Field("m_enableAutoPickup");
            bool pickupWas = pickup.GetValue<bool>();
            // Auto-pickup is off so dropped materials stay on the ground to be counted; the value
            // is restored only at the end of the run.
            pickup.SetValue(false);
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            // A built bike should return every requirement; a spawned one returns a third of each,
            // but at least one. Requirements of 10 and 2 give full 12 and spawnedRefund 3 + 1 = 4.
            int full = def.Requirements.Sum(r => r.Amount);
            int spawnedRefund = def.Requirements.Sum(r => Mathf.Max(1, r.Amount / 3));
            foreach (var (name, creator, expected, smash) in new[] {
                ("built, smashed with a weapon", playerId, full, true),
                ("built, hammer", playerId, full, false),
                ("console-spawned, smashed", 0L, spawnedRefund, true)})
            {
                // Each case starts from an empty area so earlier drops and bags do not affect the
                // counts.
                ClearBikes(m_spawnAt, 25f);
                ClearDrops(m_spawnAt, 15f);
                ClearWreckBags(m_spawnAt, 20f);
                yield return new WaitForSeconds(0.5f);
                var bike = UnityEngine.Object.Instantiate(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right)).GetComponent<MotorcycleController>();
                yield return new WaitForSeconds(0.8f);
                // The creator is set after the settle wait; 0 stands for a bike with no builder,
                // as in the console-spawned case.
                Traverse.Create(bike.GetComponent<Piece>()).Field("m_creator").SetValue(creator);
                var wear = bike.GetComponent<WearNTear>();
                Vector3 at = bike.transform.position;
                int hits = 0;
                if (smash)
                {
                    // Keeps hitting until the bike is destroyed, which Unity's null check reports,
                    // or until 30 hits have been made.
                    while (bike != null && hits < 30)
                    {
                        var h = new HitData();
                        h.m_damage.m_slash = 400f;
                        h.m_point = at + Vector3.up;
                        h.m_dir = Vector3.right;
                        h.m_attacker = player.GetZDOID();
                        wear.Damage(h);
                        hits++;
                        yield return new WaitForSeconds(0.25f);
                    }
                }
                else
                {
                    wear.Remove();
                }
                // Gives drops and any bag time to appear before counting.
                yield return new WaitForSeconds(1.5f);
                var (bags, bagItems, _) = WreckBags(at, 15f);
                // What the bike drops loose is matched by the count: a refund that
                // comes as a wreck bag looks like nothing at all on the ground.
                int loose = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None)
                    .Where(d => d != null && Vector3.Distance(d.transform.position, at) < 15f).Sum(d => d.m_itemData.m_stack);
                bool gone = bike == null;
                log.Add("refund: " + def.DisplayName + " " + name + ": " + (gone ? "broke" : "STILL THERE")
                        + (smash ? " after " + hits + " hits of 400" : "")
                        + "; " + loose + " items loose on the ground (expected " + expected + "), "
                        + bags + " wreck bag(s) holding " + bagItems);
                // A surviving bike is removed so it does not leak into the next case.
                if (!gone) { errors.Add("refund: " + name + ": the bike did not break"); bike.Remove(); }
                if (loose != expected) errors.Add("refund: " + name + ": " + loose + " items lie loose, expected " + expected);
                if (bags > 0) errors.Add("refund: " + name + ": a wreck bag appeared for the bike's materials");
            }
            ClearBikes(m_spawnAt, 25f);
            ClearWreckBags(m_spawnAt, 20f);

            var probe = UnityEngine.Object.Instantiate(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right)).GetComponent<MotorcycleController>();
            yield return new WaitForSeconds(0.8f);
            // The same piece is probed parked and then mounted; the test expects removal allowed
            // when parked and refused while ridden.
            bool parked = probe.GetComponent<Piece>().CanBeRemoved();
            yield return Mount(probe, player);
            bool ridden = probe.GetComponent<Piece>().CanBeRemoved();
            yield return Dismount(player);
            log.Add("refund: hammer allowed on a parked bike " + parked + ", on a ridden one " + ridden);
            if (!parked || ridden) errors.Add("refund: the hammer rule for ridden bikes is wrong");
            probe.Remove();
            ClearDrops(m_spawnAt, 15f);
            ClearWreckBags(m_spawnAt, 20f);
            // Restores the pickup setting saved at the start.
            pickup.SetValue(pickupWas);
        }
    }
}
