using HarmonyLib;

namespace MotorMod
{
    /// <summary>
    /// Crouch input is ignored while riding the motorcycle.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class RidingControlsPatch
    {
        /// <summary>
        /// Runs before SetControls reads its arguments, so turning crouch off here means the player
        /// never crouches while riding.
        /// </summary>
        private static void Prefix(Player __instance, ref bool crouch)
        {
            if (crouch && __instance.GetDoodadController() is MotorcycleController)
            {
                crouch = false;
            }
        }
    }
}
