/*
 * Loads a per-language ".loc" file from the mod's config folder into the game's localization table
 * each time the game sets up its language. The constructor stores the mod name and folder in
 * static fields, and the Harmony postfix reads them. A Localizer must therefore exist before
 * language setup runs, or nothing is loaded.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using soldavex.ModSdk;
using UnityEngine;

namespace soldavex.ValheimMods;

public class Localizer
{
    /// <summary>
    /// Static so the nested patch class, which has no instance, can read these values; a second
    /// Localizer overwrites both.
    /// </summary>
    internal static string ModName;
    internal static string LocFolder;

    public Localizer(string modName)
    {
        ModName = modName;
        LocFolder = ConfigFolderHelper.GetOrCreateModConfigFolder(modName);
    }

    public string Localize(string key) => Localization.instance.Localize(key);

    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    private static class Localization_SetupLanguage_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Localization __instance)
        {
            try
            {
                // Skips loading when no Localizer has been constructed yet, because the folder is
                // still unset.
                if (string.IsNullOrEmpty(LocFolder)) return;

                var lang = __instance.GetSelectedLanguage();
                var locFile = Path.Combine(LocFolder, lang + ".loc");

                if (!File.Exists(locFile))
                {
                    Logging.Instance.Warning($"[{ModName}] Localization file not found for {lang}, trying English fallback");
                    locFile = Path.Combine(LocFolder, "English.loc");
                    // The language name is switched too, so LoadCSV reads the fallback file under
                    // the English language name.
                    lang = "English";

                    if (!File.Exists(locFile))
                    {
                        Logging.Instance.Warning($"[{ModName}] English fallback localization file not found");
                        return;
                    }
                }

                var locContent = File.ReadAllText(locFile);
                var textAsset = new TextAsset(locContent);
                __instance.LoadCSV(textAsset, lang);

                Logging.Instance.Info($"[{ModName}] Loaded localization file: {Path.GetFileName(locFile)}");
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so a bad file cannot break the game's own
                // language setup.
                Logging.Instance.Error($"Localization load failed: {e}");
            }
        }
    }
}
