using HarmonyLib;
namespace MotorMod;

/// <summary>
/// Keeps the in-game console enabled.
/// </summary>
[HarmonyPatch(typeof(Console), nameof(Console.IsConsoleEnabled))]
internal static class ConsolePatch
{
    /// <summary>
    /// Forces the console check to report enabled whatever the game decided.
    /// </summary>
    private static void Postfix(ref bool __result) => __result = true;
}
