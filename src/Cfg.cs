/*
 * Declares every compass, pin, naming and logging setting as a static field and fills them in a
 * single call to BepInExConfig with the plugin instance. Some settings are plain BepInEx
 * ConfigEntry values that are read directly. The others are DelegatedConfigEntry wrappers: each is
 * created first, with an optional callback into HUDCompass, DynamicMapMarkers or Logging and a
 * true/false flag, and its ConfigEntry is assigned only later from Config.Bind. The call order in
 * BepInExConfig is ServerConfiguration setup, then wrapper construction, then the log level bind,
 * then every other bind, and finally the config watcher.
 */
using BepInEx;
using BepInEx.Configuration;
using soldavex.ModSdk;
using static soldavex.ModSdk.Logging;
using UnityEngine;

namespace soldavex.ValheimMods {

    /// <summary>
    /// All members are static, so the settings are shared process-wide and read as Cfg.field. Each
    /// call to BepInExConfig replaces every field with newly created wrappers and newly bound
    /// entries.
    /// </summary>
    internal class Cfg {

        /// <summary>
        /// A DelegatedConfigEntry field gets its wrapper object early in BepInExConfig, but it only
        /// gets its ConfigEntry at its own Bind line further down that method.
        /// </summary>
        internal static DelegatedConfigEntry<bool> enableCompass;
        internal static DelegatedConfigEntry<bool> showHideCompass;
        /// <summary>
        /// Plain ConfigEntry fields are assigned straight from Config.Bind. They carry no callback
        /// and no flag, so readers use their Value directly.
        /// </summary>
        internal static ConfigEntry<Color> colorCompass = null;
        internal static ConfigEntry<Color> colorPins = null;
        internal static ConfigEntry<Color> colorCenterMark = null;
        internal static ConfigEntry<bool> compassUsePlayerDirection = null;
        internal static ConfigEntry<int> compassYOffset = null;
        internal static ConfigEntry<float> compassScale = null;
        internal static ConfigEntry<float> scalePinsMin = null;

        internal static ConfigEntry<float> scalePins = null;
        internal static ConfigEntry<bool> compassShowCenterMark = null;
        internal static DelegatedConfigEntry<BepInEx.Configuration.KeyboardShortcut> compassToggle;
        private static KeyCode[] keyModifiers = new KeyCode[] { KeyCode.LeftAlt };
        /// <summary>
        /// The default toggle is C with Left Alt held. Static field initializers run in textual
        /// order, so keyModifiers must stay declared above this line or it would still be null when
        /// this shortcut is built.
        /// </summary>
        internal static BepInEx.Configuration.KeyboardShortcut keyConfigItemDefault = new BepInEx.Configuration.KeyboardShortcut(KeyCode.C, keyModifiers);
        internal static ConfigEntry<bool> hideCompassWhileMapOpen;
        internal static DelegatedConfigEntry<string> ignoredPinNames;
        internal static DelegatedConfigEntry<string> ignoredPinTypes;
        internal static DelegatedConfigEntry<string> alwaysVisible;
        internal static DelegatedConfigEntry<int> distancePinsMin;
        internal static DelegatedConfigEntry<int> distancePinsMax;

        /// <summary>
        /// Defaults to PlayerChoice at its Bind. Its description says any other value overrides
        /// compassShowMyPlayerPin.
        /// </summary>
        internal static DelegatedConfigEntry<HUDCompass.PlayerPinBehavior> playerPinBehavior;
        internal static DelegatedConfigEntry<bool> compassShowMyPlayerPin;

        internal static DelegatedConfigEntry<bool> showShips;
        internal static DelegatedConfigEntry<bool> showCarts;
        internal static DelegatedConfigEntry<bool> showPortals;
        internal static ConfigEntry<bool> useDynamicColorsOnCompass;
        internal static ConfigEntry<Color> activePortalColor;
        internal static ConfigEntry<Color> portalColor;
        internal static ConfigEntry<Color> shipColor;
        internal static ConfigEntry<Color> cartColor;
        internal static DelegatedConfigEntry<bool> showDynamicPinsOnMap;
        internal static DelegatedConfigEntry<bool> showDynamicPinsOnCompass;
        internal static DelegatedConfigEntry<bool> showDynamicNamesOnMap;

        internal static DelegatedConfigEntry<float> playerPinUpdateInterval;
        internal static DelegatedConfigEntry<bool> hideCompassIndoors;
        internal static DelegatedConfigEntry<bool> hideCompassInCombat;
        internal static DelegatedConfigEntry<float> hideCompassInCombatDelay;
        internal static DelegatedConfigEntry<bool> hideCompassInFog;
        internal static DelegatedConfigEntry<bool> hideCompassInMist;
        internal static DelegatedConfigEntry<bool> hideCompassWhileRunning;
        internal static ConfigEntry<bool> autoDeleteDeathPin;

        // --------------- Dynamic Names
        internal static DelegatedConfigEntry<bool> allowRenaming;
        internal static DelegatedConfigEntry<int> maxChars;
        internal static DelegatedConfigEntry<BepInEx.Configuration.KeyboardShortcut> useModifier;
        /// <summary>
        /// The default naming modifier is Left Shift alone, with no extra modifier keys. It is
        /// bound in section M.
        /// </summary>
        private static BepInEx.Configuration.KeyboardShortcut useModifierDefault = new BepInEx.Configuration.KeyboardShortcut(KeyCode.LeftShift);

        // ---------------- Internal Plumbing
        internal static DelegatedConfigEntry<LogLevels> debugLevel;

        // ---------------------------------------

        public static void BepInExConfig(BaseUnityPlugin _instance) {
            // Runs first, before any wrapper is constructed or any entry is bound, and hands
            // ServerConfiguration the plugin's ConfigFile and the plugin itself.
            // ModSdk.ServerConfiguration here and ServerConfiguration at the end of the method
            // name the same type through the using directive.
            ModSdk.ServerConfiguration.Instance.Setup(_instance.Config, _instance);

            // Wrappers are created before any binding. The optional first argument is a
            // HUDCompass, DynamicMapMarkers or Logging method given as the callback. The bool flag
            // lines up with the description text: every wrapper made with true has a Bind
            // description ending in '@', and every one made with false has none. When you add a
            // setting, keep the flag and the marker in step.
            enableCompass = new DelegatedConfigEntry<bool>(HUDCompass.SettingChanged_EnableCompass, true);
            showHideCompass = new DelegatedConfigEntry<bool>(HUDCompass.SettingChanged_ShowCompass, false);
            // Built with neither a callback nor the true flag, like useModifier. Its shortcut
            // default comes from keyConfigItemDefault when it is bound.
            compassToggle = new DelegatedConfigEntry<BepInEx.Configuration.KeyboardShortcut>(false);

            ignoredPinNames = new DelegatedConfigEntry<string>(HUDCompass.SettingChanged_IgnoredNames, true);
            ignoredPinTypes = new DelegatedConfigEntry<string>(HUDCompass.SettingChanged_IgnoredTypes, true);
            alwaysVisible = new DelegatedConfigEntry<string>(HUDCompass.SettingChanged_VisibleBehavior, true);
            // Built without a callback. The min and max distances are later bound with defaults 1
            // and 300 and with no AcceptableValueRange, so any int in the config file is taken as
            // is.
            distancePinsMin = new DelegatedConfigEntry<int>(true);
            distancePinsMax = new DelegatedConfigEntry<int>(true);
            playerPinBehavior = new DelegatedConfigEntry<HUDCompass.PlayerPinBehavior>(HUDCompass.SettingChanged_PlayerPinBehavior, true);
            compassShowMyPlayerPin = new DelegatedConfigEntry<bool>(HUDCompass.SettingChanged_ShowMyPlayerPin, false);

            showShips = new DelegatedConfigEntry<bool>(true);
            showCarts = new DelegatedConfigEntry<bool>(true);
            showPortals = new DelegatedConfigEntry<bool>(true);
            // The map pins switch and the map names switch below share the same DynamicMapMarkers
            // callback. They differ only in the flag, true here and false for the names switch.
            showDynamicPinsOnMap = new DelegatedConfigEntry<bool>(DynamicMapMarkers.SettingChanged_MapPins, true);
            showDynamicNamesOnMap = new DelegatedConfigEntry<bool>(DynamicMapMarkers.SettingChanged_MapPins, false);
            showDynamicPinsOnCompass = new DelegatedConfigEntry<bool>(true);
            playerPinUpdateInterval = new DelegatedConfigEntry<float>(true);
            hideCompassIndoors = new DelegatedConfigEntry<bool>(true);
            hideCompassInCombat = new DelegatedConfigEntry<bool>(true);
            hideCompassInCombatDelay = new DelegatedConfigEntry<float>(true);
            hideCompassInFog = new DelegatedConfigEntry<bool>(true);
            hideCompassInMist = new DelegatedConfigEntry<bool>(true);
            hideCompassWhileRunning = new DelegatedConfigEntry<bool>(true);

            allowRenaming = new DelegatedConfigEntry<bool>(true);
            maxChars = new DelegatedConfigEntry<int>(true);
            useModifier = new DelegatedConfigEntry<BepInEx.Configuration.KeyboardShortcut>(false);

            // Advanced Mod setup
            debugLevel = new DelegatedConfigEntry<LogLevels>(Logging.ChangeLogging, false);
            // The log level is bound before every other entry, under section "Z - Utility", with a
            // default of Info.
            debugLevel.ConfigEntry = _instance.Config.Bind<LogLevels>("Z - Utility", "LogLevel", LogLevels.Info, "Controls the level of information contained in the log");
            // Pushes the bound level into Logging right away. The level read from the config file
            // then applies to everything the rest of this method logs.
            Logging.Instance.LogLevel = debugLevel.Value;

            // ---------------------------------------------------
            enableCompass.ConfigEntry = _instance.Config.Bind<bool>("A - HUD Compass", "Enable Compass", true, "Enable or Disable the Compass HUD.@");
            // The wrapper was built with false, yet the bound default is true, so a fresh config
            // shows the compass. The Toggle Compass key bound later lets players change this in
            // game.
            showHideCompass.ConfigEntry = _instance.Config.Bind<bool>("A - HUD Compass", "Show Compass", true, "Show or Hide the HUD compass. Use the Toggle Compass key to change in-game.");
            compassUsePlayerDirection = _instance.Config.Bind("B - Compass Display", "Use Player Direction", false, "Orient the compass based on the direction the player is facing, rather than the middle of the screen.");
            // AcceptableValueRange makes BepInEx keep the scale between 0.5 and 3. For example, a
            // file value of 5 is read as 3 and a value of 0.2 as 0.5.
            compassScale = _instance.Config.Bind("B - Compass Display", "Compass Scale", 0.75f, new ConfigDescription("Sets the overall scale of the compass on the screen", new AcceptableValueRange<float>(0.5f, 3f)));
            compassYOffset = _instance.Config.Bind<int>("B - Compass Display", "Offset (Y)", 0, "Offset from the top of the screen in pixels.");
            // Both distance bounds take plain ints with no range check. The defaults give a
            // visible band from 1 to 300.
            distancePinsMin.ConfigEntry = _instance.Config.Bind<int>("B - Compass Display", "Distance (Minimum)", 1, "Minimum distance from pin to show on compass.@");
            distancePinsMax.ConfigEntry = _instance.Config.Bind<int>("B - Compass Display", "Distance (Maximum)", 300, "Maximum distance from pin to show on compass.@");
            playerPinBehavior.ConfigEntry = _instance.Config.Bind<HUDCompass.PlayerPinBehavior>("B - Compass Display", "Player Pin Visibility", HUDCompass.PlayerPinBehavior.PlayerChoice, "Force player pins (multiplayer) to appear or not appear on the compass and map, or let the player decide. Overrides Show My Player Pin if not set to PlayerChoice.@");
            compassShowMyPlayerPin.ConfigEntry = _instance.Config.Bind<bool>("B - Compass Display", "Show My Player Pin", true, "Shows or hides your player pin (multiplayer) on the compass if playing no-map where visibility setting is not available. Overriden by server if Player Pin Behavior is not set to PlayerChoice.");
            // The pin scale is held to the range 0.5 to 4 with a default of 1. Unlike this entry,
            // the minimum pin size on the next line has no range attached.
            scalePins = _instance.Config.Bind("B - Compass Display", "Pins Scale", 1f, new ConfigDescription("Sets the overall scale of the pins on the on the screen", new AcceptableValueRange<float>(0.5f, 4f)));
            scalePinsMin = _instance.Config.Bind("B - Compass Display", "Minimum Pin Size", 0.25f, "Enlarge or shrink the scale of the pins at their furthest visible distance.");
            compassShowCenterMark = _instance.Config.Bind("B - Compass Display", "Show Center Mark", false, "(Optional) Show center mark graphic.");
            hideCompassWhileMapOpen = _instance.Config.Bind<bool>("B - Compass Display", "Hide HUD While Map Open", true, "Hide the HUD display while the large map is open.");

            // Stored as one comma-separated string. The default lists four names, and matching
            // against pins is done by the HUDCompass callback passed to this wrapper.
            ignoredPinNames.ConfigEntry = _instance.Config.Bind<string>("C - Ignore", "Pin Names", "Silver,Obsidian,Copper,Tin", "Ignore location pins with these names (comma separated, no spaces). A string ending with an asterisk (*) will match any pin name starting with that string. A string beginning with an asterisk (*) will match any pin name ending with that string.@");
            ignoredPinTypes.ConfigEntry = _instance.Config.Bind<string>("C - Ignore", "Pin Types", "Shout,Ping", "Ignore location pins of these types (comma separated, no spaces). Types include: Fire,House,Pin,Portal,Start,Haldir,Hildir,Death,Bed,Shout,Boss,Player,RandomEvent,Ping,EventArea.@");

            colorCompass = _instance.Config.Bind("E - Compass Colors", "Compass Color", Color.white, "(Optional) Adjust the main color of the compass.");
            colorPins = _instance.Config.Bind("E - Compass Colors", "Pin Color", Color.white, "(Optional) Adjust the color of the location pins on the compass.");
            colorCenterMark = _instance.Config.Bind("E - Compass Colors", "Center Mark Color", Color.yellow, "(Optional) Adjust the color of the center mark graphic.");

            showDynamicPinsOnMap.ConfigEntry = _instance.Config.Bind<bool>("F - Dynamic Pins", "Show dynamic pins on map", true, "Display pins for ships, carts and portals on the main and minimap. Controlled individually below.@");
            showDynamicPinsOnCompass.ConfigEntry = _instance.Config.Bind<bool>("F - Dynamic Pins", "Show dynamic pins on compass", true, "Display pins for ships, carts and portals on the compass. Controlled individually below.@");
            // Bound under section "H - Dynamic Names", while its sibling map switch sits in "F -
            // Dynamic Pins".
            showDynamicNamesOnMap.ConfigEntry = _instance.Config.Bind<bool>("H - Dynamic Names", "Show dynamic names on map", true, "Display boat and cart types (i.e., Raft, Karve, Longship) and Portal names on the large map.");
            // Clamped to the range 0 to 2 seconds with a default of 2. A value of 0 is allowed by
            // the range.
            playerPinUpdateInterval.ConfigEntry = _instance.Config.Bind<float>("F - Dynamic Pins", "Player pin refresh pin interval", 2f, new ConfigDescription("Interval in seconds between refresh of player pins on map and compass. Decrease for 'smoother' updates of player pins. Zero refreshes every frame. NOTE: Valheim default for Player pin refresh is 2 seconds. Decreasing can reduce multiplayer performance.@", new AcceptableValueRange<float>(0f, 2f)));
            showShips.ConfigEntry = _instance.Config.Bind<bool>("G - Dynamic Types", "Show Ships", true, "Show ships on the map and compass.@");
            showCarts.ConfigEntry = _instance.Config.Bind<bool>("G - Dynamic Types", "Show Carts", true, "Show carts on the map and compass.@");
            showPortals.ConfigEntry = _instance.Config.Bind<bool>("G - Dynamic Types", "Show Portals", true, "Show portals on the map and compass.@");

            // The default active portal color works out to RGB (1, 0.6, 0.2), since 153/255 = 0.6
            // and 51/255 = 0.2. Alpha keeps the Color constructor's default of 1.
            activePortalColor = _instance.Config.Bind<Color>("I - Dynamic Map Colors", "Active portal color on map", new Color(1f, 153f / 255f, 51f / 255f), "Color of portal icons with active connections.");
            portalColor = _instance.Config.Bind<Color>("I - Dynamic Map Colors", "Portal color", Color.white, "Color of portal icons on map.");
            shipColor = _instance.Config.Bind<Color>("I - Dynamic Map Colors", "Ship color", Color.yellow, "Color of ship icons on map.");
            cartColor = _instance.Config.Bind<Color>("I - Dynamic Map Colors", "Cart color", Color.cyan, "Color of cart icons on map.");
            useDynamicColorsOnCompass = _instance.Config.Bind("I - Dynamic Map Colors", "Use colors on compass", false, "Use colors for dynamic pins on the compass");

            alwaysVisible.ConfigEntry = _instance.Config.Bind<string>("J - Visibility", "Always Visible", "", "Always display pins of these types or names (comma separated, no spaces) at full size regardless of distance.@");

            hideCompassInMist.ConfigEntry = _instance.Config.Bind<bool>("K - Immersion", "Hide Compass in Mist", false, "Turn off the compass in mist.@");
            hideCompassInCombat.ConfigEntry = _instance.Config.Bind<bool>("K - Immersion", "Hide Compass in Combat", false, "Turn off the compass while in combat.@");
            // The combat delay is clamped to the range 0 to 10 seconds with a default of 2. It
            // only has an effect together with the Hide Compass in Combat switch above.
            hideCompassInCombatDelay.ConfigEntry = _instance.Config.Bind<float>("K - Immersion", "Hide Compass in Combat delay", 2f, new ConfigDescription("The amount of time after combat actions before the compass is re-displayed.@", new AcceptableValueRange<float>(0f, 10f)));
            hideCompassInFog.ConfigEntry = _instance.Config.Bind<bool>("K - Immersion", "Hide Compass in Fog", false, "Turn off the compass in dense fog.@");
            hideCompassIndoors.ConfigEntry = _instance.Config.Bind<bool>("K - Immersion", "Hide Compass Indoors", false, "Turn off the compass when you're in dungeons or sheltered.@");
            hideCompassWhileRunning.ConfigEntry = _instance.Config.Bind<bool>("K - Immersion", "Hide Compass While Running", false, "Turn off the compass while running. Stop or walk to get your bearings.@");

            autoDeleteDeathPin = _instance.Config.Bind<bool>("L - Death Pin Management", "Auto Remove Death Pin", false, "Automatically remove death pin when Tombstone is emptied, or if no Tombstone is created.");
            // Bound here, after the K and L entries, but filed under section A alongside the other
            // compass switches. Its default is the Alt+C shortcut built in the static field
            // initializers.
            compassToggle.ConfigEntry = _instance.Config.Bind("A - HUD Compass", "Toggle Compass Key", keyConfigItemDefault, "Key used in-game to toggle the compass visibility.");

            // ---------------------------------------------------
            allowRenaming.ConfigEntry = _instance.Config.Bind<bool>("M - Naming", "Allow Naming", true, "Allow naming ships and carts to display on the map.@");
            // Clamped to the range 10 to 100 with a default of 15. For example, a file value of 5
            // is read as 10 and 250 as 100.
            maxChars.ConfigEntry = _instance.Config.Bind<int>("M - Naming", "Max Name Length", 15, new ConfigDescription("Maximum length of the Ship or Cart name.@", new AcceptableValueRange<int>(10, 100)));
            // The naming modifier defaults to Left Shift alone. Like compassToggle, its wrapper
            // was built without a callback and with false.
            useModifier.ConfigEntry = _instance.Config.Bind("M - Naming", "Use Key Modifier", useModifierDefault, "Key when pressed along with your 'Use' key will open the Ship or Cart Naming dialog.");

            // Runs last, after every entry above has been bound and assigned to its field.
            ServerConfiguration.Instance.CreateConfigWatcher();
        }

    }
}
