using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MotorMod
{
    // The motorcycle's fire trail: campfire flames under each wheel while the engine runs,
    // and fire damage to creatures that stand in the marks it leaves behind.
    public class BikeTrail : MonoBehaviour
    {
        // "fire", "fire_blue" or "fire_green".
        public string m_kind = "fire";

        /// <summary>
        /// Both are read once in Awake; Update does nothing while either is missing or the net view
        /// is invalid.
        /// </summary>
        private MotorcycleController m_bike;
        private ZNetView m_nview;
        /// <summary>
        /// Holds every particle system copied for both wheels, children included, so one loop
        /// drives them all.
        /// </summary>
        private readonly List<ParticleSystem> m_emitters = new List<ParticleSystem>();
        private bool m_built;

        // The base emission per distance travelled.
        private const float BaseDensity = 10f;

        // A point light at the rear wheel for the coloured trails.
        private Light m_glow;

        // Brightness at full strength while the trail is lit.
        private const float GlowPeak = 1.4f;

        // Where the rear wheel dropped a burning mark, and when.
        private struct Mark { public Vector3 pos; public float time; }

        private readonly List<Mark> m_marks = new List<Mark>();
        /// <summary>
        /// Starts far from any real position, so the first mark on a lit trail is always dropped.
        /// </summary>
        private Vector3 m_lastMark = new Vector3(float.MaxValue, 0f, 0f);
        /// <summary>
        /// Last burn time per creature instance id, so a creature takes fire damage at most once a
        /// second.
        /// </summary>
        private readonly Dictionary<int, float> m_lastHit = new Dictionary<int, float>();

        // How long a dropped mark keeps burning.
        private const float MarkLifetime = 2.5f;

        // Half width of the burning strip.
        private const float TrailHalfWidth = 1.1f;

        // When we next look for creatures in the trail.
        private float m_nextScan;

        private void Awake()
        {
            this.m_bike = this.GetComponent<MotorcycleController>();
            this.m_nview = this.GetComponent<ZNetView>();
        }

        // One effect prefab: from the scene when it holds it, otherwise from the cache.
        internal static GameObject Effect(string name)
        {
            // The scene prefab wins; the cache is only asked when the scene is missing or lacks
            // the name.
            GameObject fromScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return fromScene != null ? fromScene : PrefabManager.Cache.GetPrefab<GameObject>(name);
        }

        private void Update()
        {
            if (this.m_bike == null || this.m_nview == null || !this.m_nview.IsValid()) return;

            // Built once the scene's prefabs are available.
            if (!this.m_built && ZNetScene.instance != null)
            {
                this.m_built = true;
                this.Build();
            }

            BikeDefinition d = this.m_bike.m_definition;
            float speed = Mathf.Abs(this.m_bike.SyncedSpeed);
            // Falls back to 16 without a definition and never drops below 1, so the speed ratio
            // never divides by zero.
            float topSpeed = Mathf.Max(1f, d != null ? d.CfgTopSpeed.Value : 16f);
            // Below 2 units of speed the trail goes out even with the engine running.
            bool lit = MotorModPlugin.Trails.Value && this.m_bike.EngineOn && speed > 2f;

            // Flames per distance travelled, denser the faster you ride.
            float rate = lit ? BaseDensity * MotorModPlugin.TrailDensity.Value * (1f + Mathf.Clamp01(speed / topSpeed)) : 0f;
            foreach (ParticleSystem ps in this.m_emitters)
            {
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverDistance = rate;
                // Time emission is held at zero so a standing bike sheds no flames; only distance
                // emits.
                em.rateOverTime = 0f;
            }

            // The glow fades in and out with the trail.
            if (this.m_glow != null)
                this.m_glow.intensity = Mathf.MoveTowards(this.m_glow.intensity,
                    lit ? GlowPeak : 0f, 3f * Time.deltaTime);

            // Every client shows the flames and glow, but only the owner drops marks and deals
            // damage, so a creature is burned once, not once per client.
            if (!this.m_nview.IsOwner()) return;

            // The owner runs the trail: the marks it drops, and the creatures in them.
            if (lit) this.DropMark();
            if (Time.time >= this.m_nextScan)
            {
                // Scans run four times a second rather than every frame; the once-a-second
                // cooldown still limits each creature.
                this.m_nextScan = Time.time + 0.25f;
                this.ScanHits();
            }
        }

        private void Build()
        {
            // The emitters must exist before Recolour, which only touches what is already in the
            // list.
            this.AddEmitters(FindFlames("fire_pit", "flames (1)"));

            switch (this.m_kind)
            {
                case "fire_blue":
                    this.Recolour("fx_Torch_Blue");
                    this.AddGlow(new Color(0.40f, 0.62f, 1.0f));
                    break;
                case "fire_green":
                    this.Recolour("fx_Torch_Green");
                    this.AddGlow(new Color(0.40f, 1.0f, 0.45f));
                    break;
                // "fire" and anything unknown: the campfire flames burn uncoloured.
            }

            MotorModPlugin.Log.LogInfo(
                $"{this.gameObject.name}: trail '{this.m_kind}' with {this.m_emitters.Count} emitters");
        }

        // Puts a torch's colours onto the trail's emitters: size, speed and
        // lifetime stay the campfire's.
        private void Recolour(string torch)
        {
            // A missing torch leaves the campfire colours on the trail and logs a warning.
            GameObject prefab = Effect(torch);
            ParticleSystem source = prefab != null ? prefab.GetComponent<ParticleSystem>() : null;
            if (source == null)
            {
                MotorModPlugin.Log.LogWarning($"{this.gameObject.name}: no flames on {torch}");
                return;
            }

            ParticleSystem.MainModule main = source.main;
            ParticleSystem.ColorOverLifetimeModule lifetime = source.colorOverLifetime;
            ParticleSystem.CustomDataModule customData = source.customData;
            foreach (ParticleSystem ps in this.m_emitters)
            {
                if (ps == null) continue;
                ParticleSystem.MainModule m = ps.main;
                m.startColor = main.startColor;
                ParticleSystem.ColorOverLifetimeModule l = ps.colorOverLifetime;
                l.enabled = lifetime.enabled;
                l.color = lifetime.color;
                ParticleSystem.CustomDataModule c = ps.customData;
                c.enabled = customData.enabled;
                // Only the two custom streams are copied, keeping their mode and whichever values
                // that mode uses.
                foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                {
                    ParticleSystemCustomDataMode mode = customData.GetMode(stream);
                    c.SetMode(stream, mode);
                    if (mode == ParticleSystemCustomDataMode.Color)
                    {
                        c.SetColor(stream, customData.GetColor(stream));
                    }
                    else if (mode == ParticleSystemCustomDataMode.Vector)
                    {
                        // The component count is set before any values.
                        int count = customData.GetVectorComponentCount(stream);
                        c.SetVectorComponentCount(stream, count);
                        for (int i = 0; i < count; i++)
                            c.SetVector(stream, i, customData.GetVector(stream, i));
                    }
                }
            }
        }

        // A little light behind the rear wheel. Child of the visual so it tips and leans with the bike.
        private void AddGlow(Color colour)
        {
            // Without a rear wheel there is no glow, and Update then skips the fade.
            if (this.m_bike.m_wheelRear == null) return;
            GameObject go = new GameObject("TrailGlow");
            go.transform.SetParent(this.m_bike.m_visual != null ? this.m_bike.m_visual : this.transform, false);
            // Placed in world space after parenting: 0.2 above and 0.4 behind the rear wheel.
            go.transform.position = this.m_bike.m_wheelRear.position + this.transform.up * 0.20f
                                     - this.transform.forward * 0.4f;
            this.m_glow = go.AddComponent<Light>();
            this.m_glow.type = LightType.Point;
            this.m_glow.color = colour;
            this.m_glow.range = 4f;
            // Starts dark and fades up in Update once the trail is lit.
            this.m_glow.intensity = 0f;
            this.m_glow.shadows = LightShadows.None;
        }

        // The named particle child of a scene prefab, or null.
        private static GameObject FindFlames(string prefab, string child)
        {
            // Reads ZNetScene.instance without a null check; Build only runs once the scene
            // exists.
            GameObject campfire = ZNetScene.instance.GetPrefab(prefab);
            if (campfire == null) return null;
            ParticleSystem[] all = campfire.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in all)
                if (ps.gameObject.name == child) return ps.gameObject;
            return null;
        }

        private void AddEmitters(GameObject source)
        {
            if (source == null)
            {
                MotorModPlugin.Log.LogWarning($"{this.gameObject.name}: the campfire flames are missing");
                return;
            }
            if (this.m_bike.m_wheelRear != null) this.AddEmitter(source, this.m_bike.m_wheelRear);
            if (this.m_bike.m_wheelFront != null) this.AddEmitter(source, this.m_bike.m_wheelFront);
        }

        // A copy of the campfire's flames per wheel. Nothing from the prefab is kept but the
        // particle components - no light, no sound.
        private void AddEmitter(GameObject source, Transform wheel)
        {
            GameObject go = LocalCopy(source);
            foreach (Component child in go.GetComponentsInChildren<Component>(true))
                if (!(child is Transform) && !(child is ParticleSystem) && !(child is ParticleSystemRenderer))
                    Destroy(child);
            go.name = "Trail_" + this.m_kind;
            go.transform.SetParent(
                this.m_bike.m_visual != null ? this.m_bike.m_visual : this.transform, false);
            // Sits 0.85 of the wheel radius below the hub, the radius taken as at least 0.2; a 0.4
            // radius puts it 0.34 down.
            go.transform.position = wheel.position - this.transform.up * Mathf.Max(0.20f, this.m_bike.m_wheelRadius) * 0.85f;
            // Set after parenting so the flames stay upright in the world whatever the bike's
            // lean.
            go.transform.rotation = Quaternion.identity;

            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Emitted in world space, so the flames stay behind as the bike moves on.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.loop = true;
                // At least 0.8 before the 1.2 boost, so every flame lasts at least 0.96.
                main.startLifetimeMultiplier = Mathf.Max(0.8f, main.startLifetimeMultiplier) * 1.2f;
                main.startSizeMultiplier *= 1.4f;
                // Negative gravity lets the flames drift slowly upwards.
                main.gravityModifierMultiplier = -0.15f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.18f;
                ParticleSystem.InheritVelocityModule inherit = ps.inheritVelocity;
                // Off so the flames don't fly after the bike; they stay where they were shed.
                inherit.enabled = false;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTime = 0f;
                em.rateOverDistance = 0f;
                ps.Play();
                this.m_emitters.Add(ps);
            }
        }

        // Instantiates a copy without initialising any ZNetView on it.
        internal static GameObject LocalCopy(GameObject source)
        {
            ZNetView.m_forceDisableInit = true;
            // The flag is reset in finally, so a failed Instantiate can't leave later objects with
            // their network views uninitialised.
            try { return UnityEngine.Object.Instantiate<GameObject>(source); }
            finally { ZNetView.m_forceDisableInit = false; }
        }

        // One mark where the rear wheel is, once it has moved far enough from the last one
        // (so the trail doesn't pile up at a standstill).
        private void DropMark()
        {
            Vector3 p = this.m_bike.m_wheelRear != null ? this.m_bike.m_wheelRear.position : base.transform.position;
            // A new mark needs at least 1 unit of travel from the last one (squared distance 1).
            if ((p - this.m_lastMark).sqrMagnitude < 1f) return;
            this.m_lastMark = p;
            this.m_marks.Add(new Mark { pos = p, time = Time.time });
            // At most 64 marks are kept; the oldest goes first.
            if (this.m_marks.Count > 64) this.m_marks.RemoveAt(0);
        }

        // Whether p lies within reach of the segment a-b on the ground plane, and close to it in height.
        private static bool NearSegment(Vector3 p, Vector3 a, Vector3 b, float reach)
        {
            Vector2 ap = new Vector2(p.x, p.z);
            Vector2 sa = new Vector2(a.x, a.z);
            Vector2 d = new Vector2(b.x, b.z) - sa;
            // A zero-length segment (the last mark, or two marks at one spot) tests the distance
            // to point a alone.
            float t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(ap - sa, d) / d.sqrMagnitude) : 0f;
            if ((sa + d * t - ap).sqrMagnitude > reach * reach) return false;
            // The height window reuses MarkLifetime, 2.5 units above or below the segment's height
            // at that point.
            return Mathf.Abs(p.y - Mathf.Lerp(a.y, b.y, t)) < MarkLifetime;
        }

        private void ScanHits()
        {
            float now = Time.time;
            // Marks older than MarkLifetime are pruned first; with none left no creature is
            // checked.
            this.m_marks.RemoveAll(m => now - m.time > MarkLifetime);
            if (this.m_marks.Count == 0) return;
            Player rider = this.RiderPlayer();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!IsTarget(c)) continue;
                int id = c.GetInstanceID();
                if (this.m_lastHit.TryGetValue(id, out float hit) && now - hit < 1f) continue;

                // Overlap by the creature's radius, not just its centre point, so big creatures
                // are reached too.
                Vector3 pos = c.transform.position;
                float reach = TrailHalfWidth + Mathf.Clamp(c.GetRadius(), 0.2f, 1.5f);
                int n = this.m_marks.Count;
                for (int i = 0; i < n; i++)
                {
                    Mark m = this.m_marks[i];
                    Vector3 a = m.pos;
                    // Each mark joins the next, so the trail burns as a strip, not as separate
                    // points; the newest mark tests as a point.
                    Vector3 b = i + 1 < n ? this.m_marks[i + 1].pos : m.pos;
                    if (!NearSegment(pos, a, b, reach)) continue;
                    HitData hitData = new HitData();
                    hitData.m_point = c.GetCenterPoint();
                    Vector3 away = c.transform.position - m.pos;
                    away.y = 0f;
                    // Pushes the creature away from the mark on the ground plane; falls back to
                    // forward when it stands right on it.
                    hitData.m_dir = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
                    // Only the local rider is credited as attacker; otherwise the hit has none.
                    if (rider != null) hitData.m_attacker = rider.GetZDOID();
                    hitData.m_damage.m_fire = MotorModPlugin.FireDamage.Value;
                    c.Damage(hitData);
                    this.m_lastHit[id] = now;
                    // One hit per scan, however many segments the creature overlaps.
                    break;
                }
            }
        }

        private static bool IsTarget(Character c)
        {
            // Players, tamed creatures and the dead are never burned.
            return c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead();
        }

        // The local player, when they're the one riding this machine.
        private Player RiderPlayer()
        {
            Player player = Player.m_localPlayer;
            // Returns null when nobody local is riding this bike, even on the owning client.
            return player != null && player.GetDoodadController() == this.m_bike ? player : null;
        }
    }
}
