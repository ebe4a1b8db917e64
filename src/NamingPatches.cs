/*
 * Adds renaming to carts and ships through Harmony patches. Awake postfixes attach a NameReceiver,
 * and hover-text postfixes append a modifier-key hint. Hover-name postfixes show the custom name,
 * and Interact prefixes open the rename prompt when the modifier is held. Each prefix's return
 * value decides whether the game's own interaction still runs. Ship names live on the Ship object
 * while players hover its ShipControlls, so NameHelper.For maps one to the other.
 */
using soldavex.ModSdk;
using Logging = soldavex.ModSdk.Logging;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace soldavex.ValheimMods;

internal static class NamingPatches
{
    private static readonly Logging Log = Logging.Instance;

    [HarmonyPatch(typeof(Vagon), "Awake")]
    private static class Vagon_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Vagon __instance) => NameHelper.Get(__instance);
    }

    [HarmonyPatch(typeof(Vagon), "GetHoverText")]
    private static class Vagon_GetHoverText_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref string __result)
            => __result += RenameHint("hudcompass_set_cart_name");
    }

    [HarmonyPatch(typeof(Vagon), "GetHoverName")]
    private static class Vagon_GetHoverName_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Vagon __instance, ref string __result)
            => __result = NameHelper.WithName(__result, NameHelper.Get(__instance));
    }

    [HarmonyPatch(typeof(Vagon), "Interact")]
    private static class Vagon_Interact_Patch
    {
        /// <summary>
        /// __0 and __1 are bound by position to Interact's first two arguments: the interacting
        /// character and the hold flag.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Vagon __instance, Humanoid __0, bool __1)
            => HandleRenameInteract(__instance, NameHelper.Get(__instance), __0, __1);
    }

    [HarmonyPatch(typeof(Ship), "Awake")]
    private static class Ship_Awake_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Ship __instance) => NameHelper.Get(__instance);
    }

    [HarmonyPatch(typeof(ShipControlls), "GetHoverText")]
    private static class ShipControlls_GetHoverText_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ref string __result)
            => __result += RenameHint("hudcompass_set_ship_name");
    }

    [HarmonyPatch(typeof(ShipControlls), "GetHoverName")]
    private static class ShipControlls_GetHoverName_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ShipControlls __instance, ref string __result)
            => __result = NameHelper.WithName(__result, NameHelper.For(__instance));
    }

    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    private static class ShipControlls_Interact_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(ShipControlls __instance, Humanoid __0, bool __1)
            => HandleRenameInteract(__instance, NameHelper.For(__instance), __0, __1);
    }
    /// <summary>
    /// Localize replaces both the $KEY_Use token and the given key. Only the main key of the
    /// configured shortcut appears in the hint.
    /// </summary>
    private static string RenameHint(string locKey)
        => Localization.instance.Localize(
            $"\n[<color=yellow><b>{Cfg.useModifier.Value.MainKey} + $KEY_Use</b></color>] ${locKey}");

    /// <summary>
    /// Returning true lets the game's interaction run, and false skips it. Held presses and presses
    /// without the modifier pass through. With the modifier, a denied private-area check shows a
    /// message; otherwise the rename prompt opens.
    /// </summary>
    private static bool HandleRenameInteract(Component source, NameReceiver receiver, Humanoid human, bool hold)
    {
        if (hold || !Input.GetKey(Cfg.useModifier.Value.MainKey)) return true;
        // A missing receiver falls back to normal interaction instead of swallowing the press.
        if (receiver == null) return true;

        // Checks the private-area rule at the object's position with a radius of zero.
        if (!PrivateArea.CheckAccess(source.transform.position, 0f, true, false))
        {
            human.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return false;
        }
        NameHelper.Rename(receiver);
        return false;
    }
}
