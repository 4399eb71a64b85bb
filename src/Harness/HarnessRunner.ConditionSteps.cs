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
        // Holds the bike's forced inputs for that many seconds, or until the bike is gone, then
        // notes how deep it sits and how fast it goes.
        private static IEnumerator Drive(MotorcycleController bike, string label, float seconds, float throttle, bool boost, bool wheelie, List<string> notes)
        {
            float start = Time.time;
            while (bike != null && Time.time - start < seconds)
            {
                bike.m_forceThrottle = throttle;
                bike.m_forceBoost = boost;
                bike.m_forceWheelie = wheelie ? 1 : 0;
                yield return null;
            }
            notes.Add(bike != null
                ? string.Format("{0}: depth {1:0.00} m at {2:0.0} m/s", label, bike.SinkDepth, bike.Speed)
                : label + ": the bike is gone");
        }

        // The colour factor BikeCondition put on the paint, read back from the renderers' property
        // blocks: 1 fresh (no block), 0.72 worn, 0.45 wrecked.
        private static float Tint(MotorcycleController bike)
        {
            int color = Shader.PropertyToID("_Color");
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Transform visual = bike.m_visual != null ? bike.m_visual : bike.transform;
            foreach (MeshRenderer r in visual.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || !mats[i].HasProperty(color)) continue;
                    // Parts BikeCondition leaves alone (bags, lamp) have no block; the paint has one.
                    r.GetPropertyBlock(block, i);
                    if (block.isEmpty) continue;
                    float paint = mats[i].GetColor(color).maxColorComponent;
                    return paint > 0f ? block.GetColor(color).maxColorComponent / paint : 1f;
                }
            }
            return 1f;
        }

        // A shot of the bike for one condition stage.
        private static void ShootStage(BikeDefinition def, MotorcycleController bike, List<string> pics, List<string> errors, string stage)
        {
            string path = Path.Combine(HarnessMode.Dir, def.Key + "_condition_" + stage + ".png");
            Vector3 at = bike.transform.position + Vector3.up * 0.6f;
            try { HarnessCamera.Shoot(path, at - bike.transform.right * 3.5f + Vector3.up * 1.2f, at, 1280, 800, 45f); pics.Add(path); }
            catch (Exception e) { errors.Add("condition " + stage + ": " + e.Message); }
        }

        // Takes exactly that much health off and waits out BikeCondition's 0.2 s poll.
        private static IEnumerator DamageBy(WearNTear wear, float amount)
        {
            wear.ApplyDamage(amount);
            yield return new WaitForSeconds(0.3f);
        }

        // Smoke bursts of the switch effect standing near the bike; its own EngineSmoke is part of
        // the bike and not counted.
        private static int SmokeBursts(MotorcycleController bike)
        {
            return UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)
                .Where(ps => ps != null && !ps.transform.IsChildOf(bike.transform)
                    && ps.transform.root.name.StartsWith("vfx_Damaged_Karve")
                    && Vector3.Distance(ps.transform.position, bike.transform.position) < 5f)
                .Select(ps => ps.transform.root).Distinct().Count();
        }

        // Back on the bike after stepping off.
        private IEnumerator Remount(Player player, MotorcycleController bike, List<string> errors)
        {
            yield return Mount(bike, player);
            if (player.GetDoodadController() as MotorcycleController != bike)
                errors.Add("could not get back on the bike");
        }
    }
}
