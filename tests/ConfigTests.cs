/*
 * Covers how settings travel and apply: a server pushes its settings to a joining client, where
 * they override the client's own values until the network shuts down; edits to the config file on
 * disk are picked up while running; and the log level setting decides which messages reach the
 * console. Tests that change shared state restore it in finally blocks.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HUDCompassExample;
using soldavex.ModSdk;
using soldavex.ValheimMods;
using Xunit;

namespace HUDCompassTests
{
    public class ConfigTests : HostTest
    {
        [Fact]
        public void ServerSettingsOverrideOnAClientUntilItLeaves()
        {
            // The peer uid 4 matches the character id registered below, which is how the server's
            // messages are aimed at this peer.
            var peer = new ZNetPeer { m_uid = 4L };
            ZNet.instance.m_peers.Add(peer);
            ZRoutedRpc.instance.m_sent.Clear();
            var enable = Entry<bool>("A - HUD Compass", "Enable Compass");
            try
            {
                // Registering the character counts as the client joining and sends one full config
                // message; each of the two value changes below sends one more, giving three.
                ZNet.instance.RPC_CharacterID(peer.m_rpc, new ZDOID(4L, 1u));
                enable.Value = false;
                enable.Value = true;
                var calls = ZRoutedRpc.instance.m_sent.Where(c => c.target == 4L && c.method.EndsWith(".ServerConfig")).ToList();
                Assert.Equal(3, calls.Count);
                // The second message follows the change to false; its payload holds tab-separated
                // section, key and value lines, like the hand-built one below.
                Assert.Contains("Enable Compass\tFalse", (string)calls[1].args[0]);
                foreach (string key in new[] { "Pin Names", "Pin Types", "Show Ships", "Show Carts", "Show Portals" })
                    Assert.Contains("\t" + key + "\t", (string)calls[1].args[0]);

                // As a client receiving from sender 1, the server's value changes only the
                // effective Cfg entry while the local entry keeps true.
                ZNet.instance.m_isServer = false;
                ZRoutedRpc.instance.HandleRoutedRPC(1L, calls[1].method, calls[1].args);
                Assert.False(Cfg.enableCompass.Value);
                Assert.True(enable.Value);
                Assert.False(CompassRoot.gameObject.activeSelf);
                // A one-line message is enough to change a single setting, here hiding the ship
                // marker type.
                ZRoutedRpc.instance.HandleRoutedRPC(1L, calls[1].method, new object[] { "G - Dynamic Types\tShow Ships\tfalse" });
                Assert.False(HUDCompass.s_dmm.MarkerTypes.Values.First(t => t.Group == MarkerGroup.Ship).Show);

                // Shutting the network down drops the server values, so the local true applies
                // again and the compass shows.
                ZNet.instance.Shutdown();
                Assert.True(Cfg.enableCompass.Value);
                Assert.True(CompassRoot.gameObject.activeSelf);
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.m_peers.Remove(peer);
            }
        }

        [Fact]
        public void EditingTheConfigFileOnDiskAppliesIt()
        {
            var names = Entry<string>("C - Ignore", "Pin Names");
            string path = Host.Plugin.Config.ConfigFilePath;
            File.WriteAllText(path, File.ReadAllText(path).Replace("Pin Names = " + names.Value, "Pin Names = Gold,Amber"));
            var clock = Stopwatch.StartNew();
            while (!HUDCompass.s_ignoredNames.Contains("Amber") && clock.ElapsedMilliseconds < 10000) Thread.Sleep(20);
            Assert.Equal(new[] { "Gold", "Amber" }, HUDCompass.s_ignoredNames);
            // Writing through the entry resets the setting for later tests.
            names.Value = "Silver,Obsidian,Copper,Tin";
        }

        [Fact]
        public void LogLevelSettingDecidesWhatIsWritten()
        {
            var level = Entry<Logging.LogLevels>("Z - Utility", "LogLevel");
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            // Console output is captured to see what the logger writes.
            System.Console.SetOut(output);
            try
            {
                // At the starting level a debug message is not written, at Debug it is, and at
                // Error a warning is dropped.
                HUDCompass.Log.Debug("first probe");
                level.Value = Logging.LogLevels.Debug;
                HUDCompass.Log.Debug("second probe");
                level.Value = Logging.LogLevels.Error;
                HUDCompass.Log.Warning("third probe");
            }
            finally
            {
                System.Console.SetOut(console);
                // Info is restored as the level later tests expect.
                level.Value = Logging.LogLevels.Info;
            }
            Assert.DoesNotContain("first probe", output.ToString());
            Assert.Contains("second probe", output.ToString());
            Assert.DoesNotContain("third probe", output.ToString());
        }
    }
}
