/*
 * Exercises the compass plugin through a test host that drives frames, a camera, a player and a
 * minimap. Most tests add pins through helpers, run one frame, then read the compass pin
 * transforms, so each asserted position depends on a frame having laid the pins out. Settings
 * change inside using blocks, and input, files, sprites and pins are put back in finally blocks,
 * so each test leaves shared state as it found it. Positions follow one scale: a quarter turn of
 * bearing is 256 local units.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using HUDCompassExample;
using soldavex.ValheimMods;
using UnityEngine;
using Xunit;

namespace HUDCompassTests
{
    public class CompassTests : HostTest
    {
        /// <summary>
        /// A pin 80 units ahead lands at x 0 and one 80 units to the right, a quarter turn away,
        /// lands at x 256.
        /// </summary>
        [Fact]
        public void StartLoadsConfigResourcesAndPatchesThenAFrameShowsPinsByBearing()
        {
            // By the time tests run, startup has written the config file and placed the compass
            // image in its own folder under the config path.
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "soldavex.valheim_mod.hudcompass.cfg")));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "HUDCompass", "compass.png")));
            Assert.True(Game.isModded);
            // Ownership is checked by the Harmony id so that the teardown test can show the same
            // id is gone afterwards.
            Assert.Contains("soldavex.valheim_mod.hudcompass", Harmony.GetPatchInfo(typeof(Hud).GetMethod("Update")).Owners);

            var pins = AddPins(("Ahead", new Vector3(0f, 0f, 80f)), ("Right", new Vector3(80f, 0f, 0f)));
            // Pins are laid out only during a frame, so the position assertions must follow
            // Host.Frame.
            Host.Frame();
            Assert.Equal(0f, CompassPin(pins[0].m_pos).localPosition.x, 3);
            Assert.Equal(256f, CompassPin(pins[1].m_pos).localPosition.x, 3);
            RemovePins(pins);
        }

        [Fact]
        public void DestroyingThePluginSavesTheConfigClearsMarkersAndUnpatches()
        {
            // Changing a value before teardown shows whether destroying the plugin writes the
            // config to disk, since the file is read only after the destroy.
            Entry<float>("B - Compass Display", "Compass Scale").Value = 2f;
            Assert.NotEmpty(HUDCompass.s_dmm.Markers);
            Object.Destroy(Host.Plugin.gameObject);
            Assert.Empty(HUDCompass.s_dmm.Markers);
            // An empty owner list means no patch on Hud.Update remains, including this plugin's.
            Assert.Empty(Harmony.GetPatchInfo(typeof(Hud).GetMethod("Update")).Owners);
            Assert.Contains("Compass Scale = 2", File.ReadAllText(Host.Plugin.Config.ConfigFilePath));
        }

        [Fact]
        public void PinsSitByBearingScaleByDistanceAndFollowTheCamera()
        {
            // Bearing depends on direction alone, so the 50-unit right pin and the 200-unit ahead
            // pin differ by a quarter turn, while the 400-unit pin differs from the 200-unit one
            // only in distance and is dropped for it.
            var pins = AddPins(("Near right", new Vector3(50f, 0f, 0f)), ("Ahead", new Vector3(0f, 0f, 200f)),
                ("Behind", new Vector3(0f, 0f, -100f)), ("Too far", new Vector3(0f, 0f, 400f)));
            Host.Frame();
            Transform right = CompassPin(pins[0].m_pos), ahead = CompassPin(pins[1].m_pos), behind = CompassPin(pins[2].m_pos);
            Assert.Equal(256f, right.localPosition.x, 3);
            Assert.Equal(0f, ahead.localPosition.x, 3);
            // Directly behind is half a turn, 2 x 256 = 512, and either sign passes because +180
            // and -180 degrees are the same bearing.
            Assert.Equal(512f, System.Math.Abs(behind.localPosition.x), 3);
            // Nearer pins draw larger: the pin 50 units away must outscale the one 200 units away.
            Assert.True(right.localScale.x > ahead.localScale.x);
            // The null-conditional form accepts either no compass pin at all or an inactive one
            // for the out-of-range pin.
            Assert.False(CompassPin(pins[3].m_pos)?.gameObject.activeSelf ?? false);
            // At yaw 0 the strip image sits at -256.
            Assert.Equal(-256f, CompassStrip.localPosition.x, 3);

            // Turning 90 degrees right shifts everything a quarter turn left: the right pin goes
            // from 256 to 0, the ahead pin from 0 to -256 and the strip from -256 to -512. The yaw
            // is reset before the asserts because the transforms keep what the frame set.
            Host.Camera.transform.eulerAngles = new Vector3(0f, 90f, 0f);
            Host.Frame();
            Host.Camera.transform.eulerAngles = Vector3.zero;
            Assert.Equal(0f, right.localPosition.x, 3);
            Assert.Equal(-256f, ahead.localPosition.x, 3);
            Assert.Equal(-512f, CompassStrip.localPosition.x, 3);
            RemovePins(pins);

            // Without the compass image on a first load, the HUD still wakes and frames pass.
            string folder = Path.Combine(Paths.ConfigPath, "HUDCompass");
            // Renaming rather than deleting lets the finally block put the same image back.
            File.Move(Path.Combine(folder, "compass.png"), Path.Combine(folder, "compass.off"));
            // Clearing both cached sprites makes the next Hud behave as a first load.
            HUDCompass.s_spriteCompass = HUDCompass.s_spriteMask = null;
            try
            {
                new GameObject("Hud").AddComponent<Hud>();
                Host.Frame();
                // The sprite stays null because the file is missing, and the frame above must not
                // have thrown.
                Assert.Null(HUDCompass.s_spriteCompass);
            }
            finally
            {
                File.Move(Path.Combine(folder, "compass.off"), Path.Combine(folder, "compass.png"));
                // A second fresh Hud after the file is restored wakes with the image present again
                // for the tests that follow.
                new GameObject("Hud").AddComponent<Hud>();
            }
        }

        [Fact]
        public void PinFiltersApplyAtTheNextFrame()
        {
            // The names hit an exact pattern, a prefix wildcard, a suffix wildcard and none; the
            // fifth pin is 2000 units away, beyond the compass range.
            var pins = AddPins(("Camp", new Vector3(10f, 0f, 20f)), ("Ore vein", new Vector3(20f, 0f, 20f)),
                ("Old tower", new Vector3(30f, 0f, 20f)), ("Kept", new Vector3(40f, 0f, 20f)), ("Far", new Vector3(0f, 0f, 2000f)));
            // Hearth matches no name pattern, so only the Fire type setting can hide this pin.
            Minimap.PinData fire = Map.AddPin(new Vector3(60f, 0f, 20f), Minimap.PinType.Icon0, "Hearth", true, false);
            Host.Frame();
            // Camp matches exactly, Ore* matches Ore vein and *tower matches Old tower, while Kept
            // matches nothing.
            using (Setting("C - Ignore", "Pin Names", "Camp,Ore*,*tower"))
            using (Setting("C - Ignore", "Pin Types", "Fire"))
            using (Setting("J - Visibility", "Always Visible", "Far"))
            {
                // The filters take effect on this frame, not at the moment the settings change.
                Host.Frame();
                Assert.False(CompassPin(pins[0].m_pos).gameObject.activeSelf);
                Assert.False(CompassPin(pins[1].m_pos).gameObject.activeSelf);
                Assert.False(CompassPin(pins[2].m_pos).gameObject.activeSelf);
                Assert.True(CompassPin(pins[3].m_pos).gameObject.activeSelf);
                // The always-visible far pin is shown at scale 0.5 instead of being hidden for its
                // distance.
                Assert.Equal(0.5f, CompassPin(pins[4].m_pos).localScale.x, 3);
                Assert.False(CompassPin(fire.m_pos).gameObject.activeSelf);
            }
            // After the using blocks end, the assertions expect the next frame to show the
            // filtered pins again and to hide the far pin once more.
            Host.Frame();
            Assert.True(CompassPin(pins[0].m_pos).gameObject.activeSelf);
            Assert.True(CompassPin(fire.m_pos).gameObject.activeSelf);
            Assert.False(CompassPin(pins[4].m_pos).gameObject.activeSelf);
            RemovePins(pins);
            Map.RemovePin(fire);
        }

        [Fact]
        public void CompassHidesForEachConditionAndShowsAgain()
        {
            Host.Frame();
            Assert.True(CompassRoot.gameObject.activeSelf);
            // Show Compass false hides the root at once, inside the using statement and with no
            // frame, but showing it again needs a frame.
            using (Setting("A - HUD Compass", "Show Compass", false)) Assert.False(CompassRoot.gameObject.activeSelf);
            Host.Frame();
            Assert.True(CompassRoot.gameObject.activeSelf);

            using (Setting("K - Immersion", "Hide Compass Indoors", true))
            {
                // Hide Compass Indoors follows the player's interior flag from frame to frame.
                Host.Player.m_inInterior = true;
                Host.Frame();
                Assert.False(CompassRoot.gameObject.activeSelf);
                Host.Player.m_inInterior = false;
                Host.Frame();
                Assert.True(CompassRoot.gameObject.activeSelf);
            }

            // Opening the large map hides the compass on a frame; closing it takes effect only on
            // the next frame, so the root is still hidden right after SetActive(false).
            Map.m_largeRoot.SetActive(true);
            Host.Frame();
            Map.m_largeRoot.SetActive(false);
            Assert.False(CompassRoot.gameObject.activeSelf);
            Host.Frame();
            Assert.True(CompassRoot.gameObject.activeSelf);
        }

        [Fact]
        public void ToggleKeyFlipsShowCompassButNotWhileTyping()
        {
            // Left Alt held with C pressed is the toggle; the simulated keys stay set across all
            // three updates.
            var show = Entry<bool>("A - HUD Compass", "Show Compass");
            Input.held.Add(KeyCode.LeftAlt);
            Input.down.Add(KeyCode.C);
            try
            {
                // The first update flips Show Compass from true to false.
                Host.Player.Update();
                Assert.False(show.Value);
                Chat.instance.m_hasFocus = true;
                // While chat has focus the same keys change nothing.
                Host.Player.Update();
                Assert.False(show.Value);
                Chat.instance.m_hasFocus = false;
                // Once chat loses focus the toggle fires again and flips it back to true.
                Host.Player.Update();
                Assert.True(show.Value);
            }
            finally
            {
                Input.held.Clear();
                Input.down.Clear();
                Chat.instance.m_hasFocus = false;
                // Restoring true lets later tests start with the compass shown.
                show.Value = true;
            }
        }

        [Fact]
        public void PlayerPinVisibilityIsForcedOnSpawnAndOnTheMapToggle()
        {
            // A Player-type pin owned by another id, added to the map's player pin list.
            Minimap.PinData other = new Minimap.PinData { m_name = "Friend", m_pos = new Vector3(5f, 0f, 30f), m_type = Minimap.PinType.Player, m_ownerID = 7L };
            Map.m_playerPins.Add(other);
            var behavior = Entry<HUDCompass.PlayerPinBehavior>("B - Compass Display", "Player Pin Visibility");
            var myPin = Entry<bool>("B - Compass Display", "Show My Player Pin");
            try
            {
                // ForceOff on spawn turns off the network's public reference position, the map's
                // public position toggle and the Show My Player Pin setting together.
                behavior.Value = HUDCompass.PlayerPinBehavior.ForceOff;
                Host.Player.OnSpawned();
                Assert.False(ZNet.instance.m_publicReferencePosition);
                Assert.False(Map.m_publicPosition.isOn);
                Assert.False(myPin.Value);
                Host.Frame();
                // Under ForceOff the other player's pin gets no compass pin at all, so CompassPin
                // returns null.
                Assert.Null(CompassPin(other.m_pos));

                behavior.Value = HUDCompass.PlayerPinBehavior.ForceOn;
                // The toggle is set off before the map's handler runs, so the assertions show
                // ForceOn overriding the player's choice.
                Map.m_publicPosition.isOn = false;
                Map.OnTogglePublicPosition();
                Assert.True(ZNet.instance.m_publicReferencePosition);
                Assert.True(Map.m_publicPosition.isOn);
                Assert.True(myPin.Value);
                Host.Frame();
                Assert.True(CompassPin(other.m_pos).gameObject.activeSelf);
            }
            finally
            {
                // PlayerChoice hands control back to the player for later tests.
                behavior.Value = HUDCompass.PlayerPinBehavior.PlayerChoice;
                Map.m_playerPins.Remove(other);
            }
        }
    }
}
