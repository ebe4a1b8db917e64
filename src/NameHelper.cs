/*
 * Finds or attaches a NameReceiver on carts and ships, opens the rename prompt, and substitutes a
 * stored custom name for the game's hover name.
 */
using UnityEngine;

namespace soldavex.ValheimMods
{
    internal static class NameHelper
    {
        public static NameReceiver Get(Component c)
        {
            if (c == null) return null;
            var existing = c.GetComponent<NameReceiver>();
            // Adds the component on first use, so repeated calls reuse one receiver per object.
            return existing != null ? existing : c.gameObject.AddComponent<NameReceiver>();
        }

        public static NameReceiver For(ShipControlls c)
        {
            if (c == null) return null;
            // Falls back to a parent search when the controls' ship field is null.
            var ship = (c.m_ship != null) ? c.m_ship : c.GetComponentInParent<Ship>();
            return (ship != null) ? Get(ship) : null;
        }

        public static void Rename(NameReceiver r)
        {
            // Returns silently when renaming is disabled in config or no text input UI exists.
            if (!Cfg.allowRenaming.Value || r == null || TextInput.instance == null) return;
            TextInput.instance.RequestText(r, Localization.instance.Localize("$hudcompass_prompt_name"), Cfg.maxChars.Value);
        }

        public static string WithName(string original, NameReceiver r)
        {
            if (r == null) return original;
            var custom = r.GetText();
            // An empty stored name keeps the game's original name.
            return string.IsNullOrEmpty(custom) ? original : custom;
        }
    }
}
