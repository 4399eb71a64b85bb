/*
 * Builds a water wake for a bike by cloning particle systems out of existing game prefabs,
 * stripping each clone down to its transform, particle system and renderer, and parenting it under
 * the bike. Build runs once, on the first Update where the network view is valid and ZNetScene
 * exists, and each clone that is found becomes a Layer. Every later Update works out a speed
 * fraction and whether the bike is on water, sets each layer at the liquid surface relative to a
 * wheel or the bike's centre, and sets its emission rates. Off water, all rates drop to zero.
 * Layers whose prefab or path can't be found are logged and skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MotorMod;

/// <summary>
/// Water wake from the game's own particle systems, copied onto children of the bike. Only the particle
/// system and its renderer are kept; the transforms, emission and "on water" are driven here.
/// </summary>
public class BikeWake : MonoBehaviour
{
    private enum Anchor { Front, Rear, Middle }

    /// <summary>
    /// One cloned particle system, where it sits relative to the bike, and how hard it emits. turn
    /// is applied on top of the bike's flattened heading.
    /// </summary>
    private class Layer
    {
        public ParticleSystem ps;
        public Transform t;
        public Anchor at;
        public float back;       // metres behind the anchor, along the bike
        public float side;       // metres to the side
        /// <summary>
        /// Particles per metre travelled, used only on water above 0.5 speed.
        /// </summary>
        public float perMetre;
        /// <summary>
        /// Scaled by the square of the speed fraction and added to the idle rate, e.g. 90 at half
        /// speed adds 22.5 per second.
        /// </summary>
        public float perSecondAtTop;
        public float perSecondIdle;
        public Quaternion turn;
    }

    private MotorcycleController m_bike;
    private ZNetView m_nview;
    private readonly List<Layer> m_layers = new();
    /// <summary>
    /// Set before Build runs, so a build that adds no layers is not retried every frame.
    /// </summary>
    private bool m_built;

    private void Awake()
    {
        m_bike = GetComponent<MotorcycleController>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_bike == null || m_nview == null || !m_nview.IsValid())
        {
            return;
        }

        // Build needs ZNetScene to look up prefabs, so it waits for it.
        if (!m_built && ZNetScene.instance != null)
        {
            m_built = true;
            Build();
        }

        if (m_layers.Count == 0)
        {
            return;
        }

        BikeDefinition def = m_bike.m_definition;
        float speed = Mathf.Abs(m_bike.SyncedSpeed);
        // At least 1 so the division below can't blow up; 16 is used when the bike has no
        // definition.
        float top = Mathf.Max(1f, def != null ? def.CfgTopSpeed.Value : 16f);
        // e.g. speed 8 with top 16 gives 0.5.
        float t01 = Mathf.Clamp01(speed / top);
        bool on = MotorModPlugin.Wake.Value && m_bike.OnWaterSynced;
        float surface = on ? Floating.GetLiquidLevel(transform.position + Vector3.up * 0.3f, 1f) : 0f;
        // A level below -9000 is treated as no water found, which switches the wake off.
        if (surface < -9000f)
        {
            on = false;
        }

        // The heading is flattened so the layers stay level when the bike pitches; a near-vertical
        // forward falls back to world forward.
        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;
        // Up crossed with forward gives the bike's right-hand side on the flat.
        Vector3 side = Vector3.Cross(Vector3.up, fwd);

        foreach (Layer l in m_layers)
        {
            if (l.ps == null)
            {
                continue;
            }

            // Off water the transforms stay where they were while emission is zero, and world
            // simulation leaves existing particles to finish.
            if (on)
            {
                Vector3 p = AnchorPoint(l.at) - fwd * l.back + side * l.side;
                // Pinned 3 cm above the liquid surface, whatever the bike's own height.
                p.y = surface + 0.03f;
                l.t.SetPositionAndRotation(p, Quaternion.LookRotation(fwd) * l.turn);
            }

            // The emission module writes straight through to the particle system, so no
            // reassignment is needed.
            var em = l.ps.emission;
            em.rateOverDistance = on && speed > 0.5f ? l.perMetre : 0f;
            em.rateOverTime = on ? l.perSecondIdle + (l.perSecondAtTop * t01 * t01) : 0f;
        }
    }

    private Vector3 AnchorPoint(Anchor a)
    {
        switch (a)
        {
            case Anchor.Front:
                // Falls back to one metre ahead of the bike's origin when there is no front wheel
                // transform.
                return m_bike.m_wheelFront != null ? m_bike.m_wheelFront.position : transform.position + transform.forward;
            case Anchor.Rear:
                return m_bike.m_wheelRear != null ? m_bike.m_wheelRear.position : transform.position - transform.forward;
            default:
                return transform.position;
        }
    }

    private void Build()
    {
        // Every layer's size scales by this, clamped to 0.2–3, e.g. 2 turns the rear wash's 0.75
        // into 1.5.
        float sz = Mathf.Clamp(MotorModPlugin.WakeSize.Value, 0.2f, 3f);

        // the Karve's own wake trail
        Add("Karve", "SurfaceEffects/SpeedWake/Trail", Anchor.Rear, 0.3f, 0f, 0.8f, 0f, 0f, 0.22f * sz, null,
            1f, 0f, 0f, false, new Color(0.95f, 0.97f, 1f, 0.75f));

        // and the soft crest it sits in
        Add("Karve", "SurfaceEffects/SpeedWake/aft_particles", Anchor.Rear, 0.3f, 0f, 0f, 16f, 0f, 0.12f * sz, null,
            1f, 0f, 0f, false);

        // water surface around the hull at speed
        Add("Karve", "SurfaceEffects/WaterSurface/vfx_water_surface", Anchor.Middle, 0f, 0f, 0f, 0f, 3f, 0.25f * sz, null,
            1f);

        // rear rooster tail: thrown droplets that drop back under gravity
        Add("fx_float_hitwater", "", Anchor.Rear, 0.35f, 0f, 0f, 90f, 0f, 0.30f * sz, Quaternion.Euler(-30f, 180f, 0f),
            1f, throwSpeed: 5.5f, cone: 14f);

        // the hull's wash behind it
        Add("fx_WaterImpact_Big", "GameObject", Anchor.Rear, 0.35f, 0f, 0f, 200f, 0f, 0.75f * sz, Quaternion.Euler(-32f, 180f, 0f),
            1f, throwSpeed: 7f, cone: 10f, stretch: true, colour: new Color(0.92f, 0.96f, 1f, 0.6f));

        // bow spray while planing
        foreach (float s in new[] { 1f, -1f })
        {
            // s mirrors the pair: 1 puts it 0.2 m to the right, yawed 110°, and -1 the same on the
            // left.
            Add("fx_WaterImpact_Big", "GameObject", Anchor.Front, 0f, 0.2f * s, 0f, 90f, 0f, 0.65f * sz, Quaternion.Euler(-28f, 110f * s, 0f),
                1f, throwSpeed: 3.5f, cone: 20f, stretch: true, colour: new Color(0.92f, 0.96f, 1f, 0.6f));
            Add("fx_float_hitwater", "", Anchor.Front, 0f, 0.2f * s, 0f, 30f, 0f, 0.16f * sz, Quaternion.Euler(-25f, 110f * s, 0f),
                1f, throwSpeed: 2.5f, cone: 20f);
        }

        MotorModPlugin.Log.LogInfo($"{gameObject.name}: water wake with {m_layers.Count} layers");
    }

    /// <summary>
    /// Layers are registered with zero emission; only Update turns them on.
    /// </summary>
    private void Add(string prefab, string path, Anchor at, float back, float side, float perMetre, float perSecondAtTop, float perSecondIdle, float size, Quaternion? aim,
        float speed, float throwSpeed = 0f, float cone = 0f, bool stretch = false, Color? colour = null)
    {
        GameObject src = ZNetScene.instance.GetPrefab(prefab);
        Transform p = src == null ? null : (string.IsNullOrEmpty(path) ? src.transform : src.transform.Find(path));
        Transform root = src != null ? src.transform : null;
        if (p == null || p.GetComponent<ParticleSystem>() == null)
        {
            MotorModPlugin.Log.LogWarning($"{gameObject.name}: wake layer {path} missing");
            return;
        }

        // Reset in finally so a failing Instantiate can't leave the flag set for other spawns.
        ZNetView.m_forceDisableInit = true;
        GameObject g;
        try
        {
            g = Object.Instantiate(p.gameObject);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        // Only Transform, ParticleSystem and ParticleSystemRenderer survive; Destroy takes effect
        // at the end of the frame.
        foreach (Component c in g.GetComponentsInChildren<Component>(true))
        {
            if (c is not (Transform or ParticleSystem or ParticleSystemRenderer))
            {
                Object.Destroy(c);
            }
        }

        // Every child object is removed, so only the root system emits.
        for (int i = g.transform.childCount - 1; i >= 0; i--)
        {
            Object.Destroy(g.transform.GetChild(i).gameObject);
        }

        g.name = "Wake_" + p.name;
        g.transform.SetParent(transform, false);
        ParticleSystem ps = g.GetComponent<ParticleSystem>();
        var main = ps.main;
        // World simulation leaves particles where they were emitted as the bike moves on, which
        // draws the trail.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.loop = true;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.startSizeMultiplier *= size;
        main.startSpeedMultiplier *= speed;
        var shape = ps.shape;
        // Thrown layers get a narrow cone, start speeds of 70–115% of throwSpeed (5.5 gives
        // 3.85–6.325), gravity of at least 1 if it was below 0.5, and 0.6–1.1 s lifetimes, so
        // droplets arc and fall back.
        if (throwSpeed > 0f)
        {
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = cone;
            shape.radius = 0.08f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            main.startSpeed = new ParticleSystem.MinMaxCurve(throwSpeed * 0.7f, throwSpeed * 1.15f);
            if (main.gravityModifierMultiplier < 0.5f)
            {
                main.gravityModifierMultiplier = 1f;
            }

            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
        }
        else if (shape.enabled)
        {
            // The radius shrinks for sizes below about 0.83 but never grows, e.g. size 0.25 gives
            // 0.3 times the radius.
            shape.radius *= Mathf.Min(1f, size * 1.2f);
            shape.position = Vector3.zero;
        }

        var inherit = ps.inheritVelocity;
        // Particles don't pick up the bike's own velocity.
        inherit.enabled = false;
        if (colour.HasValue)
        {
            main.startColor = colour.Value;
        }

        ParticleSystemRenderer r = g.GetComponent<ParticleSystemRenderer>();
        if (stretch && r != null)
        {
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            r.lengthScale = 1f;
            r.cameraVelocityScale = 0f;
        }

        var em = ps.emission;
        em.rateOverTime = 0f;
        em.rateOverDistance = 0f;
        ps.Play();
        // Without an aim, the clone keeps the source's rotation relative to its prefab root. root
        // can't be null here, because p was found.
        Quaternion turn = aim ?? (Quaternion.Inverse(root.rotation) * p.rotation);
        ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
        if (MotorModPlugin.Verbose)
        {
            MotorModPlugin.Log.LogInfo($"wake layer {path}: turn {turn.eulerAngles}, render {(pr ? pr.renderMode + "/" + pr.alignment : "-")}");
        }

        m_layers.Add(new Layer { ps = ps, t = g.transform, at = at, back = back, side = side, perMetre = perMetre, perSecondAtTop = perSecondAtTop, perSecondIdle = perSecondIdle, turn = turn });
    }
}
