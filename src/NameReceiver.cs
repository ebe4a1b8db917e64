/*
 * Stores a custom name in the networked object's text field, found through the nearest parent
 * ZNetView, and reads it back. The game's text prompt calls SetText after input.
 */
using UnityEngine;

namespace soldavex.ValheimMods
{
    public class NameReceiver : MonoBehaviour, TextReceiver
    {
        private ZNetView m_nview;
        /// <summary>
        /// Caches the parent view after the first lookup; Unity's bool test also triggers a fresh
        /// lookup if the cached view was destroyed.
        /// </summary>
        private ZNetView NView => m_nview ? m_nview : (m_nview = GetComponentInParent<ZNetView>());

        public string GetText()
        {
            var nv = NView;
            // Returns empty when there is no valid view, which NameHelper.WithName treats as no
            // custom name.
            if (!nv || !nv.IsValid()) return "";
            return nv.m_zdo.GetString(ZDOVars.s_text, "");
        }

        public void SetText(string text)
        {
            CensorShittyWords.Filter(text, out string filtered);
            var nv = NView;
            if (!nv || !nv.IsValid()) return;
            // Ownership is claimed before the filtered, trimmed text is written to the shared
            // object data.
            nv.ClaimOwnership();
            nv.m_zdo.Set(ZDOVars.s_text, (filtered ?? "").Trim());

            // Records which object was just renamed in HUDCompass's static field.
            HUDCompass.s_renamedZdoid = nv.m_zdo.m_uid;
        }
    }
}
