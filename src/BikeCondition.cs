using UnityEngine;

namespace MotorMod;

/// <summary>The bike at a glance, from its health via one poll every ~0.2 s: worn at 3/4 or
/// below, wrecked at a quarter or below. Wrecked adds a smoke trail at the motor. If the config
/// entry is off the bike keeps its fresh look and never smokes.</summary>
public class BikeCondition : MonoBehaviour
{
    public enum State { Fresh, Worn, Wrecked }

    // Worn darkens the paint (colour x 0.72, gloss x 0.6) and wrecked goes further (x 0.45, x 0.35).
    // The saddlebags and headlight keep their own look.
    private const float WornTint = 0.72f;
    private const float WornGloss = 0.6f;
    private const float WreckedTint = 0.45f;
    private const float WreckedGloss = 0.35f;

    // A light, steady smoke stream from a half-size copy of the stock damage effect.
    private const float SmokeRate = 4f;
    private const float SmokeScale = 0.5f;

    private ZNetView m_nview;
    private MotorcycleController m_bike;
    private WearNTear m_wear;
    private BikeHealth m_health;
    private ParticleSystem m_smoke;
    private readonly System.Collections.Generic.List<Renderer> m_renderers = new System.Collections.Generic.List<Renderer>();
    private State m_state;
    private bool m_applied;
    private float m_nextPoll;

    public State Current => m_state;
    public bool Smoking => m_smoke != null && m_smoke.isEmitting;
    /// Particles currently alive in the trail.
    public int SmokeParticles => m_smoke == null ? 0 : m_smoke.particleCount;
    /// <summary>
    /// With no config entry bound yet, the damage look counts as on.
    /// </summary>
    public static bool Enabled => MotorModPlugin.DamageLook == null || MotorModPlugin.DamageLook.Value;

    public static State StateFor(float fraction)
    {
        // Boundaries belong to the worse state: exactly 0.75 is worn and exactly 0.25 is wrecked;
        // anything above 1 stays fresh and anything at or below 0 is wrecked.
        if (fraction > 0.75f) return State.Fresh;
        if (fraction > 0.25f) return State.Worn;
        return State.Wrecked;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bike = GetComponent<MotorcycleController>();
        m_wear = GetComponent<WearNTear>();
        m_health = GetComponent<BikeHealth>();
    }

    private void Start()
    {
        // Falls back to the bike's own transform when there is no visual root, so renderers are
        // still collected.
        var visual = m_bike != null && m_bike.m_visual != null ? m_bike.m_visual : transform;
        foreach (var r in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Children of the saddlebags and headlight stay out and keep their own look.
            bool onBag = false;
            // The walk stops at the visual root, so a parent above it named like a bag or light
            // never excludes anything.
            for (var p = r.transform; p != null && p != visual; p = p.parent)
                if (p.name == "Saddlebags" || p.name == "Headlight") { onBag = true; break; }
            if (!onBag) m_renderers.Add(r);
        }
        // First look is applied silently so a bike loaded already damaged shows its state without
        // playing the switch effect; a missing health component reads as full health.
        Apply(StateFor(m_health != null ? m_health.Fraction : 1f), silent: true);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health == null) return;
        // Polls at most every 0.2 s rather than every frame.
        if (Time.time < m_nextPoll) return;
        m_nextPoll = Time.time + 0.2f;
        var s = StateFor(m_health.Fraction);
        // Re-applies only on a state change, or once more if Start never ran, which again stays
        // silent.
        if (s != m_state || !m_applied) Apply(s, silent: !m_applied);
    }

    private void Apply(State s, bool silent)
    {
        // State order Fresh < Worn < Wrecked is what makes this comparison mean "got worse", so
        // new states must keep that order.
        bool worse = s > m_state;
        m_state = s;
        m_applied = true;
        // The stored state follows health even when the look is off, so turning the entry back on
        // takes effect at the next state change.
        Tint(Enabled ? s : State.Fresh);
        SetSmoke(Enabled && s == State.Wrecked);
        // The owner plays the switch effect when the bike gets worse; on loads the bike just
        // changes its look quietly.
        if (!silent && worse && m_wear != null && m_nview.IsOwner())
            m_wear.m_switchEffect.Create(transform.position, transform.rotation, null, 1f);
    }

    static readonly int s_color = Shader.PropertyToID("_Color");
    static readonly int s_gloss = Shader.PropertyToID("_Glossiness");
    static readonly int s_glossMap = Shader.PropertyToID("_GlossMapScale");
    static readonly MaterialPropertyBlock s_clear = new MaterialPropertyBlock();

    private void Tint(State s)
    {
        // Worn gives 0.72 colour and 0.6 gloss, wrecked 0.45 and 0.35, fresh 1 and 1.
        float k = s == State.Worn ? WornTint : s == State.Fresh ? 1f : WreckedTint;
        float g = s == State.Worn ? WornGloss : s == State.Fresh ? 1f : WreckedGloss;
        foreach (var r in m_renderers)
        {
            if (r == null) continue;
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                var mat = mats[i];
                if (mat == null) continue;
                // Fresh clears the per-material override, so the shared material shows unchanged
                // rather than scaled by 1.
                if (s == State.Fresh) r.SetPropertyBlock(s_clear, i);
                else
                {
                    // Colour from the shader's own tint colour, scaled as a whole.
                    var block = new MaterialPropertyBlock();
                    // Alpha is kept at 1 in the multiplier so tinting never makes paint more
                    // transparent; a colour of 0.8 becomes 0.576 when worn.
                    if (mat.HasProperty(s_color)) block.SetColor(s_color, mat.GetColor(s_color) * new Color(k, k, k, 1f));
                    // Gloss is scaled too, so glossy paint does not shine through worn and wrecked.
                    if (mat.HasProperty(s_gloss)) block.SetFloat(s_gloss, mat.GetFloat(s_gloss) * g);
                    // Materials that keep their glossiness in a map get the same scale.
                    if (mat.HasProperty(s_glossMap)) block.SetFloat(s_glossMap, mat.GetFloat(s_glossMap) * g);
                    // A property block per slot leaves the shared material untouched for every
                    // other bike using it.
                    r.SetPropertyBlock(block, i);
                }
            }
        }
    }

    private void SetSmoke(bool on)
    {
        // The trail is built lazily on first need; if the copy fails, later calls try again.
        if (on && m_smoke == null) m_smoke = MakeSmoke();
        if (m_smoke == null) return;
        if (on && !m_smoke.isEmitting) m_smoke.Play(true);
        else if (!on && m_smoke.isEmitting) m_smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }

    private ParticleSystem MakeSmoke()
    {
        // The stock damaged-ship smoke, placed at the motor.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Damaged_Karve") : null;
        var original = prefab != null ? prefab.GetComponentInChildren<ParticleSystem>(true) : null;
        if (original == null) { MotorModPlugin.Log.LogWarning($"{name}: no damage smoke to copy"); return null; }
        // Particles only: every other component on the copy is removed.
        var go = BikeTrail.LocalCopy(original.gameObject);
        // Only transforms and particle parts survive, so no other component on the copied effect
        // is left running on the bike.
        foreach (var c in go.GetComponentsInChildren<Component>(true))
            if (!(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer))
                Object.Destroy(c);
        go.name = "EngineSmoke";
        go.transform.SetParent(m_bike != null && m_bike.m_visual != null ? m_bike.m_visual : transform, false);
        go.transform.position = EnginePoint;
        go.transform.rotation = Quaternion.identity;
        go.transform.localScale = Vector3.one * SmokeScale;
        var ps = go.GetComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        // World space leaves the smoke behind as the bike moves instead of dragging it along.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        var emission = ps.emission;
        emission.enabled = true;
        emission.rateOverTime = SmokeRate;
        // Distance-based emission and bursts are cleared so the trail stays a steady 4 particles
        // per second whether moving or parked.
        emission.rateOverDistance = 0f;
        emission.SetBursts(new ParticleSystem.Burst[0]);
        // Starts stopped and empty; SetSmoke decides when it plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return ps;
    }

    // Above the midpoint of the two wheels, or above the bike's origin when the wheels are missing.
    public Vector3 EnginePoint => m_bike != null && m_bike.m_wheelFront != null && m_bike.m_wheelRear != null
        ? (m_bike.m_wheelFront.position + m_bike.m_wheelRear.position) * 0.5f + Vector3.up * 0.45f
        : transform.position + Vector3.up * 0.6f;
}
