using HarmonyLib;
using UnityEngine;

namespace MotorMod;

/// <summary>
/// Saddlebags as a shared container on the bike.  Alt-interact fills the tank from the player's
/// inventory; opening the bags is refused while someone is riding.
/// </summary>
internal static class Saddlebags
{
    /// <summary>
    /// Bags are recognised by their root override pointing at an object that carries a
    /// MotorcycleController.
    /// </summary>
    public static MotorcycleController? BikeOf(Container c) =>
        c != null && c.m_rootObjectOverride != null ? c.m_rootObjectOverride.GetComponent<MotorcycleController>() : null;

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    private static class Open
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            MotorcycleController bike = BikeOf(__instance);
            if (bike == null || hold)
                return true;  // not bags, or a hold - both go on to the vanilla opener

            // Alt-interact fills the tank instead of opening the bags, and only when fuel is
            // enabled.
            if (alt && character is Player player && bike.Fuel != null && BikeFuel.Enabled)
            {
                bike.Fuel.Fill(player);
                // Setting the result and returning false skips the vanilla opener and reports the
                // interaction as handled.
                __result = true;
                return false;
            }

            // The bags stay shut while the bike is ridden, so nobody can open them from under a
            // rider.
            if (bike.HasRider)
            {
                character.Message(MessageHud.MessageType.Center, "Someone is riding it");
                __result = true;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    private static class Hover
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            MotorcycleController bike = BikeOf(__instance);
            if (bike == null || bike.Fuel == null || !BikeFuel.Enabled) return;

            // The fill hint shows only while the bike is standing.
            __result += Localization.instance.Localize("\nFuel " + bike.Fuel.Percent + (bike.Standing ? bike.Fuel.FillHint : ""));
        }
    }
}

/// <summary>
/// A bike cannot be removed while someone is riding it.
/// </summary>
[HarmonyPatch(typeof(Piece), nameof(Piece.CanBeRemoved))]
internal static class NoRemovingRiddenBikes
{
    private static void Postfix(Piece __instance, ref bool __result)
    {
        // A piece that was already refused stays refused; this patch only ever adds a refusal.
        if (!__result) return;

        MotorcycleController bike = __instance.GetComponent<MotorcycleController>();
        if (bike != null && bike.HasRider) __result = false;
    }
}

[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class BikeHitScale
{
    private static void Prefix(WearNTear __instance, HitData hit)
    {
        // only bikes, and hit may arrive null
        if (hit == null || __instance.GetComponent<BikeHealth>() == null) return;

        float scale = MotorModPlugin.HitDamageScale.Value;
        // A scale of 1 is skipped so nothing is modified, and negative scales are clamped to 0 so
        // a hit can never heal the bike.
        if (!Mathf.Approximately(scale, 1f)) hit.m_damage.Modify(Mathf.Max(0f, scale));
    }
}

/// <summary>
/// Fuel stands where stamina does on the mount panel while riding a bike, and the mount health bars
/// are hidden meanwhile.
/// </summary>
[HarmonyPatch(typeof(Hud), "UpdateMount")]
internal static class FuelGauge
{
    /// <summary>
    /// Remembers the last state so the health bars are switched only when it changes, not every
    /// frame.
    /// </summary>
    private static bool s_healthHidden;

    private static void Postfix(Hud __instance, Player player)
    {
        MotorcycleController? bike = player != null ? player.GetDoodadController() as MotorcycleController : null;
        bool show = bike != null && bike.Fuel != null && BikeFuel.Enabled;

        // hide the health bars while riding and put them back when stepping off
        if (show != s_healthHidden)
        {
            s_healthHidden = show;
            // Any of these fields may be unset, so each one is checked for null before it is
            // toggled.
            foreach (GameObject hp in new[] { __instance.m_mountHealthBarSlow?.gameObject, __instance.m_mountHealthBarFast?.gameObject,
                                              __instance.m_mountHealthText?.gameObject })
                if (hp != null) hp.SetActive(!show);
        }

        if (!show) return;

        // Forced on because the vanilla update may hide the panel when the controller is not a
        // creature mount.
        __instance.m_mountPanel.SetActive(true);

        // the bike's own build menu icon
        Piece piece = bike!.GetComponent<Piece>();
        if (piece != null && __instance.m_mountIcon != null) __instance.m_mountIcon.overrideSprite = piece.m_icon;

        __instance.m_mountStaminaBar.SetValue(bike.Fuel!.Fraction);
        __instance.m_mountStaminaText.text = "Fuel " + bike.Fuel.Percent;
        __instance.m_mountNameText.text = bike.m_hoverText;
    }
}
