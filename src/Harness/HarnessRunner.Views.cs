/*
 * Captures test pictures and measurements of a bike and of named effect prefabs, and writes the
 * run's result file. ShootEffects is a coroutine: for each effect it spawns the prefab at
 * m_spawnAt, forces its particle systems to play, and takes an early and a late shot from one
 * fixed camera pose. The bike views place the camera with ViewPose, using a seat point and the
 * size from BikeSize, while AddMarkers and RemoveMarkers show and then clear coloured spheres on
 * the handling points. WriteProfile writes a text height map of the bike's readable meshes, and
 * WriteDone writes the JSON summary with the pictures, errors and log gathered along the way. Fmt
 * and TryParseStage use the same invariant, space-separated number format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MotorMod.Harness
{
    public partial class HarnessRunner : MonoBehaviour
    {
        /// <summary>
        /// View names used when a request names none; every entry is a case that ViewPose accepts.
        /// </summary>
        private static readonly string[] DefaultViews = { "right", "left", "front34", "rear34", "top", "front" };

        /// <summary>
        /// Spheres made by AddMarkers; RemoveMarkers destroys them along with their materials.
        /// </summary>
        private readonly List<GameObject> m_markers = new List<GameObject>();
        private string m_stageBiome = "";

        /// <summary>
        /// Built once for the type, so the reflection lookup runs a single time.
        /// </summary>
        private static readonly FieldInfoCache s_cache = new FieldInfoCache();

        private IEnumerator ShootEffects(HarnessRequest req, List<string> pics, List<string> errors, List<string> log)
        {
            // All effects spawn 0.2 m above the spawn point, one after another, so each is
            // destroyed before the next appears.
            Vector3 at = m_spawnAt + Vector3.up * 0.2f;
            try
            {
                // A frame with no effect in it, for comparison. A failure here is swallowed and
                // adds nothing to errors.
                HarnessCamera.Shoot(Path.Combine(HarnessMode.Dir, "fx__background.png"), at + new Vector3(2.2f, 1.1f, 2.2f), at + Vector3.up * 0.5f, req.width, req.height, 45f);
            }
            catch { }
            foreach (string name in req.fx)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null)
                {
                    // A missing prefab is recorded, and the loop moves on to the next name.
                    errors.Add("fx " + name + ": no such prefab");
                    continue;
                }

                GameObject fx = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                int systems = 0;
                // Inactive children are included, so systems that start disabled are also forced
                // to play.
                foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.ShapeModule shape = ps.shape;
                    if (shape.enabled && (shape.shapeType == ParticleSystemShapeType.MeshRenderer && shape.meshRenderer == null || shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer && shape.skinnedMeshRenderer == null || shape.shapeType == ParticleSystemShapeType.Mesh && shape.mesh == null))
                    {
                        // A mesh source without its mesh: emit from a point instead.
                        shape.shapeType = ParticleSystemShapeType.Sphere;
                        // 0.35 m radius around the effect's origin.
                        shape.radius = 0.35f;
                    }

                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true; // So it is still going at capture time.
                    ps.Play();
                    ++systems;
                }
                Vector3 camPos = at + new Vector3(2.2f, 1.1f, 2.2f);
                Vector3 look = at + Vector3.up * 0.5f;

                // One shot near the effect's birth, the other once it is established. An effect can be all over by the time we look.
                yield return new WaitForSeconds(Mathf.Max(0.05f, req.fxEarly));
                string early = Path.Combine(HarnessMode.Dir, "fx_" + name + "_early.png");
                string late = Path.Combine(HarnessMode.Dir, "fx_" + name + ".png");
                // A failed shot adds an error and leaves that path out of pics, but the effect's
                // other shot is still tried.
                try { HarnessCamera.Shoot(early, camPos, look, req.width, req.height, 45f); pics.Add(early); } catch (Exception e) { errors.Add("fx " + name + ": " + e.Message); }
                yield return new WaitForSeconds(Mathf.Max(0f, 1.6f - req.fxEarly));
                try { HarnessCamera.Shoot(late, camPos, look, req.width, req.height, 45f); pics.Add(late); } catch (Exception e) { errors.Add("fx " + name + ": " + e.Message); }

                log.Add($"fx {name}: {systems} particle systems, lights {fx.GetComponentsInChildren<Light>(true).Length}");
                ZNetView netView = fx.GetComponent<ZNetView>();
                // A networked instance is destroyed through ZNetScene after this client claims it.
                // Anything else is destroyed with Unity directly.
                if (netView != null && netView.IsValid())
                {
                    netView.ClaimOwnership();
                    ZNetScene.instance.Destroy(fx);
                }
                else
                {
                    UnityEngine.Object.Destroy(fx);
                }
                // A short pause so the destroyed effect is gone before the next one spawns.
                yield return new WaitForSeconds(0.3f);
            }
        }

        private static void PlacePlayer(Player p, Vector3 pos, Quaternion rot)
        {
            // The transform and the rigidbody are both moved, and the velocity is cleared, so
            // physics does not carry the player away from the new pose. SyncTransforms makes
            // physics queries see the move at once.
            Rigidbody rb = p.GetComponent<Rigidbody>();
            p.transform.SetPositionAndRotation(pos, rot);
            if (rb)
            {
                rb.position = pos;
                rb.rotation = rot;
                rb.linearVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
        }

        private static float BikeSize(MotorcycleController bike)
        {
            // Only mesh and skinned renderers count, taken from the visual child if there is one,
            // otherwise from the whole bike.
            Renderer[] renderers = (bike.m_visual ? bike.m_visual : bike.transform).GetComponentsInChildren<Renderer>().Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            if (renderers.Length == 0)
            {
                // With no renderers a fixed 3 m is used.
                return 3f;
            }

            Bounds b = renderers[0].bounds;
            foreach (Renderer r in renderers)
            {
                b.Encapsulate(r.bounds);
            }
            // The larger horizontal extent, never under 2.5 m. For example, bounds of 2.1 by 0.9
            // give 2.5, and 3.2 by 0.9 give 3.2.
            return Mathf.Max(b.size.x, b.size.z, 2.5f);
        }

        private static bool ViewPose(string view, MotorcycleController bike, Vector3 seat, float size, out Vector3 pos, out Vector3 look)
        {
            Vector3 f = bike.transform.forward;
            Vector3 r = bike.transform.right;
            Vector3 u = Vector3.up;
            // Camera distance grows with the bike. Size 2.5 gives d = 2.5 * 1.05 + 0.6 = 3.225 m.
            float d = size * 1.05f + 0.6f;
            look = seat + u * 0.1f;
            // The out values are set before the switch, so an unknown view returns false with pos
            // at the seat.
            pos = seat;
            switch (view)
            {
                case "right":
                    pos = seat + r * d + u * 0.45f;
                    return true;
                case "left":
                    pos = seat - r * d + u * 0.45f;
                    return true;
                case "front34":
                    pos = seat + (f + r).normalized * d + u * 0.9f;
                    return true;
                case "front34l":
                    pos = seat + (f - r).normalized * d + u * 0.9f;
                    return true;
                case "rear34":
                    pos = seat + (-f * 0.75f - r * 0.65f).normalized * d + u * 1.8f;
                    return true;
                case "front":
                    pos = seat + f * d + u * 0.6f;
                    return true;
                case "rear":
                    pos = seat - f * d + u * 0.8f;
                    return true;
                case "top":
                    // The camera sits 1.7 d above the seat. The 1 cm forward nudge keeps the view
                    // direction from being exactly vertical.
                    pos = seat + u * (d * 1.7f) + f * 0.01f;
                    look = seat;
                    return true;
                case "hands":
                    pos = seat + (f * 0.9f + r * 0.4f).normalized * (d * 0.55f) + u * 1.0f;
                    look = seat + f * 0.5f + u * 0.5f;
                    return true;
                case "feet":
                    pos = seat + r * (d * 0.6f) - u * 0.1f;
                    look = seat - u * 0.5f;
                    return true;
                case "bags":
                {
                    Transform bag = bike.m_bags ? bike.m_bags.Find("BagRight") : null;
                    // Without a bag transform the target falls back to 1 m behind the seat.
                    Vector3 b = bag ? bag.position : seat - f * 1.0f;
                    pos = b + (r * 0.9f - f * 0.9f).normalized * 1.6f + u * 0.5f;
                    look = b;
                    return true;
                }
                case "bagsleft":
                {
                    Transform bag = bike.m_bags ? bike.m_bags.Find("BagLeft") : null;
                    Vector3 b = bag ? bag.position : seat - f * 1.0f;
                    pos = b + (-r * 0.9f - f * 0.6f).normalized * 1.6f + u * 0.5f;
                    look = b;
                    return true;
                }
                case "riderhead":
                case "riderheadside":
                case "riderheadback":
                {
                    Player p = Player.m_localPlayer;
                    // Without a local player the head is taken as 0.8 m above the seat.
                    Vector3 head = p ? p.GetHeadPoint() : seat + u * 0.8f;
                    // The direction is front-right for "riderhead", straight right for
                    // "riderheadside", and rear-right for "riderheadback". The camera then sits
                    // 1.1 m from the head along it.
                    Vector3 dir = view == "riderhead" ? f * 0.85f + r * 0.5f : view == "riderheadside" ? r : -f * 0.8f + r * 0.6f;
                    pos = head + dir.normalized * 1.1f + u * 0.12f;
                    look = head;
                    return true;
                }
                default:
                    return false;
            }
        }

        // A top-down height map of the visual meshes, root space (x sideways, z forward): the highest point in each 5 cm cell, in cm.
        private static void WriteProfile(BikeDefinition def, MotorcycleController bike)
        {
            Transform root = bike.transform;
            const float cell = 0.05f;
            Dictionary<(int, int), float> peak = new Dictionary<(int, int), float>();
            foreach (MeshFilter mf in (bike.m_visual ? bike.m_visual : root).GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = mf.sharedMesh;
                // Meshes whose vertices can't be read on the CPU are skipped, and if every mesh is
                // skipped the method throws.
                if (mesh == null || !mesh.isReadable)
                {
                    continue;
                }
                Vector3[] verts = mesh.vertices;
                // Maps each mesh's local vertices into the bike root's space, so the grid follows
                // the bike and not the world.
                Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                foreach (Vector3 v0 in verts)
                {
                    Vector3 v = toRoot.MultiplyPoint3x4(v0);
                    (int, int) key = (Mathf.RoundToInt(v.x / cell), Mathf.RoundToInt(v.z / cell));
                    if (!peak.TryGetValue(key, out float y) || v.y > y)
                    {
                        peak[key] = v.y;
                    }
                }
            }
            if (peak.Count == 0)
            {
                throw new Exception("no readable mesh");
            }

            // The grid covers the full span of occupied cells, and empty cells inside it print as
            // dots.
            int x0 = peak.Keys.Min(k => k.Item1), x1 = peak.Keys.Max(k => k.Item1), z0 = peak.Keys.Min(k => k.Item2), z1 = peak.Keys.Max(k => k.Item2);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine($"# {def.Key}: highest mesh point per {cell * 100f:0} cm cell, bike space; rows = z (forward, top row is the front), columns = x (left to right); values in cm, '.' = nothing");
            sb.Append("z\\x ");
            for (int x = x0; x <= x1; ++x)
            {
                sb.Append($"{x * cell * 100f,5:0}");
            }
            sb.AppendLine();
            // Rows run from the largest z down, so the front of the bike is the first row printed.
            for (int z = z1; z >= z0; --z)
            {
                sb.Append($"{z * cell * 100f,5:0}");
                for (int x = x0; x <= x1; ++x)
                {
                    sb.Append(peak.TryGetValue((x, z), out float y) ? $"{y * 100f,5:0}" : "    .");
                }
                sb.AppendLine();
            }

            // The handling points as numbers, in the same space.
            Vector3 seat = root.InverseTransformPoint(bike.m_seatMarker ? bike.m_seatMarker.position : root.position);
            // A missing marker prints as 0,0,0. A missing seat marker uses the root, which is also
            // 0,0,0 in this space.
            Vector3 gripL = bike.m_gripLeft ? root.InverseTransformPoint(bike.m_gripLeft.position) : Vector3.zero;
            Vector3 gripR = bike.m_gripRight ? root.InverseTransformPoint(bike.m_gripRight.position) : Vector3.zero;
            Vector3 footL = bike.m_footLeft ? root.InverseTransformPoint(bike.m_footLeft.position) : Vector3.zero;
            sb.AppendLine($"# markers (x,y,z cm): seat ({seat.x * 100f:0},{seat.y * 100f:0},{seat.z * 100f:0}) gripL ({gripL.x * 100f:0},{gripL.y * 100f:0},{gripL.z * 100f:0}) gripR ({gripR.x * 100f:0},{gripR.y * 100f:0},{gripR.z * 100f:0}) footL ({footL.x * 100f:0},{footL.y * 100f:0},{footL.z * 100f:0})");
            // Overwrites any earlier profile for the same bike key.
            File.WriteAllText(Path.Combine(HarnessMode.Dir, def.Key + "_profile.txt"), sb.ToString());
        }

        private void AddMarkers(MotorcycleController bike)
        {
            // Set by the loop below before any call to Ball, which reads it when run, so the
            // search has to stay ahead of the calls.
            Material baseMat = null;
            void Ball(Transform t, Color c, float s)
            {
                if (!t)
                {
                    return;
                }
                GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is removed so the sphere can't push or block anything near the
                // bike.
                Collider collider = ball.GetComponent<Collider>();
                if (collider)
                {
                    UnityEngine.Object.Destroy(collider);
                }
                ball.transform.position = t.position;
                ball.transform.localScale = Vector3.one * s;
                MeshRenderer mr = ball.GetComponent<MeshRenderer>();
                if (baseMat)
                {
                    // Each ball gets its own copy of the bike's material, so changing the colour
                    // never changes the bike.
                    Material mat = new Material(baseMat);
                    mat.color = c;
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.SetColor("_EmissionColor", c);
                    }
                    mr.sharedMaterial = mat;
                }
                else
                {
                    // With no bike material the default one is used. Setting .material gives the
                    // renderer its own instance.
                    mr.material.color = c;
                }
                m_markers.Add(ball);
            }

            foreach (Renderer r in bike.GetComponentsInChildren<Renderer>())
            {
                if (r.sharedMaterial)
                {
                    baseMat = r.sharedMaterial;
                    break;
                }
            }
            Ball(bike.m_seatMarker, Color.red, 0.12f);
            Ball(bike.m_gripLeft, Color.green, 0.08f);
            Ball(bike.m_gripRight, Color.green, 0.08f);
            Ball(bike.m_footLeft, Color.blue, 0.08f);
            Ball(bike.m_footRight, Color.blue, 0.08f);
            Ball(bike.m_headlight, Color.yellow, 0.08f);
        }

        private void RemoveMarkers()
        {
            foreach (GameObject m in m_markers)
            {
                // Balls already destroyed elsewhere are skipped.
                if (m)
                {
                    // Each ball's material is its own copy, made in Ball.
                    UnityEngine.Object.Destroy(m.GetComponent<MeshRenderer>().sharedMaterial);
                    UnityEngine.Object.Destroy(m);
                }
            }
            // Once cleared, a second call has nothing left to remove.
            m_markers.Clear();
        }

        private void WriteDone(bool ok, float seconds, List<string> pics, List<string> errors, List<string> log)
        {
            HarnessDone done = new HarnessDone
            {
                ok = ok,
                seconds = seconds,
                stage = m_haveStage ? Fmt(m_stage) : "",
                pictures = pics.ToArray(),
                errors = errors.ToArray(),
                log = log.ToArray()
            };

            // Pretty-printed JSON with a trailing newline.
            File.WriteAllText(DonePath, JsonUtility.ToJson(done, true) + "\n");
            MotorModPlugin.Log.LogInfo($"Harness done: ok={ok} pictures={pics.Count} errors={errors.Count} in {seconds:0.0} s");
            foreach (string e in errors)
            {
                MotorModPlugin.Log.LogWarning("Harness: " + e);
            }
        }

        /// <summary>
        /// Invariant culture, two decimals, separated by spaces. For example, (1.234, 5, -0.5)
        /// becomes "1.23 5.00 -0.50".
        /// </summary>
        private static string Fmt(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1:0.00} {2:0.00}", v.x, v.y, v.z);

        /// <summary>
        /// Looks up the item prefab by its prefab name and returns the display name token from its
        /// shared data.
        /// </summary>
        internal static string ItemName(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        // Per metre covered; nothing at all for one metre or less.
        internal static float BurnPerMetre(float burnt, float metres) => metres > 1f ? burnt / metres : 0f;

        private static bool TryParseStage(string s, out Vector3 v)
        {
            v = Vector3.zero;
            // Spaces, tabs and newlines all separate the numbers, and runs of them count as one.
            string[] t = s.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Fewer than three numbers fails. Any tokens after the third are ignored.
            if (t.Length < 3)
            {
                return false;
            }
            // On a false return, v may already hold the parts read before the bad token. For
            // example, "1.5 2 -3" gives (1.5, 2, -3).
            if (!float.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.x))
            {
                return false;
            }
            if (!float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.y))
            {
                return false;
            }
            return float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v.z);
        }

        // A screenshot with the UI on it.
        private static string Snapshot(BikeDefinition def, List<string> pics, string name)
        {
            string path = Path.Combine(HarnessMode.Dir, def.Key + "_ui_" + name + ".png");
            // Removing the old file first means a file found at this path later is the new
            // capture. The path is added to pics at once, even though Unity writes the file only
            // after the frame renders.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            ScreenCapture.CaptureScreenshot(path);
            pics.Add(path);
            return path;
        }

        // Generated ground at the point lies more than depth below the level.
        private static bool AcceptsFloor(WorldGenerator world, float level, float x, float z, float depth)
        {
            // Strictly lower. With level 30 and depth 2, a height of 27 passes and a height of 28
            // does not.
            return world.GetHeight(x, z) < level - depth;
        }

        private class FieldInfoCache
        {
            /// <summary>
            /// The private m_mouseCapture field on GameCamera, looked up by name through Harmony.
            /// </summary>
            public readonly FieldInfo MouseCapture = AccessTools.Field(typeof(GameCamera), "m_mouseCapture");
        }

        /// <summary>
        /// Four (x, z) pairs, with z growing from 8 to 14 and x switching sides.
        /// </summary>
        private static readonly Vector2[] s_targetSpots = { new Vector2(-1.3f, 8f), new Vector2(2.2f, 9.5f), new Vector2(-4.5f, 12f), new Vector2(1.3f, 14f) };
    }
}
