/*
 * Turns the bike's collisions into damage on the owning client: rams into untamed creatures, blows
 * to destructible objects, and crash damage to the bike itself. Health is read from the ZDO's
 * health value, falling back to the WearNTear's maximum. All self-damage goes through
 * WearNTear.ApplyDamage. A one-second cooldown per hit object, keyed by instance id, stops one
 * contact from counting repeatedly. When the WearNTear reports destruction, OnBroken reads the
 * recorded break reason to choose the effect and the rider's message.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MotorMod;

/// <summary>
/// Crash damage, ramming and smashing for a bike.  Health itself lives on the WearNTear and the ZDO -
/// this class only adds what is specific to a crash: speed into things.
/// </summary>
public class BikeHealth : MonoBehaviour
{
    private ZNetView m_nview = null!;
    private MotorcycleController? m_bike;
    private WearNTear m_wear = null!;

    private BikeDefinition? Definition => m_bike ? m_bike.m_definition : null;

    /// <summary>
    /// Read by OnBroken: "crash" adds the break effect, and "sank" or "crash" choose their own
    /// message. Any other value gives the generic wrecked message.
    /// </summary>
    private string m_breakReason = "wrecked";

    /// <summary>
    /// Maps a hit object's instance id to the Time.time of its last accepted hit, and is filled by
    /// Ready.
    /// </summary>
    private readonly Dictionary<int, float> m_lastImpact = [];

    /// <summary>
    /// Without a WearNTear, the configured MaxHealth is used as the maximum.
    /// </summary>
    public float Max => m_wear ? m_wear.m_health : MotorModPlugin.MaxHealth.Value;
    public float Health => m_nview != null && m_nview.IsValid()
        ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, Max)
        : Max;
    /// <summary>
    /// The divisor is at least 1, so a zero Max cannot divide by zero; for example, 150 health of
    /// 300 gives 0.5.
    /// </summary>
    public float Fraction => Mathf.Clamp01(Health / Mathf.Max(1f, Max));

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bike = GetComponent<MotorcycleController>();
        m_wear = GetComponent<WearNTear>();

        // Hooks destruction so OnBroken runs when the WearNTear breaks.
        if (m_wear) m_wear.m_onDestroyed += OnBroken;
    }

    private void Hurt(float damage, string what)
    {
        // Only the owner applies damage, and zero or negative damage is ignored.
        if (!m_wear || damage <= 0f || !m_nview.IsOwner()) return;

        if (MotorModPlugin.Verbose)
            MotorModPlugin.Log.LogInfo($"{gameObject.name}: {what} -{damage:0} health, {Mathf.Max(0f, Health - damage):0}/{Max:0}");
        m_wear.ApplyDamage(damage);
    }

    private void OnCollisionEnter(Collision info)
    {
        // Only the owning client turns collisions into hits and damage, and only the first contact
        // point is used.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || info.contacts.Length == 0) return;

        ContactPoint contact = info.contacts[0];
        Collider other = contact.otherCollider;

        Character hitChar = other ? other.GetComponentInParent<Character>() : null;
        if (hitChar != null)
        {
            // players and tames are left alone
            if (hitChar.IsPlayer() || hitChar.IsTamed()) return;

            Vector3 dir = hitChar.transform.position - transform.position;
            // Flattened to the horizontal plane, so height differences do not reduce the ram.
            dir.y = 0;
            // only count speed along the hit direction, sliding past is not punished
            float along = (m_bike != null ? m_bike.Speed : 0f) * (dir.sqrMagnitude > 0.0001f ? Vector3.Dot(transform.forward, dir.normalized) : 1f);
            // For example, 10 m/s with a dot product of 0.8 gives 8. With no usable direction, the
            // full speed counts. Below RamMinSpeed, or within the cooldown, nothing happens.
            if (along < MotorModPlugin.RamMinSpeed.Value || !Ready(hitChar)) return;

            HitData hit = new();
            hit.m_damage.m_blunt = along * MotorModPlugin.RamDamage.Value;
            hit.m_point = contact.point;
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            hit.m_pushForce = along * 6f;
            hit.m_hitType = HitData.HitType.Impact;

            Player? rider = RiderHere();
            // The hit is credited to the local player only when that player is riding this bike.
            if (rider != null) hit.m_attacker = rider.GetZDOID();

            hitChar.Damage(hit);
            if (MotorModPlugin.Verbose)
                MotorModPlugin.Log.LogInfo($"{gameObject.name}: rammed {hitChar.m_name} at {along:0.0} m/s for {hit.m_damage.m_blunt:0}");
            // The bike takes 1.5 times the ram speed as damage, so 8 m/s costs 12 health.
            Hurt(along * 1.5f, "ram");
            return;
        }

        // speed along the contact normal - glancing off a wall costs little
        float impact = Mathf.Abs(Vector3.Dot(info.relativeVelocity, contact.normal));

        IDestructible? wreckable = other ? other.GetComponentInParent<IDestructible>() : null;
        // This skips the bike's own WearNTear, and the target must be a Component so Ready has an
        // instance id to key on.
        if (wreckable != null && (object)wreckable != m_wear && impact >= MotorModPlugin.ObjectMinSpeed.Value && wreckable is Component wreckComponent && Ready(wreckComponent))
        {
            HitData hit = new();
            hit.m_damage.m_blunt = impact * MotorModPlugin.ObjectDamage.Value;
            hit.m_point = contact.point;
            hit.m_dir = transform.forward;
            hit.m_hitType = HitData.HitType.Impact;
            Player? rider = RiderHere();
            if (rider != null) hit.m_attacker = rider.GetZDOID();
            wreckable.Damage(hit);
            if (MotorModPlugin.Verbose)
                MotorModPlugin.Log.LogInfo($"{gameObject.name}: crashed into {wreckComponent.gameObject.name} at {impact:0.0} m/s for {hit.m_damage.m_blunt:0}");
        }

        // then the bike's own crash damage
        float crashSpeed = MotorModPlugin.CrashSpeed.Value;
        if (impact > crashSpeed)
        {
            // For example, an impact of 14 with CrashSpeed 8 and CrashDamage 10 deals 60.
            float damage = (impact - crashSpeed) * MotorModPlugin.CrashDamage.Value;
            // At or above FatalCrashSpeed, the damage is raised to at least the current health.
            if (impact >= MotorModPlugin.FatalCrashSpeed.Value) damage = Mathf.Max(damage, Health);
            // Set before Hurt, so OnBroken sees "crash" if this damage breaks the bike.
            if (damage >= Health) m_breakReason = "crash";
            Hurt(damage, "crash");

            // If the view is still valid, the reason returns to the default, so a later break of
            // another kind is not reported as a crash.
            if (m_nview.IsValid()) m_breakReason = "wrecked";
        }
    }

    /// <summary>One hit per object per second.</summary>
    private bool Ready(Component c)
    {
        int id = c.GetInstanceID();
        float now = Time.time;
        // A refused hit does not refresh the stored time.
        if (m_lastImpact.TryGetValue(id, out float last) && now - last < 1f) return false;

        // Pruning runs only above 64 entries, and it removes entries older than 5 seconds.
        if (m_lastImpact.Count > 64)  // drop stale entries
        {
            List<int> stale = [];
            foreach (KeyValuePair<int, float> e in m_lastImpact)
                if (now - e.Value > 5f) stale.Add(e.Key);
            foreach (int k in stale) m_lastImpact.Remove(k);
        }

        m_lastImpact[id] = now;
        return true;
    }

    private Player? RiderHere()
    {
        Player player = Player.m_localPlayer;
        // Only the local player is returned, and only while controlling this bike; otherwise the
        // result is null.
        return player != null && m_bike != null && player.GetDoodadController() == (IDoodadController)m_bike
            ? player : null;
    }

    /// <summary>Restores full health.  Takes ownership of a parked bike, but never off a rider.</summary>
    public void Repair()
    {
        if (m_nview == null || !m_nview.IsValid()) return;

        if (!m_nview.IsOwner())
        {
            // A non-owner claims ownership only of a bike with no rider.
            if (m_bike != null && m_bike.HasRider) return;
            m_nview.ClaimOwnership();
        }

        m_nview.GetZDO().Set(ZDOVars.s_health, Max);
        // Tells every client the new health.
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", Max);
    }

    public void BreakApart(string why)
    {
        // Only the owner breaks the bike, and only if it has a WearNTear.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_wear) return;

        // Set before Remove so OnBroken reports this reason.
        m_breakReason = why;
        m_wear.Remove(false);
    }

    private void OnBroken()
    {
        if (m_breakReason == "crash" && MotorModPlugin.CrashBreakEffect != null)
            MotorModPlugin.CrashBreakEffect.Create(transform.position + Vector3.up * 0.5f, transform.rotation);

        Player? rider = RiderHere();
        if (rider != null)
        {
            // Dismounts the local rider before showing the message.
            rider.StopDoodadControl();
            rider.Message(MessageHud.MessageType.Center,
                m_breakReason == "sank" ? "Your bike sank and broke apart." :
                m_breakReason == "crash" ? "Your bike blew apart." :
                "Your bike is wrecked.", 0, null);
        }
        MotorModPlugin.Log.LogInfo($"{gameObject.name} broke ({m_breakReason})");
    }
}
