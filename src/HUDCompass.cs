/*
 * Draws a horizontal compass strip at the top of the HUD that scrolls with the player's or the
 * camera's heading, and places map pins on it by their bearing. Awake reads the config into static
 * match lists and applies the Harmony patches. The Hud Awake postfix then loads the images and
 * builds a Compass, Mask and Image/CenterMark/Pins object tree. After that, the Hud Update postfix
 * moves the strip each frame and creates, restyles, hides or destroys one child object per pin.
 * The public-position toggle, player spawn and config change handlers keep the player-pin setting,
 * the minimap toggle and the server reference position in step. They rewrite that setting with its
 * own change handler detached, so the write does not re-enter them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using soldavex.ModSdk;

namespace soldavex.ValheimMods
{
    /// <summary>
    /// The plugin is declared for both the game client executable and the dedicated server
    /// executable.
    /// </summary>
    [BepInPlugin("soldavex.valheim_mod.hudcompass", HUDCompass.PLUGIN_NAME, HUDCompass.PLUGIN_VERSION)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class HUDCompass : BaseUnityPlugin
    {
        /// <summary>
        /// ForceOn and ForceOff override the player's public-position toggle. PlayerChoice leaves
        /// it as the player set it. ForceOff also keeps other players' pins off the compass.
        /// </summary>
        public enum PlayerPinBehavior
        {
            ForceOn,
            ForceOff,
            PlayerChoice
        }

        internal const string PLUGIN_NAME = "HUDCompass";
        internal const string PLUGIN_VERSION = "1.2.1";
        internal const string PLUGIN_GUID = "soldavex.valheim_mod.hudcompass";

        /// <summary>
        /// Holds the folder returned by the resource bootstrap in Awake. The image helper loads
        /// compass.png, mask.png and center.png from it.
        /// </summary>
        internal static string s_resourceFolder;
        internal const string FILE_COMPASS = "compass.png";
        internal const string FILE_MASK = "mask.png";
        internal const string FILE_CENTER = "center.png";
        /// <summary>
        /// Set in Awake. The Hud Update postfix returns at once when this compares equal to null,
        /// which with Unity's overloaded equality also covers a destroyed component.
        /// </summary>
        internal static HUDCompass s_instance;
        static Harmony harmony = null;

        /// <summary>
        /// Created in ConfigHUD as a child of the Mask object. Its local x position is rewritten
        /// every frame to scroll the strip.
        /// </summary>
        internal static GameObject s_objectCompass;
        /// <summary>
        /// Parent of one child per pin. Each child is named with its pin's position string, which
        /// is how a pin finds its object again on the next frame.
        /// </summary>
        internal static GameObject s_objectPins;
        /// <summary>
        /// Root of the compass tree under the HUD root. The settings handlers and the Update
        /// postfix switch it on and off.
        /// </summary>
        internal static GameObject s_objectParent;
        internal static GameObject s_objectCenterMark;

        /// <summary>
        /// This list and the next two are rebuilt from the ignored-names setting by IgnoredNames.
        /// Wildcard entries are stored with their asterisks removed.
        /// </summary>
        internal static List<string> s_ignoredNames = new List<string>();
        internal static List<string> s_ignoredWildcardPrefixes = new List<string>();
        internal static List<string> s_ignoredWildcardSuffixes = new List<string>();
        internal static List<string> s_ignoredTypes = new List<string>();
        /// <summary>
        /// Entries here are matched against pin type or pin name. A matching pin skips the distance
        /// range and is drawn at full scale.
        /// </summary>
        internal static List<string> s_alwaysVisible = new List<string>();

        internal static Sprite s_spriteCompass = null;
        internal static Sprite s_spriteMask = null;
        internal static Sprite s_spriteCenter = null;

        /// <summary>
        /// Supplies extra pins, which are added when dynamic pins are enabled, and the cached
        /// checked-marker sprite used for the overlay.
        /// </summary>
        public static DynamicMapMarkers s_dmm = null;
        public static Logging Log;

        public static ModSdk.ImageHelper s_imageHelper;

        internal const string c_PinTxt = "Death Pin found at location";

        // Store Local Player ID
        public static long s_localPlayerID = 0;
        internal static bool s_initial_server_enabled_state = true;

        internal static bool s_wasTombstoneCreated = false;
        internal static bool s_isNewDeathPin = false;
        internal static bool s_checkedPinsOnce = false;
        internal static string s_configPath = string.Empty;

        internal static ZDOID s_renamedZdoid = ZDOID.None;

        /// <summary>
        /// Maps vanilla icon sprite names to type words so that type settings can be matched. For
        /// example, a pin whose icon is mapicon_anchor matches the entry Ship.
        /// </summary>
        private static readonly Dictionary<string, string> s_typeAlias = new Dictionary<string, string>()
        {
            {"mapicon_fire", "Fire"},
            {"mapicon_house", "House"},
            {"mapicon_hammer", "Hammer"},
            {"mapicon_trader", "Halder"},
            {"mapicon_hilder", "Hilder"},
            {"mapicon_start", "Start"},
            {"mapicon_pin", "Pin"},
            {"mapicon_portal", "Portal"},
            {"mapicon_cart", "Cart"},
            {"mapicon_anchor", "Ship"},
            {"mapicon_trader_swamp", "BogWitch"},
            {"mapicon_boss", "Boss" }
        };

        /// <summary>
        /// Configuration must be bound before IgnoredNames, IgnoredTypes and VisibleBehavior run,
        /// because those methods read the config values. The image helper must exist before the Hud
        /// Awake postfix tries to load sprites.
        /// </summary>
        void Awake()
        {
            s_instance = this;

            Log = Logging.Initialize(Logging.LogLevels.Info, PLUGIN_NAME);
            Cfg.BepInExConfig(s_instance);
            s_resourceFolder = ModResourceBootstrap.InitializeModResources(typeof(HUDCompass), PLUGIN_NAME);
            s_imageHelper = new ModSdk.ImageHelper(s_resourceFolder);
            IgnoredNames();
            IgnoredTypes();
            VisibleBehavior();
            s_dmm = new DynamicMapMarkers();

            // Patch all with reflection
            harmony = new Harmony(Info.Metadata.GUID);
            // Scanning the executing assembly applies every nested patch class in this file. The
            // next call applies the patches declared on DynamicMapMarkers.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
            harmony.PatchAll(typeof(DynamicMapMarkers));

            s_configPath = ModResourceBootstrap.InitializeModResources(typeof(HUDCompass), PLUGIN_NAME);
            new Localizer(PLUGIN_NAME);
            Log.Info("Awake");
        }

        /// <summary>
        /// Flags the game session as modded once Unity starts this component.
        /// </summary>
        void Start()
        {
            Game.isModded = true;
        }

        /// <summary>
        /// Saves the config, removes the dynamic markers and undoes this plugin's Harmony patches.
        /// Because the ?. guards it, this also runs safely when patching never happened.
        /// </summary>
        void OnDestroy()
        {
            Log.Info("Unloading");
            Config.Save();
            Log.Debug("Cleaning up markers unloading mod");
            s_dmm.DestroyMarkers();
            harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Checks if a name matches any exact, any wildcard prefix pattern, or any wildcard suffix pattern.
        /// </summary>
        private static bool MatchNameOrWildcard(List<string> exact, List<string> wildcardPrefixes, List<string> wildcardSuffixes, string name)
        {
            // Null or blank names never match. Comparisons are ordinal and case-sensitive, so with
            // prefix Boss the name BossStone matches but bossStone does not.
            if (name.IsNullOrWhiteSpace())
            {
                return false;
            }

            // Exact match check
            if (exact.Contains(name))
            {
                return true;
            }

            // Wildcard prefix check
            if (wildcardPrefixes.Count > 0)
            {
                // A prefix matches when it equals the name's leading characters. For example,
                // prefix Troll matches TrollCave, but not Troll_ when the prefix is longer than
                // the name.
                foreach (string prefix in wildcardPrefixes)
                {
                    // Empty prefixes are skipped, since a bare "*" would otherwise match every
                    // name; empty suffixes likewise.
                    if (prefix.Length > 0 && name.Length >= prefix.Length && prefix == name.Substring(0, prefix.Length))
                    {
                        return true;
                    }
                }
            }

            // Wildcard suffix check
            if (wildcardSuffixes.Count > 0)
            {
                foreach (string suffix in wildcardSuffixes)
                {
                    // A suffix matches when it equals the name's trailing characters. For example,
                    // suffix Portal matches ActivePortal.
                    if (suffix.Length > 0 && name.Length >= suffix.Length && suffix == name.Substring(name.Length - suffix.Length))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the pin's type word against the list. A known vanilla icon name is first
        /// translated through s_typeAlias; any other pin uses its enum value's name. A null pin or
        /// an empty list never matches.
        /// </summary>
        private static bool MatchType(List<string> matches, Minimap.PinData pin)
        {
            if (pin == null || matches.Count == 0)
            {
                return false;
            }

            // For compatibility, treat known vanilla icons as their prior enum pin types
            string pinTypeString;
            // Checking the icon name first means an aliased icon matches by its alias even when
            // the enum value's name would differ.
            if (pin.m_icon?.name != null && s_typeAlias.ContainsKey(pin.m_icon.name))
            {
                pinTypeString = s_typeAlias[pin.m_icon.name];
            }
            else
            {
                // DynamicMarkers, and Valheim possibly in the future, use other non-enum types
                pinTypeString = pin.m_type.ToString();
            }

            return matches.Contains(pinTypeString);
        }

        /// <summary>
        /// Used only for the always-visible list. A pin qualifies either by its type word or by its
        /// exact pin name, whereas the ignored-types check uses type alone.
        /// </summary>
        private static bool MatchTypeOrName(List<string> matches, Minimap.PinData pin)
        {
            if (pin == null || matches.Count == 0)
            {
                return false;
            }

            if (MatchType(matches, pin))
            {
                return true;
            }

            // then check name alone since MatchType didn't
            return matches.Contains(pin.m_name);
        }

        /// <summary>
        /// Both ends are inclusive. With min 0 and max 300, distances of exactly 0 and exactly 300
        /// are both in bounds.
        /// </summary>
        private static bool IsInBounds(float dist, float min, float max)
        {
            return (dist <= max && dist >= min);
        }

        /// <summary>
        /// Runs after the player clicks the map's public-position toggle. A forced setting
        /// immediately overrides the click and is pushed to the server and the toggle.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnTogglePublicPosition))]
        static class Minimap_OnTogglePublicPosition_Patch
        {
            [HarmonyPostfix]
            static void Minimap_OnTogglePublicPosition_Postfix(Minimap __instance)
            {
                Log.Debug($"Minimap_OnTogglePublicPosition_Postfix");

                // Starts from the state the player just chose. Only the two forced settings
                // replace it.
                bool visibility_state = Minimap.instance.m_publicPosition.isOn;
                switch (Cfg.playerPinBehavior.Value)
                {
                    case PlayerPinBehavior.ForceOn:
                        visibility_state = true;
                        break;
                    case PlayerPinBehavior.ForceOff:
                        visibility_state = false;
                        break;
                    default:
                        // Follow Player Option and Normal operation
                        break;
                }
                // After updating toggle state, make it visible on the minimap and update m_publicPosition toggle state
                ZNet.instance.SetPublicReferencePosition(visibility_state);
                Minimap.instance.m_publicPosition.isOn = visibility_state;

                // The handler is detached while the config value is written, so the write does not
                // call ManagePinVisibility again. It is reattached straight after.
                Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged -= SettingChanged_ShowMyPlayerPin;
                Cfg.compassShowMyPlayerPin.Value = visibility_state;
                Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged += SettingChanged_ShowMyPlayerPin;
            }
        }

        /// <summary>
        /// On spawn, this caches the local player ID, which the compass uses to dim other owners'
        /// pins, and then applies the current pin visibility rules.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Player_OnSpawned_HC_Patch
        {
            [HarmonyPostfix]
            static void Player_OnSpawned_HC_Postfix(Player __instance)
            {
                Log.Debug($"Player_OnSpawned_HC_Postfix");
                s_localPlayerID = Game.instance.GetPlayerProfile().GetPlayerID();
                ManagePinVisibility();
            }
        }

        public static void SettingChanged_PlayerPinBehavior(object sender, EventArgs e)
        {
            ManagePinVisibility();
        }

        public static void SettingChanged_ShowMyPlayerPin(object sender, EventArgs e)
        {
            ManagePinVisibility();
        }

        /// <summary>
        /// Works out the self-pin state from the Show My Player Pin setting, with ForceOn or
        /// ForceOff taking priority. It then sends that state to the server, mirrors it on the map
        /// toggle when the large map exists, and writes it back to the setting.
        /// </summary>
        public static void ManagePinVisibility()
        {
            bool selfpin_state = Cfg.compassShowMyPlayerPin.Value;
            switch (Cfg.playerPinBehavior.Value)
            {
                case PlayerPinBehavior.ForceOn:
                    selfpin_state = true;
                    break;
                case PlayerPinBehavior.ForceOff:
                    selfpin_state = false;
                    break;
                default:
                    // Follow Player Option and Normal operation
                    break;
            }

            // Skipped when there is no network instance yet, for example before joining a world.
            if (ZNet.instance != null)
            {
                // Sending message to server to toggle self pin - enforced now
                ZNet.instance.SetPublicReferencePosition(selfpin_state);
            }
            // The toggle is only touched once the large map root exists.
            if (Minimap.instance?.m_largeRoot != null)
            {
                // Also update toggle button state since map button won't do it for us
                Minimap.instance.m_publicPosition.isOn = selfpin_state;
            }

            // If forced to be on or off, update the toggled state of Show My Player Pin
            // either with forced value, or user's option from before the override
            Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged -= SettingChanged_ShowMyPlayerPin;
            // Written with the handler detached, because this method is itself that handler's
            // target and would otherwise recurse.
            Cfg.compassShowMyPlayerPin.Value = selfpin_state;
            Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged += SettingChanged_ShowMyPlayerPin;
        }

        /// <summary>
        /// Only acts while the compass is enabled. When it is disabled, the parent stays off
        /// regardless of the show/hide value.
        /// </summary>
        public static void SettingChanged_ShowCompass(object sender, EventArgs e)
        {
            if (s_objectParent != null && Cfg.enableCompass.Value)
            {
                s_objectParent.SetActive(Cfg.showHideCompass.Value);
            }
        }

        /// <summary>
        /// The compass is visible only when both the enable setting and the show/hide setting are
        /// true.
        /// </summary>
        public static void SettingChanged_EnableCompass(object sender, EventArgs e)
        {
            if (s_objectParent != null)
            {
                s_objectParent.SetActive(Cfg.enableCompass.Value && Cfg.showHideCompass.Value);
            }
        }

        public static void SettingChanged_IgnoredNames(object sender, EventArgs e)
        {
            IgnoredNames();
        }

        /// <summary>
        /// Splits the comma list, trims each entry and sorts it by wildcard. For example, *fire is
        /// stored as suffix fire, fire* as prefix fire, and *fire* as fire in both lists. Empty
        /// entries are dropped by the split.
        /// </summary>
        public static void IgnoredNames()
        {
            s_ignoredNames.Clear();
            s_ignoredWildcardPrefixes.Clear();
            s_ignoredWildcardSuffixes.Clear();

            string[] names = Cfg.ignoredPinNames.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names)
            {
                string trimmedPin = name.Trim();

                // Check for wildcard
                if (trimmedPin.Contains("*"))
                {
                    // Check if wildcard is a prefix or suffix (or both?)
                    bool isSuffix = false;
                    bool isPrefix = false;
                    // A leading asterisk means the rest of the text must end the name, so it is a
                    // suffix pattern. A trailing asterisk makes it a prefix pattern. Both checks
                    // run on the same trimmed string, so an entry can become both.
                    if (trimmedPin.StartsWith("*"))
                    {
                        trimmedPin = trimmedPin.Substring(1);
                        isSuffix = true;
                    }
                    if (trimmedPin.EndsWith("*"))
                    {
                        trimmedPin = trimmedPin.Substring(0, trimmedPin.Length - 1);
                        isPrefix = true;
                    }

                    // Store with any * removed at the end
                    if (isSuffix)
                    {
                        s_ignoredWildcardSuffixes.Add(trimmedPin);
                    }
                    if (isPrefix)
                    {
                        s_ignoredWildcardPrefixes.Add(trimmedPin);
                    }

                    // Any entry containing an asterisk ends here. One whose asterisk is only in
                    // the middle, such as a*b, is added to neither wildcard list nor the exact
                    // list.
                    continue;
                }

                // No wildcards, store as is
                s_ignoredNames.Add(trimmedPin);
            }
        }

        public static void SettingChanged_IgnoredTypes(object sender, EventArgs e)
        {
            IgnoredTypes();
        }

        /// <summary>
        /// Rebuilds the ignored type words from the comma list, trimmed and without empty entries.
        /// Entries are compared case-sensitively against alias or enum names.
        /// </summary>
        public static void IgnoredTypes()
        {

            s_ignoredTypes.Clear();

            string[] types = Cfg.ignoredPinTypes.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string type in types)
            {
                s_ignoredTypes.Add(type.Trim());
            }
        }

        public static void SettingChanged_VisibleBehavior(object sender, EventArgs e)
        {
            VisibleBehavior();
        }

        /// <summary>
        /// Rebuilds the always-visible list from its comma setting in the same way as the ignored
        /// types.
        /// </summary>
        public static void VisibleBehavior()
        {
            s_alwaysVisible.Clear();
            string[] types = Cfg.alwaysVisible.Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string type in types)
            {
                s_alwaysVisible.Add(type.Trim());
            }
        }

        /// <summary>
        /// Cached mist result and the next time it may be recomputed. The mist test is throttled to
        /// once every two seconds.
        /// </summary>
        static bool s_player_in_mist = false;
        static float s_next_check = 0f;
        /// <summary>
        /// Game time until which the compass counts as in combat. It is pushed forward on every
        /// frame of attack, stagger or knockback.
        /// </summary>
        static float s_attack_done = 0f;

        /// <summary>
        /// Between checks the cached value is returned unchanged, so entering or leaving mist can
        /// take up to two seconds to register.
        /// </summary>
        private static bool IsInMist(Player player)
        {
            if (Time.time > s_next_check)
            {
                s_player_in_mist = ParticleMist.IsInMist(player.transform.position);
                s_next_check = Time.time + 2.0f;
            }
            if (Log.LogLevel >= ModVariables.DebugLogLevel && s_player_in_mist)
            {
                Log.Trace("In mist period.");
            }
            return s_player_in_mist;
        }

        // Check fog status based on fog value and time of day, if fog is on but the directional light is dim
        private static bool IsTooFoggy()
        {
            // Fog only counts when render fog is on and the environment's directional light
            // exists.
            bool fog_is_thick = false;

            if(RenderSettings.fog)
            {
                if (EnvMan.instance?.m_dirLight != null)
                {
                    // Density above 0.75 always counts as thick. Otherwise, density above 0.5
                    // counts only in dim light: density 0.6 with intensity 0.2 is thick, while
                    // density 0.6 with intensity 0.5 is not.
                    if (RenderSettings.fogDensity > 0.75)
                    {
                        fog_is_thick = true;
                    }
                    else if (EnvMan.instance.m_dirLight.intensity < 0.25 && RenderSettings.fogDensity > 0.50)
                    {
                        fog_is_thick = true;
                    }
                }
            }

            if (Log.LogLevel >= ModVariables.DebugLogLevel && fog_is_thick)
            {
                Log.Trace($"Obscuring fog {RenderSettings.fogDensity} light {EnvMan.instance.m_dirLight.intensity}");
            }

            return fog_is_thick;
        }

        /// <summary>
        /// For example, with a delay of 5 and a last attack frame at time 100, this returns true
        /// until time 105. It is only called while hiding in combat is enabled, because the Update
        /// condition short-circuits before it otherwise.
        /// </summary>
        private static bool IsAttacking(Player player)
        {
            if (player.InAttack() || player.IsStaggering() || player.IsKnockedBack())
            {
                s_attack_done = Time.time + Cfg.hideCompassInCombatDelay.Value;
            }
            bool combat_period = Time.time < s_attack_done;

            if (Log.LogLevel >= ModVariables.DebugLogLevel && combat_period)
            {
                Log.Trace("Within combat period.");
            }
            
            return combat_period;
        }
        /// <summary>
        /// Returns null when the cloned prefab has no Checked child carrying an Image. The
        /// UpdatePins postfix then tries again on its next run, because the cached sprite is still
        /// null.
        /// </summary>
        private static Sprite GetCheckedSprite(GameObject spritePrefab)
        {
            // Clones the map's pin prefab and takes the sprite of its "Checked" child for the
            // check overlay; the clone is destroyed again.
            GameObject clone = UnityEngine.Object.Instantiate(spritePrefab);
            Sprite checkedSprite = clone?.transform?.Find("Checked")?.gameObject.GetComponent<Image>()?.sprite;
            UnityEngine.Object.Destroy(clone);
            Log.Debug(checkedSprite == null ? "Couldn't get checked sprite" : "Got checked sprite");
            return checkedSprite;
        }

        // Use a separate overlay so the icon can show checked state independently
        private static void SetCheckedOverlay(GameObject po, Color baseColor, bool active, float alphaMultiplier = 1f)
        {
            // Keep UI tidy: always have a child named "checked"
            if (s_dmm.CheckedMarkerSprite == null)
                return;

            // The overlay child is created once and reused; its colour follows the pin each call.
            Transform t = po.transform.Find("checked");
            GameObject checkGO;
            // The overlay object is built only on the first call for a pin object. Later calls
            // find it by name and only update its colour and active state.
            if (t == null)
            {
                checkGO = new GameObject("checked");
                RectTransform r = checkGO.AddComponent<RectTransform>();
                r.SetParent(po.transform, false);
                // Anchors from 0 to 1 with zero offsets stretch the overlay to cover exactly the
                // pin's rectangle, whatever the pin's scale.
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = Vector2.zero;
                r.offsetMax = Vector2.zero;
                r.anchoredPosition = Vector2.zero;
                r.localScale = Vector3.one;

                Image img = checkGO.AddComponent<Image>();
                img.raycastTarget = false;
                img.preserveAspect = true;
                img.type = Image.Type.Simple;
                img.material = null;
                img.sprite = s_dmm.CheckedMarkerSprite;

                // Placing the overlay as the last sibling makes it draw above any earlier
                // children.
                checkGO.transform.SetAsLastSibling();
            }
            else
            {
                checkGO = t.gameObject;
            }
            // The base colour's alpha is scaled by the given multiplier. For example, red passed
            // with a pin alpha of 0.8 gives an overlay alpha of 0.8, so dimmed pins get a dimmed
            // mark.
            Color c = baseColor;
            c.a *= alphaMultiplier;
            checkGO.GetComponent<Image>().color = c;

            // SetActive is called only when the state actually differs.
            if (checkGO.activeInHierarchy != active)
                checkGO.SetActive(active);
        }

        /// <summary>
        /// Builds the compass tree on the current HUD instance.
        /// </summary>
        internal static void ConfigureHUD()
        {
            ConfigHUD(Hud.m_instance);
        }

        /// <summary>
        /// Builds the tree Compass, then Mask, then the strip Image, the optional CenterMark and
        /// Pins. The strip, mark and pins all sit under the Mask, so they are clipped to the mask
        /// sprite. Each call creates a new tree and stores it in the static fields.
        /// </summary>
        internal static void ConfigHUD(Hud hudInstance)
        {
            // Create Parent
            s_objectParent = new GameObject();
            s_objectParent.name = "Compass";

            RectTransform objectParentTransform = s_objectParent.AddComponent<RectTransform>();
            objectParentTransform.SetParent(hudInstance.m_rootObject.transform, false);

            // Create masking object
            GameObject objectMask = new GameObject();
            objectMask.name = "Mask";
            RectTransform objectMaskTransform = objectMask.AddComponent<RectTransform>();
            objectMaskTransform.SetParent(s_objectParent.transform, false);
            // The mask takes the compass sprite's size, or zero when that sprite failed to load,
            // and is scaled by the compass scale setting.
            objectMaskTransform.sizeDelta = s_spriteCompass == null ? Vector2.zero : new Vector2(s_spriteCompass.rect.width, s_spriteCompass.rect.height);
            objectMaskTransform.localScale = Vector3.one * Cfg.compassScale.Value;
            objectMaskTransform.anchoredPosition = Vector2.zero;

            Image objectMaskImage = objectMask.AddComponent<Image>();
            objectMaskImage.sprite = s_spriteMask;
            objectMaskImage.preserveAspect = true;

            // With the mask graphic hidden, the Mask component only clips its children to the
            // sprite's shape and draws nothing itself.
            Mask objectMaskMask = objectMask.AddComponent<Mask>();
            objectMaskMask.showMaskGraphic = false;

            // Create compass object
            s_objectCompass = new GameObject();
            s_objectCompass.name = "Image";
            RectTransform objectCompassTransform = s_objectCompass.AddComponent<RectTransform>();
            objectCompassTransform.SetParent(objectMask.transform, false);
            objectCompassTransform.localScale = Vector3.one;
            objectCompassTransform.anchoredPosition = Vector2.zero;
            objectCompassTransform.sizeDelta = s_spriteCompass == null ? Vector2.zero : new Vector2(s_spriteCompass.rect.width, s_spriteCompass.rect.height);

            Image objectCompassImage = s_objectCompass.AddComponent<Image>();
            objectCompassImage.sprite = s_spriteCompass;
            objectCompassImage.preserveAspect = true;

            // The center mark is optional. When its image did not load, the field stays unset and
            // the Update postfix logs that the center is null.
            if (s_spriteCenter != null)
            {
                s_objectCenterMark = new GameObject();
                s_objectCenterMark.name = "CenterMark";
                RectTransform objectCenterTransform = s_objectCenterMark.AddComponent<RectTransform>();
                objectCenterTransform.SetParent(objectMask.transform, false);
                objectCenterTransform.localScale = Vector3.one;
                objectCenterTransform.anchoredPosition = Vector2.zero;
                objectCenterTransform.sizeDelta = new Vector2(s_spriteCenter.rect.width, s_spriteCenter.rect.height);

                Image objectCenterImage = s_objectCenterMark.AddComponent<Image>();
                objectCenterImage.sprite = s_spriteCenter;
                objectCenterImage.preserveAspect = true;
            }

            // Create pin parent object
            s_objectPins = new GameObject();
            s_objectPins.name = "Pins";
            RectTransform objectPinsTransform = s_objectPins.AddComponent<RectTransform>();
            objectPinsTransform.SetParent(objectMask.transform, false);
            objectPinsTransform.localScale = Vector3.one;
            objectPinsTransform.anchoredPosition = Vector2.zero;
            // The pin container is sized to the mask sprite, so pin positions are measured from
            // the mask's centre.
            objectPinsTransform.sizeDelta = s_spriteMask == null ? Vector2.zero : new Vector2(s_spriteMask.rect.width, s_spriteMask.rect.height);

            // Applies the same enable-and-show rule as SettingChanged_EnableCompass.
            s_objectParent.SetActive(Cfg.enableCompass.Value && Cfg.showHideCompass.Value);
        }

        /// <summary>
        /// The toggle key is accepted only when no chat, console, text input, store or text viewer
        /// has focus and the player is not in free-fly, a cutscene, bed, teleport or death. A
        /// missing text viewer also blocks the key.
        /// </summary>
        private static bool OkToKey(Player player)
        {
            return (!Chat.instance.HasFocus()
                && !global::Console.IsVisible()
                && TextViewer.instance != null
                && !TextViewer.instance.IsVisible()
                && !GameCamera.InFreeFly()
                && !TextInput.IsVisible()
                && !StoreGui.IsVisible()
                && !player.InCutscene()
                && !player.InBed()
                && !player.IsTeleporting()
                && !player.IsDead());
        }

        /// <summary>
        /// Copies the current map public-position toggle into the Show My Player Pin setting, with
        /// the change handler detached so that the copy does not push anything back to the server.
        /// </summary>
        private static void SetInitialPlayerPinCfgVisibility()
        {
            // Check the existing setting by reading the value of the minimap toggle
            if (Minimap.instance != null)
            {
                // Normal operation, set it initially
                Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged -= SettingChanged_ShowMyPlayerPin;
                Cfg.compassShowMyPlayerPin.Value = Minimap.instance.m_publicPosition.isOn; // Read current state of player toggle
                Cfg.compassShowMyPlayerPin.ConfigEntry.SettingChanged += SettingChanged_ShowMyPlayerPin;
            }
        }

        [HarmonyPatch(typeof(Hud), "Awake")]
        internal static class HudAwakeCompassPatch
        {
            /// <summary>
            /// Loads the images in a chain: the mask is only tried after the compass loads, and the
            /// center mark only after the mask. A missing compass therefore leaves all three
            /// sprites null, and the Update postfix then stops before drawing.
            /// </summary>
            internal static void Postfix(Hud __instance)
            {
                Log.Debug("Hud_Awake_Postfix");
                try
                {
                    if (s_imageHelper.TryLoadImage(FILE_COMPASS, 1, 1, true, out Texture2D compassTexture) && compassTexture.width > 0)
                    {
                        float maskPivotX = compassTexture.width / 2f;
                        s_spriteCompass = s_imageHelper.LoadSprite(compassTexture, 100f);

                        if (s_imageHelper.TryLoadImage(FILE_MASK, 1, 1, true, out Texture2D maskTexture) && maskTexture.width > 0)
                        {
                            // The mask sprite is built with half the compass texture width and the
                            // mask texture height as extra arguments, alongside the same 100
                            // pixels-per-unit as the other sprites.
                            s_spriteMask = s_imageHelper.LoadSprite(maskTexture, null, maskPivotX, maskTexture.height, 100f);

                            if (s_imageHelper.TryLoadImage(FILE_CENTER, 1, 1, true, out Texture2D centerTexture) && centerTexture.width > 0)
                            {
                                s_spriteCenter = s_imageHelper.LoadSprite(centerTexture, 100f);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Could not load compass images");
                    Log.Error(ex);
                    // Destroying the plugin component on a load error makes s_instance compare
                    // equal to null, so the Update postfix does nothing from then on. The return
                    // also skips building the HUD tree.
                    UnityEngine.Object.Destroy(s_instance);
                    return;
                }

                ConfigHUD(__instance);
            }
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        static class HudUpdateCompassPatch
        {
            [HarmonyPostfix]
            static void Hud_Update_Postfix(Hud __instance)
            {
                if (s_instance == null)
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                if (!Cfg.enableCompass.Value || player == null)
                {
                    return;
                }

                // Each hide option is tested only when enabled, because of the || and &&
                // short-circuits. This is why the combat timer and the mist cache update only
                // while their options are on.
                bool showCompass = Cfg.showHideCompass.Value
                    && (!Cfg.hideCompassIndoors.Value || !player.InInterior())
                    && (!Cfg.hideCompassWhileRunning.Value || !player.IsRunning())
                    && (!Cfg.hideCompassInCombat.Value || !IsAttacking(player))
                    && (!Cfg.hideCompassInMist.Value || !IsInMist(player))
                    && (!Cfg.hideCompassInFog.Value || !IsTooFoggy())
                    && (!Cfg.hideCompassWhileMapOpen.Value || !Minimap.instance.m_largeRoot.activeSelf)
                    && Hud.instance.IsVisible();

                // Visibility is applied before the sprite checks, so a hidden compass is switched
                // off even when the images are missing.
                if (s_objectParent.activeInHierarchy != showCompass)
                {
                    s_objectParent.SetActive(showCompass);
                }

                if (!showCompass)
                {
                    return;
                }

                if (s_spriteCompass == null)
                {
                    Log.Debug("Compass is null");
                    return;
                }

                if (s_spriteMask == null)
                {
                    Log.Debug("Mask is null");
                    return;
                }

                // Heading in radians, negated so the strip scrolls the opposite way
                float angle;
                // The heading comes either from the player's body or from the camera. The same
                // choice is made later when computing each pin's bearing, so the strip and the
                // pins stay consistent.
                if (Cfg.compassUsePlayerDirection.Value)
                {
                    angle = Player.m_localPlayer.transform.eulerAngles.y;
                }
                else
                {
                    angle = GameCamera.instance.transform.eulerAngles.y;
                }
                // Folds the angle into the range from -180 to 180. For example, 270 becomes -90,
                // and after the negated radian conversion it becomes +pi/2.
                if (angle > 180f)
                {
                    angle -= 360f;
                }
                angle *= -Mathf.Deg2Rad;

                Rect compassRect = s_objectCompass.GetComponent<Image>().sprite.rect;

                float guiScale = 1f;
                // Uses the scale factor of the canvas named LoadingGUI when one is registered, and
                // otherwise 1. It only affects the vertical placement below.
                CanvasScaler canvasScaler = GuiScaler.m_scalers?.Find(scaler => scaler.m_canvasScaler.name == "LoadingGUI")?.m_canvasScaler;
                if (canvasScaler != null)
                {
                    guiScale = canvasScaler.scaleFactor;
                }

                // One full turn shifts the strip by half its sprite width, with a fixed offset of
                // an eighth of the width. For a width of 2000, heading 0 gives x = -250 and
                // heading 90 degrees gives x = -500.
                s_objectCompass.GetComponent<RectTransform>().localPosition = Vector3.right * (compassRect.width / 2f) * angle / (Mathf.PI * 2f) - new Vector3(compassRect.width * 0.125f, 0f, 0f);
                s_objectCompass.GetComponent<Image>().color = Cfg.colorCompass.Value;
                s_objectParent.GetComponent<RectTransform>().localScale = Vector3.one * Cfg.compassScale.Value;

                // For example, a sprite height of 80, GUI scale 1 and compass scale 0.75 give a
                // half height of 30. On a 1080-pixel screen with Y offset 0, the compass centre
                // sits at y = 1050, horizontally centred.
                int halfHeight = Mathf.RoundToInt(compassRect.height * guiScale * Cfg.compassScale.Value / 2f);
                s_objectParent.GetComponent<RectTransform>().position = new Vector3(Screen.width / 2, Screen.height - halfHeight - Cfg.compassYOffset.Value, 0f);

                if (s_objectCenterMark != null)
                {
                    if (Cfg.compassShowCenterMark.Value)
                    {
                        s_objectCenterMark.GetComponent<Image>().color = Cfg.colorCenterMark.Value;
                    }
                    if (s_objectCenterMark.activeInHierarchy != Cfg.compassShowCenterMark.Value)
                    {
                        s_objectCenterMark.SetActive(Cfg.compassShowCenterMark.Value);
                    }
                }
                else
                {
                    Log.Debug("Center is null");
                }

                // Every existing pin object is stale until a pin claims it
                List<string> staleNames = new List<string>();
                foreach (Transform child in s_objectPins.transform)
                {
                    staleNames.Add(child.name);
                }

                // Gathers ordinary pins, location pins, other players' pins unless ForceOff is
                // set, the death pin if any, and dynamic pins if enabled.
                List<Minimap.PinData> pins = new List<Minimap.PinData>();
                pins.AddRange(Minimap.instance.m_pins);
                pins.AddRange(Minimap.instance.m_locationPins.Values);
                if (Cfg.playerPinBehavior.Value != PlayerPinBehavior.ForceOff)
                {
                    pins.AddRange(Minimap.instance.m_playerPins);
                }
                Minimap.PinData deathPin = Minimap.instance.m_deathPin;
                if (deathPin != null)
                {
                    pins.Add(deathPin);
                }
                if (Cfg.showDynamicPinsOnCompass.Value)
                {
                    pins.AddRange(s_dmm.PinData);
                }

                Transform playerTransform = Player.m_localPlayer.transform;

                // This is the distance at which the pin scale would reach zero. With a maximum of
                // 300 and a minimum scale of 0.25 it is 400. When the minimum scale is 1 or more
                // it stays 0 and is not used.
                float scaleDistance = 0f;
                if (1f - Cfg.scalePinsMin.Value > 0f)
                {
                    scaleDistance = Cfg.distancePinsMax.Value / (1f - Cfg.scalePinsMin.Value);
                }

                foreach (Minimap.PinData pin in pins)
                {
                    // Pins whose icon type is filtered off on the map are skipped before their
                    // name is claimed, so any existing object for them is destroyed at the end of
                    // the frame.
                    if (!Minimap.instance.m_visibleIconTypes[(int)pin.m_type])
                    {
                        continue;
                    }

                    // Pins whose positions print to the same string share one object, and each one
                    // processed restyles it in turn.
                    string pinObjectName = pin.m_pos.ToString();
                    // The name is claimed before the show check, so a pin that is merely out of
                    // range or ignored keeps its object (deactivated) instead of having it
                    // destroyed.
                    staleNames.Remove(pinObjectName);
                    Transform pinTransform = s_objectPins.transform.Find(pinObjectName);

                    float distance = Vector3.Distance(playerTransform.position, pin.m_pos);
                    bool alwaysVisible = MatchTypeOrName(s_alwaysVisible, pin);
                    bool ignoredType = MatchType(s_ignoredTypes, pin);
                    bool ignoredName = MatchNameOrWildcard(s_ignoredNames, s_ignoredWildcardPrefixes, s_ignoredWildcardSuffixes, pin.m_name);

                    bool showPin = false;
                    // Ignoring by type or by name always wins. Otherwise a pin shows when it is
                    // always visible or lies within the minimum and maximum distances.
                    if (!ignoredType && !ignoredName)
                    {
                        if (alwaysVisible || IsInBounds(distance, Cfg.distancePinsMin.Value, Cfg.distancePinsMax.Value))
                        {
                            showPin = true;
                        }
                    }

                    // Only existing objects are switched here. A new object is created further
                    // down, and only for pins that are shown.
                    if (pinTransform != null)
                    {
                        pinTransform.gameObject.SetActive(showPin);
                    }

                    if (!showPin)
                    {
                        continue;
                    }

                    Vector3 localPos;
                    if (Cfg.compassUsePlayerDirection.Value)
                    {
                        localPos = playerTransform.InverseTransformPoint(pin.m_pos);
                    }
                    else
                    {
                        localPos = GameCamera.instance.transform.InverseTransformPoint(pin.m_pos);
                    }
                    // This is the bearing relative to the facing direction: a pin straight ahead
                    // gives 0, and a pin directly to the right gives +pi/2.
                    angle = Mathf.Atan2(localPos.x, localPos.z);

                    GameObject pinObject;
                    RectTransform pinRect;
                    Image pinImage;
                    if (pinTransform == null)
                    {
                        if (Log.LogLevel >= ModVariables.DebugLogLevel)
                        {
                            Log.Trace($"Adding new pin object for name {pin.m_name} type {pin.m_type} icon {pin.m_icon?.name} distance {distance} always show {alwaysVisible}");
                        }

                        pinObject = new GameObject();
                        pinObject.name = pin.m_pos.ToString();
                        pinRect = pinObject.AddComponent<RectTransform>();
                        pinRect.SetParent(s_objectPins.transform, false);
                        pinRect.anchoredPosition = Vector2.zero;
                        pinImage = pinObject.AddComponent<Image>();
                    }
                    else
                    {
                        pinObject = pinTransform.gameObject;
                        pinRect = pinTransform.GetComponent<RectTransform>();
                        pinImage = pinTransform.GetComponent<Image>();
                    }

                    // Continuing the earlier example with a scale distance of 400: a pin at 300
                    // gets (400-300)/400 = 0.25 and a pin at 0 gets 1. Always-visible pins stay at
                    // 1. The result is then halved and multiplied by the pin scale setting.
                    float pinScale = alwaysVisible ? 1f : (Cfg.scalePinsMin.Value < 1f ? (scaleDistance - distance) / scaleDistance : 1f);
                    pinRect.localScale = Vector3.one * pinScale * 0.5f * Cfg.scalePins.Value;
                    pinImage.color = Cfg.colorPins.Value;
                    pinImage.sprite = pin.m_icon;

                    // When enabled, pins named exactly Ship, Cart, Portal or ActivePortal get
                    // their own configured colours in place of the common pin colour.
                    if (Cfg.useDynamicColorsOnCompass.Value)
                    {
                        switch (pin.m_name)
                        {
                            case "Ship":
                                pinImage.color = Cfg.shipColor.Value;
                                break;
                            case "Cart":
                                pinImage.color = Cfg.cartColor.Value;
                                break;
                            case "Portal":
                                pinImage.color = Cfg.portalColor.Value;
                                break;
                            case "ActivePortal":
                                pinImage.color = Cfg.activePortalColor.Value;
                                break;
                        }
                    }

                    // Dim pins owned by other players
                    if (pin.m_ownerID != 0L && pin.m_ownerID != s_localPlayerID)
                    {
                        // A pin owned by another player keeps 70% of each colour channel and 80%
                        // of its alpha. For example, white becomes (0.7, 0.7, 0.7, 0.8). Pins with
                        // owner 0 are left as they are.
                        Color pinColor = pinImage.color;
                        pinImage.color = new Color(pinColor.r * 0.7f, pinColor.g * 0.7f, pinColor.b * 0.7f, pinColor.a * 0.8f);
                    }

                    // Uses the same half-width-per-turn scale as the strip. For a 2000-wide
                    // sprite, a pin at +pi/2 sits 250 units right of centre.
                    pinRect.localPosition = Vector3.right * (compassRect.width / 2f) * angle / (Mathf.PI * 2f);

                    // The checked overlay is drawn only once the checked sprite has been found, in
                    // red at the pin's current alpha, and shown only while the pin is checked.
                    if (s_dmm.CheckedMarkerSprite != null)
                    {
                        SetCheckedOverlay(pinObject, Color.red, pin.m_checked, pinImage.color.a);
                    }
                }

                // Destroys the objects of pins that were not claimed this frame, such as removed
                // pins or pins whose icon type is filtered off.
                foreach (string staleName in staleNames)
                {
                    UnityEngine.Object.Destroy(s_objectPins.transform.Find(staleName).gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        static class Minimap_UpdatePins_Patch
        {
            [HarmonyPostfix]
            static void Minimap_UpdatePins_HC_Postfix(Minimap __instance)
            {
                Log.Trace("Minimap_UpdatePins_HC_Postfix");
                // Keeps retrying on each map pin update until the checked sprite is found. After
                // that, it is cached on the dynamic marker helper.
                if (s_dmm.CheckedMarkerSprite == null)
                {
                    s_dmm.CheckedMarkerSprite = GetCheckedSprite(__instance.m_pinPrefab);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        public static class Player_Update_Patch
        {
            /// <summary>
            /// Runs before every player update, but only acts for the local player and only when
            /// OkToKey allows input. Pressing the toggle key flips the show/hide setting.
            /// </summary>
            static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && OkToKey(__instance) && Cfg.compassToggle.IsKeyPressed())
                {
                    Cfg.showHideCompass.Value = !Cfg.showHideCompass.Value;
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
        static class Minimap_ToggleIconFilter_Patch
        {
            /// <summary>
            /// Only logs the pin type whose filter is being toggled, and then lets the original
            /// method run.
            /// </summary>
            [HarmonyPrefix]
            static void Minimap_ToggleIconFilter_Prefix(Minimap __instance, Minimap.PinType type)
            {
                Log.Debug($"Minimap_ToggleIconFilter_Patch_Prefix PinType {type}");
            }
        }
    }
}
