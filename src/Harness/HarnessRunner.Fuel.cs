/*
 * Runs in-game checks on a spawned motorcycle's fuel tank and saddlebags, renders item icons for
 * the skull prefabs to PNG files, and measures how far the rider's palms sit from the handlebar
 * meshes. CheckFuel and CheckStorage are coroutines: each spawns a bike at m_spawnAt, moves and
 * mounts the local player, waits real seconds for physics and UI to settle, then appends readable
 * lines to log and failures to errors. Both share m_spawnAt, and CheckFuel clears the driving lane
 * only once, using m_laneCleared. BarGaps gathers world-space triangles from the steering meshes
 * and asks ClosestOnTriangle for each palm's nearest surface point.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MotorMod.Harness
{
    public partial class HarnessRunner : MonoBehaviour
    {
        // Ride one bike and check the fuel model: a new bike is empty and will not start, the tank fills from
        // cores in the bag and in the saddlebags and from a core in the hotbar, a full tank or a rolling bike
        // takes nothing, and Wood and Coal are never fuel.
        //
        // The checks are bracketed: the throttle is held only for the seconds that need it.
        private IEnumerator CheckFuel(string key, List<string> log, List<string> errors)
        {
            BikeDefinition def = BikeDefinition.Find(key);
            Player player = Player.m_localPlayer;
            if (def == null || def.Prefab == null || player == null)
            {
                errors.Add("fuel: no bike '" + key + "'");
                yield break;
            }

            // Player's automatic pickup is switched off through a static field so that cores and
            // coal dropped nearby are not picked up mid-count; pickupWas holds the earlier value
            // and is written back as the last step of the coroutine.
            Traverse pickup = Traverse.Create(typeof(Player)).Field("m_enableAutoPickup");
            bool pickupWas = pickup.GetValue<bool>();
            pickup.SetValue(false);
            Inventory inv = player.GetInventory();

            // Old bikes within 25 m and loose drops within 15 m go first. The lane ahead is
            // cleared just once for this runner with circles of radius 8 m centred 12, 20, 28, 36,
            // 44, 52 and 60 m along +x, the direction the bike faces when spawned.
            ClearBikes(m_spawnAt, 25f);
            ClearDrops(m_spawnAt, 15f);
            if (!m_laneCleared)
            {
                for (float along = 12f; along <= 60f; along += 8f)
                {
                    ClearArea(m_spawnAt + Vector3.right * along, 8f);
                }
                m_laneCleared = true;
            }
            yield return new WaitForSeconds(0.5f);

            // The bike faces +x so that every throttle run below drives into the cleared lane. The
            // 0.8 s wait comes before Fuel is read.
            MotorcycleController bike = Object.Instantiate(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right)).GetComponent<MotorcycleController>();
            yield return new WaitForSeconds(0.8f);
            BikeFuel fuel = bike.Fuel;
            float cap = BikeFuel.Capacity;

            // Any fuel cores and Coal already in the player's bag are removed so that later counts
            // start from zero. Removal goes by the shared item name, not the prefab name, and an
            // empty FuelItem is skipped.
            foreach (string item in new[] { def.FuelItem, "Coal" })
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                int have = CountItems(inv, item);
                if (have > 0)
                {
                    inv.RemoveItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, have, -1, true);
                }
            }

            // The player stands 1.4 m to the bike's right, facing it, and one frame passes before
            // the hover text is read.
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            yield return null;
            log.Add(string.Format("fuel: {0} built with {1:0} m in a {2:0} m tank; hover: {3}",
                def.DisplayName, fuel.Metres, cap, bike.GetHoverText().Replace("\n", " | ")));
            // A freshly built bike must hold no more than 0.5 m of fuel.
            if (fuel.Metres > 0.5f)
            {
                errors.Add("fuel: a new bike is not empty");
            }

            // Empty tank: full throttle must not start the engine.
            yield return Mount(bike, player);
            Vector3 p0 = bike.transform.position;
            // m_forceThrottle set to 1 holds full throttle, and setting it to NaN ends the hold,
            // as every bracketed check here does afterwards.
            bike.m_forceThrottle = 1f;
            yield return new WaitForSeconds(2f);
            float moved = Vector3.Distance(bike.transform.position, p0);
            Hud hud = Hud.instance;
            // Capitalised words in this summary mark the states that are wrong for a bike: a
            // hidden panel or a shown health bar.
            string mount = hud != null
                ? "panel " + (hud.m_mountPanel.activeSelf ? "shown" : "HIDDEN")
                    + ", '" + hud.m_mountNameText.text + "', '" + hud.m_mountStaminaText.text
                    + "', health bar " + (hud.m_mountHealthText.gameObject.activeSelf ? "SHOWN" : "hidden")
                : "no hud";
            log.Add(string.Format("fuel: empty tank, throttle 2 s: engine {0}, moved {1:0.00} m; mount {2}",
                bike.EngineOn ? "ON" : "off", moved, mount));
            if (bike.EngineOn || moved > 0.5f)
            {
                errors.Add("fuel: an empty bike drove");
            }
            // With a hud present, the mount panel must be visible and its stamina line must begin
            // with "Fuel".
            if (hud != null && (!hud.m_mountPanel.activeSelf || !hud.m_mountStaminaText.text.StartsWith("Fuel")))
            {
                errors.Add("fuel: the mount panel does not show the tank");
            }
            bike.m_forceThrottle = float.NaN;
            yield return Dismount(player);

            // Cores from the player's bag.
            string core = def.FuelItem;
            float per = def.FuelMetres;
            // The third Interact argument selects the Shift+E path. With two cores in the bag the
            // tank should reach min(cap, 2 × per) within 1 m, and no core may stay behind. For
            // example, per 40 and cap 100 expect 80 m.
            inv.AddItem(ObjectDB.instance.GetItemPrefab(core), 2);
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            yield return null;
            bike.Interact(player, false, true);
            yield return new WaitForSeconds(0.2f);
            float afterBag = fuel.Metres;
            log.Add(string.Format("fuel: Shift+E with 2 {0} in the bag: {1:0} m, {2} left", core, afterBag, CountItems(inv, core)));
            if (Mathf.Abs(afterBag - Mathf.Min(cap, 2f * per)) > 1f || CountItems(inv, core) != 0)
            {
                errors.Add("fuel: cores from the bag went wrong");
            }
            // Two cores can fill the tank, so it is emptied to leave room for the saddlebags' core
            // and the hotbar's core.
            fuel.SetFraction(0f);

            // A core from the saddlebags.
            Container bags = bike.Storage;
            if (bags == null)
            {
                errors.Add("fuel: no saddlebags");
            }
            else
            {
                // The core goes only into the saddlebags, so Shift+E has to find it there. On an
                // emptied tank the expected level is min(cap, per).
                bags.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(core), 1);
                yield return null;
                bike.Interact(player, false, true);
                yield return new WaitForSeconds(0.2f);
                log.Add(string.Format("fuel: Shift+E with 1 {0} in the saddlebags only: {1:0} m, {2} left in them",
                    core, fuel.Metres, CountItems(bags.GetInventory(), core)));
                // This expected value builds on the emptied tank, so it assumes nothing burned
                // fuel since.
                if (Mathf.Abs(fuel.Metres - Mathf.Min(cap, per)) > 1f)
                {
                    errors.Add("fuel: a core from the saddlebags went wrong");
                }
            }

            // A core used from the hotbar.
            float before = fuel.Metres;
            inv.AddItem(ObjectDB.instance.GetItemPrefab(core), 1);
            // The hotbar path passes the item straight to UseItem. The item is found by
            // drop-prefab name, and a missing item counts as not used. For example, before 40, per
            // 40 and cap 100 expect 80 m.
            ItemDrop.ItemData coreItem = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == core);
            bool used = coreItem != null && bike.UseItem(player, coreItem);
            yield return new WaitForSeconds(0.2f);
            log.Add(string.Format("fuel: one {0} from the hotbar: used {1}, {2:0} -> {3:0} m", core, used, before, fuel.Metres));
            if (!used || Mathf.Abs(fuel.Metres - Mathf.Min(cap, before + per)) > 1f)
            {
                errors.Add("fuel: " + core + " from the hotbar went wrong");
            }

            // Wood is never fuel.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
            // UseItem must refuse Wood. The wood is removed again either way so that it does not
            // affect later counts.
            ItemDrop.ItemData wood = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Wood");
            if (wood != null && bike.UseItem(player, wood))
            {
                errors.Add("fuel: wood was taken as fuel");
            }
            inv.RemoveItem(wood);

            // Coal is never fuel either.
            fuel.SetFraction(0.5f);
            // A half tank leaves room, so a refusal here is about the item, not about a full tank.
            // Both paths are tried: Shift+E must leave both coal, the hotbar use must be refused,
            // and fuel may not rise more than 0.5 m.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 2);
            float halfTank = fuel.Metres;
            bike.Interact(player, false, true);
            ItemDrop.ItemData coal = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Coal");
            bool coalUsed = coal != null && bike.UseItem(player, coal);
            log.Add(string.Format("fuel: 2 coal in the bag at half a tank: Shift+E left {0}, hotbar use taken {1}, fuel {2:0} -> {3:0} m",
                CountItems(inv, "Coal"), coalUsed, halfTank, fuel.Metres));
            if (CountItems(inv, "Coal") != 2 || coalUsed || fuel.Metres > halfTank + 0.5f)
            {
                errors.Add("fuel: coal was taken as fuel");
            }
            // The coal is removed by the name ItemName gives, in the same way as the first
            // RemoveItem call, so the bag is clean for the full-tank check.
            inv.RemoveItem(ItemName("Coal"), 2, -1, true);

            // A full tank takes nothing.
            fuel.SetFraction(1f);
            // At fraction 1 there is no room at all, so the single core must still be in the bag
            // after Shift+E.
            inv.AddItem(ObjectDB.instance.GetItemPrefab(core), 1);
            bike.Interact(player, false, true);
            yield return new WaitForSeconds(0.2f);
            log.Add(string.Format("fuel: full tank, Shift+E: {0} {1} still in the bag", CountItems(inv, core), core));
            if (CountItems(inv, core) != 1)
            {
                errors.Add("fuel: a full tank took a core");
            }
            inv.RemoveItem(ItemName(core), 1, -1, true);

            // A rolling bike refuses fuel, the same bike at rest takes it.
            fuel.SetFraction(0.5f);
            // The bike goes back to the spawn point and is driven for one second at half a tank.
            // The throttle is then released, and the rider gets off while it still rolls. Speed is
            // read after the dismount, so the rolling check uses the speed at the moment fuel is
            // offered.
            MoveBike(bike, m_spawnAt);
            yield return Mount(bike, player);
            bike.m_forceThrottle = 1f;
            yield return new WaitForSeconds(1f);
            bike.m_forceThrottle = float.NaN;
            yield return Dismount(player);
            float rolling = Mathf.Abs(bike.Speed);
            float beforeRolling = fuel.Metres;
            inv.AddItem(ObjectDB.instance.GetItemPrefab(core), 1);
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            yield return null;
            string rollingHover = bike.GetHoverText().Replace("\n", " | ");
            bike.Interact(player, false, true);
            bool rollingFilled = fuel.Metres > beforeRolling + 0.5f;
            log.Add(string.Format("fuel: hopped off at {0:0.0} m/s: hover '{1}'; Shift+E {2}",
                rolling, rollingHover, rollingFilled ? "FILLED" : "refused"));
            // Below 1 m/s the refusal would prove nothing, so that case is reported as a failed
            // setup.
            if (rolling < 1f)
            {
                errors.Add(string.Format("fuel: the bike was hardly rolling ({0:0.0} m/s) for the moving check", rolling));
            }
            if (rollingHover.Contains("Fill tank"))
            {
                errors.Add("fuel: a rolling bike offers to fill the tank");
            }
            if (rollingFilled)
            {
                errors.Add("fuel: a rolling bike took fuel");
            }

            float tStop = Time.time;
            // The wait for the bike to stand still lasts up to 12 s. The same beforeRolling
            // baseline is then valid, because the rolling attempt must not have added fuel.
            while (!bike.Standing && Time.time - tStop < 12f)
            {
                yield return null;
            }
            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            yield return null;
            string standingHover = bike.GetHoverText().Replace("\n", " | ");
            bike.Interact(player, false, true);
            bool standingFilled = fuel.Metres > beforeRolling + 0.5f;
            log.Add(string.Format("fuel: at rest {0:0.0} s later ({1:0.0} m/s): hover '{2}'; Shift+E {3}",
                Time.time - tStop, Mathf.Abs(bike.Speed), standingHover, standingFilled ? "filled" : "REFUSED"));
            if (!bike.Standing)
            {
                errors.Add("fuel: the bike never came to rest for the standing check");
            }
            if (!standingHover.Contains("Fill tank") || !standingFilled)
            {
                errors.Add("fuel: a standing bike refused fuel after rolling");
            }

            // 15 m of fuel: the engine must die after about that distance.
            fuel.SetFraction(15f / cap);
            MoveBike(bike, m_spawnAt);
            yield return Mount(bike, player);
            p0 = bike.transform.position;
            bike.m_forceThrottle = 1f;
            float t0 = Time.time;
            float dryAt = -1f;
            Vector3 dryPos = p0;
            while (Time.time - t0 < 12f)
            {
                yield return null;
                // Only the first frame with the engine off is recorded. Its time and position
                // split the distance into powered travel and coasting.
                if (dryAt < 0f && !bike.EngineOn)
                {
                    dryAt = Time.time - t0;
                    dryPos = bike.transform.position;
                }
                if (dryAt >= 0f && Time.time - t0 > dryAt + 2f)
                {
                    break;
                }
            }
            // Both distances are measured on the ground plane, so height changes on a slope do not
            // stretch them. A powered distance from 12 to 19 m counts as matching the 15 m of
            // fuel.
            float dryDistance = Vector3.Distance(Flat(dryPos), Flat(p0));
            float rolledOn = Vector3.Distance(Flat(bike.transform.position), Flat(dryPos));
            log.Add(string.Format("fuel: 15 m of fuel: engine died after {0:0.0} s and {1:0.0} m, then rolled {2:0.0} m; fuel {3:0.0} m",
                dryAt, dryDistance, rolledOn, fuel.Metres));
            if (dryAt < 0f)
            {
                errors.Add(string.Format("fuel: the engine never died (stuck after {0:0.0} m?)",
                    Vector3.Distance(Flat(bike.transform.position), Flat(p0))));
            }
            else if (dryDistance < 12f || dryDistance > 19f)
            {
                errors.Add(string.Format("fuel: 15 m of fuel lasted {0:0.0} m", dryDistance));
            }
            bike.m_forceThrottle = float.NaN;
            yield return Dismount(player);

            // Burn per metre, plain and with boost.
            fuel.SetFraction(1f);
            float plain = 0f;
            float boosted = 0f;
            for (int run = 0; run < 2; run++)
            {
                MoveBike(bike, m_spawnAt);
                // The rider stays on between runs, so mounting happens only when the bike is not
                // already the player's controller.
                if (!ReferenceEquals(player.GetDoodadController(), bike))
                {
                    yield return Mount(bike, player);
                }
                bike.m_forceThrottle = 1f;
                bike.m_forceBoost = run == 1;
                yield return new WaitForSeconds(1.2f);
                before = fuel.Metres;
                Vector3 from = bike.transform.position;
                yield return new WaitForSeconds(1f);
                float burn = BurnPerMetre(before - fuel.Metres, Vector3.Distance(Flat(bike.transform.position), Flat(from)));
                if (run == 0)
                {
                    plain = burn;
                }
                else
                {
                    boosted = burn;
                }
                // Reverse throttle for 1.5 s with boost off slows the bike before it is moved back
                // for the next run.
                bike.m_forceThrottle = -1f;
                bike.m_forceBoost = false;
                yield return new WaitForSeconds(1.5f);
            }
            bike.m_forceThrottle = float.NaN;
            log.Add(string.Format("fuel: burn per metre driven: {0:0.00} plain, {1:0.00} with boost (x{2:0.00})",
                plain, boosted, plain > 0f ? boosted / plain : 0f));
            // Plain burn must lie between 0.8 and 1.25 per metre. The boost ratio must be within
            // 0.25 of the BoostBurn setting. For example, plain 1.0, boosted 1.6 and BoostBurn 1.5
            // pass.
            if (plain < 0.8f || plain > 1.25f)
            {
                errors.Add(string.Format("fuel: plain burn {0:0.00} per metre", plain));
            }
            if (plain > 0f && Mathf.Abs(boosted / plain - MotorModPlugin.BoostBurn.Value) > 0.25f)
            {
                errors.Add(string.Format("fuel: boost burns x{0:0.00}", boosted / plain));
            }

            // Cleanup removes the bike and the drops and restores auto pickup to its saved value.
            yield return Dismount(player);
            bike.Remove();
            ClearDrops(m_spawnAt, 15f);
            pickup.SetValue(pickupWas);
        }

        /// <summary>
        /// The height is dropped so that distances count only horizontal travel.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        // spec is "yaw,pitch,fill,flames"; an empty or missing value keeps the current one.
        private static void RenderIcons(string spec, List<string> pics, List<string> log, List<string> errors)
        {
            // Read takes one comma-separated field. For example, "20,,0.5" changes yaw and fill
            // and keeps pitch and flames. Parsing uses the invariant culture, so the decimal point
            // is always a dot.
            string[] parts = spec.Split(',');
            float Read(int index, float keep)
            {
                if (parts.Length <= index || parts[index].Trim() == "")
                {
                    return keep;
                }
                return float.Parse(parts[index], CultureInfo.InvariantCulture);
            }

            // A bad field throws, and the error ends the method before any icon is rendered.
            // Fields parsed before the bad one have already been assigned to SkullIcon.
            try
            {
                SkullIcon.Yaw = Read(0, SkullIcon.Yaw);
                SkullIcon.Pitch = Read(1, SkullIcon.Pitch);
                SkullIcon.Fill = Read(2, SkullIcon.Fill);
                SkullIcon.Flames = Read(3, SkullIcon.Flames);
            }
            catch (Exception ex)
            {
                errors.Add("icons: bad settings: " + ex.Message);
                return;
            }

            int rendered = 0;
            // Each skull prefab is rendered at 256 px to icon_<name>.png in the harness directory.
            // A second render at 128 px replaces the item's icon list with that single sprite. A
            // missing prefab or a failed render is reported and skipped.
            foreach (string name in FlamingSkulls.Prefabs)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                Sprite icon = prefab != null ? SkullIcon.Render(prefab, 256) : null;
                if (icon == null)
                {
                    errors.Add("icons: " + name + " did not render");
                    continue;
                }
                string path = Path.Combine(HarnessMode.Dir, "icon_" + name + ".png");
                File.WriteAllBytes(path, ImageConversion.EncodeToPNG(icon.texture));
                pics.Add(path);
                Sprite small = SkullIcon.Render(prefab, 128);
                if (small != null)
                {
                    prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { small };
                }
                rendered++;
            }
            log.Add(string.Format("icons: yaw {0} pitch {1} fill {2} flames {3} s: {4} rendered",
                SkullIcon.Yaw, SkullIcon.Pitch, SkullIcon.Fill, SkullIcon.Flames, rendered));
        }

        // Distance from each palm to the nearest surface of the handlebar meshes (front wheel left out).
        private static string BarGaps(MotorcycleController bike, RiderPose pose)
        {
            if (bike.SteerPart == null || pose == null)
            {
                return "bar gap n/a";
            }

            // tris is a flat list in which every three consecutive world-space points form one
            // triangle. Gap reads the list, and the mesh loop below fills it before Gap is first
            // called.
            List<Vector3> tris = new List<Vector3>();

            string Gap(Transform palm)
            {
                if (palm == null || tris.Count == 0)
                {
                    return "n/a";
                }
                // Every triangle is searched by brute force. Squared distances are compared, and
                // the square root is taken only once for the winner. Both the distance and the
                // offset are in centimetres, so a palm 0.02 m from the bar prints 2.0.
                float best = float.MaxValue;
                Vector3 nearest = palm.position;
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 onTri = ClosestOnTriangle(palm.position, tris[i], tris[i + 1], tris[i + 2]);
                    float sq = (onTri - palm.position).sqrMagnitude;
                    if (sq < best)
                    {
                        best = sq;
                        nearest = onTri;
                    }
                }
                Transform frame = bike.BikeFrame != null ? bike.BikeFrame : bike.transform;
                // The offset to the nearest point is expressed in the bike frame's axes, or in the
                // bike root's axes when there is no frame. That gives side, up and forward signs
                // that hold however the bike is turned.
                Vector3 local = frame.InverseTransformVector(nearest - palm.position) * 100f;
                return string.Format("{0:0.0} (surface at side {1:+0.0;-0.0} up {2:+0.0;-0.0} fwd {3:+0.0;-0.0})",
                    Mathf.Sqrt(best) * 100f, local.x, local.y, local.z);
            }

            foreach (MeshFilter filter in bike.SteerPart.GetComponentsInChildren<MeshFilter>())
            {
                // Meshes under the front wheel are left out, so a tyre near the grips cannot count
                // as bar. Unreadable meshes are skipped because their vertices cannot be read.
                if (bike.m_wheelFront != null && filter.transform.IsChildOf(bike.m_wheelFront))
                {
                    continue;
                }
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable)
                {
                    continue;
                }
                Vector3[] verts = mesh.vertices;
                int[] indices = mesh.triangles;
                Matrix4x4 toWorld = filter.transform.localToWorldMatrix;
                foreach (int index in indices)
                {
                    // mesh.triangles lists indices in threes across all submeshes, so each index
                    // adds one world-space corner in order.
                    tris.Add(toWorld.MultiplyPoint3x4(verts[index]));
                }
            }
            return "knuckle to bar surface cm: L " + Gap(pose.LeftPalm) + " R " + Gap(pose.RightPalm);
        }

        /// <summary>
        /// The method tests the regions of the triangle in turn: the corners a, b and c, then the
        /// edges ab, ac and bc, and falls back to the interior through barycentric weights. For
        /// example, with a=(0,0,0), b=(1,0,0), c=(0,0,1) and p=(0.2,1,0.2), every region test
        /// fails, va, vb and vc come to 0.6, 0.2 and 0.2, and the result is (0.2,0,0.2).
        /// </summary>
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            // When p lies behind a along both edges, corner a is the nearest point. For example,
            // p=(-1,0,-1) gives d1=d2=-1.
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                return b;
            }

            float vc = d1 * d4 - d3 * d2;
            // vc ≤ 0 with p between a and b along ab puts p in the ab edge region, and d1/(d1-d3)
            // is its fraction along that edge.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                return a + ab * (d1 / (d1 - d3));
            }

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                return c;
            }

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                return a + ac * (d2 / (d2 - d6));
            }

            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            }

            // In the interior region, vb and vc over the sum of va, vb and vc are the weights of b
            // and c.
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // The saddlebags: two slots, found by looking at them, open on E only while nobody rides,
        // and their contents survive the bike being broken.
        private IEnumerator CheckStorage(string key, List<string> log, List<string> errors)
        {
            // CheckStorage clears old bikes and leftover wreck bags around the spawn point first,
            // so the later count sees only bags from this bike.
            BikeDefinition def = BikeDefinition.Find(key);
            Player player = Player.m_localPlayer;
            if (def == null || def.Prefab == null || player == null)
            {
                errors.Add("storage: no bike '" + key + "'");
                yield break;
            }

            ClearBikes(m_spawnAt, 25f);
            ClearWreckBags(m_spawnAt, 20f);
            yield return new WaitForSeconds(0.5f);

            MotorcycleController bike = Object.Instantiate(def.Prefab, m_spawnAt, Quaternion.LookRotation(Vector3.right)).GetComponent<MotorcycleController>();
            yield return new WaitForSeconds(0.8f);
            Container bags = bike.Storage;
            // Without saddlebags none of the later steps can run, so the spawned bike is removed
            // before the method stops.
            if (bags == null)
            {
                errors.Add("storage: no saddlebags");
                bike.Remove();
                yield break;
            }

            Inventory inv = bags.GetInventory();
            log.Add(string.Format("storage: {0} saddlebags {1}x{2}, raycasts hit triggers: {3}",
                def.DisplayName, inv.GetWidth(), inv.GetHeight(), Physics.queriesHitTriggers));
            // Only the slot count is checked, so a 2×1 and a 1×2 layout both pass.
            if (inv.GetWidth() * inv.GetHeight() != 2)
            {
                errors.Add("storage: not two slots");
            }

            // The second box collider on the bag object is taken as the right-hand bag. The eye
            // point sits 1.6 m to the bike's right and 0.4 m up. RaycastAll returns hits in no set
            // order, so they are sorted, and the nearest hit's Hoverable must be the Container.
            Vector3 bagCentre = bike.m_bags.GetComponents<BoxCollider>()[1].bounds.center;
            Vector3 eye = bagCentre + bike.transform.right * 1.6f + Vector3.up * 0.4f;
            int mask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
                "character", "character_net", "terrain", "vehicle", "character_ghost");
            RaycastHit[] hits = Physics.RaycastAll(eye, (bagCentre - eye).normalized, 4f, mask)
                .OrderBy(h => h.distance)
                .ToArray();
            string hitName = hits.Length != 0 ? hits[0].collider.gameObject.name : "nothing";
            Hoverable hover = hits.Length != 0 ? hits[0].collider.GetComponent<Hoverable>() : null;
            log.Add("storage: looking at the right bag hits " + hitName + "; hover text: "
                + (hover != null ? hover.GetHoverText().Replace("\n", " | ") : "-"));
            if (!(hover is Container))
            {
                errors.Add("storage: looking at the bag does not find the saddlebags");
            }

            PlacePlayer(player, bike.transform.position + bike.transform.right * 1.4f, Quaternion.LookRotation(-bike.transform.right));
            yield return null;
            // The plain E path, with the alternate flag false, must open the container view. The
            // view is then hidden so the ridden check starts closed.
            bags.Interact(player, false, false);
            yield return new WaitForSeconds(0.6f);
            bool opened = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();
            log.Add(string.Format("storage: E on the bags: open {0}", opened));
            if (!opened)
            {
                errors.Add("storage: E did not open the saddlebags");
            }
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
            yield return new WaitForSeconds(0.5f);

            yield return Mount(bike, player);
            // With the player mounted, the same E must not open the bags.
            bags.Interact(player, false, false);
            yield return new WaitForSeconds(0.5f);
            bool openedRidden = InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();
            log.Add(string.Format("storage: bags while ridden: open {0}", openedRidden));
            if (openedRidden)
            {
                errors.Add("storage: the bags opened under a rider");
            }
            if (InventoryGui.instance != null)
            {
                InventoryGui.instance.Hide();
            }
            yield return Dismount(player);

            // Seven wood go into the bags before the bike is broken. After 1.5 s, every wreck bag
            // within 15 m is summed, so the wood may be split across bags as long as the total is
            // exactly 7.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
            Vector3 at = bike.transform.position;
            bike.GetComponent<WearNTear>().Remove(false);
            yield return new WaitForSeconds(1.5f);
            var wrecks = WreckBags(at, 15f);
            int wood = wrecks.Item3.Sum(bag => CountItems(bag.GetInventory(), "Wood"));
            log.Add(string.Format("storage: broken with 7 wood in the bags: {0} wreck bag(s), {1} wood in them", wrecks.Item1, wood));
            if (wood != 7)
            {
                errors.Add("storage: the saddlebags' contents were lost");
            }

            // Wreck bags and drops are cleared so that later checks start from an empty spawn
            // area.
            ClearWreckBags(m_spawnAt, 20f);
            ClearDrops(m_spawnAt, 15f);
        }
    }
}
