using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace MotorMod
{
    // The game's own parts, taken rather than built: the wreck bag is the game's cargo crate
    // reshaped, and a hit on a bike uses the game's own hit, break and crash effects.
    internal static class BikeVanillaParts
    {
        // The bag a wrecked bike drops.
        public static GameObject WreckBag;
        public const string WreckBagName = "MotorModSaddlebag";

        private static bool s_done;

        // Runs once, from whichever hook comes first; true means the scene has started.
        public static void Register()
        {
            // Both events lead to Finish; whichever fires first does the work, and the later call
            // is ignored.
            PrefabManager.OnVanillaPrefabsAvailable += () => Finish(false);
            PrefabManager.OnPrefabsRegistered += () => Finish(true);
        }

        private static void Finish(bool sceneStarted)
        {
            if (s_done) return;
            // Set before any step runs, so a throw below can't cause a second attempt.
            s_done = true;

            // Each step is independent: a throw logs, and the rest is attempted regardless.
            try { MakeWreckBag(); }
            catch (System.Exception e) { MotorModPlugin.Log.LogError($"wreck saddlebag: {e}"); }

            if (!sceneStarted)
            {
                // Only when the vanilla prefabs arrive before the scene has started.
                try { FlamingSkulls.Create(); }
                catch (System.Exception e) { MotorModPlugin.Log.LogError($"flaming skulls: {e}"); }
            }

            // Only a bag built here is registered by hand; the crate fallback keeps the game's own
            // name and is left alone.
            if (sceneStarted && WreckBag != null && WreckBag.name == WreckBagName)
                PrefabManager.Instance.RegisterToZNetScene(WreckBag);

            // Either may be null; their noises and background are then left unchanged.
            WearNTear iron = PrefabManager.Instance.GetPrefab("iron_grate")?.GetComponent<WearNTear>();
            Container chest = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();

            EffectList hitEffect = Effects("vfx_HitSparks", "sfx_metalbars_hit");
            EffectList switchEffect = Effects("vfx_Damaged_Karve", "sfx_metalbars_break");
            // Built once and shared by every bike definition below.
            EffectList destroyedEffect = Effects("vfx_Damaged_Karve", "vfx_HitSparks", "sfx_metalbars_break");

            // A crash: the game's dynamite blast where a bike goes down.
            MotorModPlugin.CrashBreakEffect = Effects("fx_dynamite_explosion", "sfx_bombdynamite_explosion");

            foreach (BikeDefinition d in BikeDefinition.All)
            {
                // Definitions with no prefab are skipped; nothing is created for them.
                if (d.Prefab == null) continue;
                WearNTear wear = d.Prefab.GetComponent<WearNTear>();
                if (wear != null)
                {
                    wear.m_hitEffect = hitEffect;
                    wear.m_switchEffect = switchEffect;
                    wear.m_destroyedEffect = destroyedEffect;
                    if (iron != null) { wear.m_hitNoise = iron.m_hitNoise; wear.m_destroyNoise = iron.m_destroyNoise; }
                }
                MotorcycleController bike = d.Prefab.GetComponent<MotorcycleController>();
                Container bag = bike != null && bike.m_bags != null ? bike.m_bags.GetComponent<Container>() : null;
                if (bag != null)
                {
                    // May be null if the bag couldn't be built or cloned.
                    bag.m_destroyedLootPrefab = WreckBag;
                    // The wooden chest's inventory background.
                    if (chest != null) bag.m_bkg = chest.m_bkg;
                }
            }

            MotorModPlugin.Log.LogInfo(
                $"Bikes finished with the game's parts: wreck bag {(WreckBag != null ? "ok" : "MISSING")}, " +
                $"iron noise {(iron != null ? "ok" : "MISSING")}, chest background {(chest != null ? "ok" : "MISSING")}, " +
                $"hit/step/destroyed effects {hitEffect.m_effectPrefabs.Length}/{switchEffect.m_effectPrefabs.Length}/{destroyedEffect.m_effectPrefabs.Length}, " +
                $"crash effect {MotorModPlugin.CrashBreakEffect.m_effectPrefabs.Length}");
        }

        // An effect list of the game's own prefabs; missing ones are skipped.
        private static EffectList Effects(params string[] names)
        {
            List<EffectList.EffectData> all = new List<EffectList.EffectData>();
            foreach (string name in names)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab == null) { MotorModPlugin.Log.LogWarning($"effect {name} not found"); continue; }
                all.Add(new EffectList.EffectData { m_prefab = prefab });
            }
            // Never null; an all-missing list gives an empty array.
            return new EffectList { m_effectPrefabs = all.ToArray() };
        }

        // The wreck's bag: the game's CargoCrate cloned, emptied of its own model and
        // refitted with the saddlebag model and a matching collider.
        private static void MakeWreckBag()
        {
            GameObject saddlebag = MotorModPlugin.SaddlebagPrefab;
            if (saddlebag == null)
            {
                MotorModPlugin.Log.LogWarning("No saddlebag model: wrecks drop the game's cargo crate");
                // Without the model the plain crate drops, unchanged and under its own name.
                WreckBag = PrefabManager.Instance.GetPrefab("CargoCrate");
                return;
            }

            GameObject bag = PrefabManager.Instance.CreateClonedPrefab(WreckBagName, "CargoCrate");
            // A failed clone leaves WreckBag null.
            if (bag == null) return;

            // Nothing of the crate's child tree rides along.
            List<GameObject> children = new List<GameObject>();
            foreach (Transform child in bag.transform) children.Add(child.gameObject);
            // Collected first, then destroyed, so the loop never alters the child list it walks.
            foreach (GameObject child in children) Object.DestroyImmediate(child);
            LODGroup inheritedLod = bag.GetComponent<LODGroup>();
            // Removed because the children it pointed at are gone.
            if (inheritedLod != null) Object.DestroyImmediate(inheritedLod);
            const float size = 1.1f;
            // The collider and the model are both scaled by 1.1 from the saddlebag's size.
            Vector3 outer = BikePrefabSetup.BagSize * size;

            GameObject model = Object.Instantiate(saddlebag, bag.transform, false);
            model.name = "Bag";
            model.transform.localScale = Vector3.one * size;
            // The model's own centre offset, so it sits inside the collider on the ground.
            Vector3 c = BikePrefabSetup.BagBounds.center * size;
            // Recentres the model horizontally and lifts it so its centre sits at half the
            // collider's height, bottoms level on the ground.
            model.transform.localPosition = new Vector3(-c.x, outer.y / 2f - c.y, -c.z);
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = bag.layer;

            GameObject coll = new GameObject("collider") { layer = bag.layer };
            coll.transform.SetParent(bag.transform, false);
            BoxCollider box = coll.AddComponent<BoxCollider>();
            box.size = outer;
            box.center = new Vector3(0f, outer.y / 2f, 0f);

            // GetComponent is not null-checked; the clone is taken to carry the crate's Container.
            Container container = bag.GetComponent<Container>();
            container.m_name = "Saddlebag";
            container.m_width = 2;
            // Two slots in one row.
            container.m_height = 1;

            Floating floating = bag.GetComponent<Floating>();
            // Raises the waterline offset by 0.12 over the crate's.
            if (floating != null) floating.m_waterLevelOffset += 0.12f;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(bag, false));
            WreckBag = bag;
        }
    }
}
