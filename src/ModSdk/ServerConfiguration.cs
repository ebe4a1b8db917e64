// Part of the mod's own helper library (soldavex.ModSdk): server-synced entries; live config reload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace soldavex.ModSdk
{
    /// <summary>
    /// Keeps the synced entries added by DelegatedConfigEntry, sends their serialized values from a
    /// server to clients over one routed RPC, and reloads the config file when it changes on disk.
    /// </summary>
    public class ServerConfiguration
    {
        public static ServerConfiguration Instance { get; } = new ServerConfiguration();
        readonly List<ISyncableEntry> m_entries = new List<ISyncableEntry>();
        ConfigFile m_config;
        /// <summary>
        /// Setup replaces this with the plug-in GUID plus ".ServerConfig". Game_Start_Patch
        /// registers whatever name is current when Game.Start runs, so Setup must come before that.
        /// </summary>
        string m_rpcName = "ModSdk.ServerConfig";
        FileSystemWatcher m_watcher;
        Timer m_timer;

        public void Setup(ConfigFile config, BaseUnityPlugin plugin)
        {
            m_config = config;
            m_rpcName = plugin.Info.Metadata.GUID + ".ServerConfig";
            // Entries whose ConfigEntry was assigned before this call are dropped from syncing, so
            // entries must be bound after Setup.
            m_entries.Clear();
        }

        /// <summary>
        /// The Contains check stops a reassigned ConfigEntry from listing the same entry twice in
        /// every payload.
        /// </summary>
        internal void Add(ISyncableEntry entry) { if (!m_entries.Contains(entry)) m_entries.Add(entry); }
        /// <summary>
        /// The first entry whose section and key both match wins; null means this client has no
        /// such entry, and the caller's ?. skips it.
        /// </summary>
        ISyncableEntry Find(string section, string key) => m_entries.FirstOrDefault(e => e.Entry.Definition.Section == section && e.Entry.Definition.Key == key);

        // One routed call carries every synced entry as lines "section\tkey\tvalue".
        void SendTo(long peer) => ZRoutedRpc.instance?.InvokeRoutedRPC(peer, m_rpcName,
            string.Join("\n", m_entries.Select(e => $"{e.Entry.Definition.Section}\t{e.Entry.Definition.Key}\t{e.Entry.GetSerializedValue()}")));

        // A synced entry changed: a server sends the values to every client.
        internal void OnSyncedChanged(object sender, EventArgs e)
        {
            // Only a server sends. ToList copies the peer list, so peers joining or leaving during
            // the loop do not disturb it.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                foreach (ZNetPeer peer in ZNet.instance.m_peers.ToList()) SendTo(peer.m_uid);
        }

        void RPC_ReceiveConfig(long sender, string payload)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            // A limit of 3 keeps tabs inside the value: "General\tSpeed\t1.5" gives
            // ["General","Speed","1.5"]. Lines with fewer fields are skipped.
            foreach (string[] p in payload.Split('\n').Select(l => l.Split(new[] { '\t' }, 3)).Where(p => p.Length == 3))
            {
                // A value that fails to convert is logged under its key, and the remaining lines
                // still apply.
                try { Find(p[0], p[1])?.SetServerValue(p[2]); }
                catch (Exception ex) { Logging.Instance.Warning($"{p[1]}: {ex.Message}"); }
            }
        }

        public void CreateConfigWatcher()
        {
            string path = m_config.ConfigFilePath;
            // The timer is created once, stopped, and reused; each file event re-arms it.
            m_timer ??= new Timer(_ => Reload(), null, Timeout.Infinite, Timeout.Infinite);
            // Disposing the old watcher keeps repeated calls from leaving two watchers, each
            // firing reloads.
            m_watcher?.Dispose();
            m_watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            m_watcher.Changed += OnFileEvent; m_watcher.Created += OnFileEvent; m_watcher.Renamed += OnFileEvent;
            m_watcher.EnableRaisingEvents = true;
        }

        // Events come in bursts: reload once the file has been quiet for 100 ms (on a timer thread).
        void OnFileEvent(object sender, FileSystemEventArgs e) => m_timer.Change(100, Timeout.Infinite);

        void Reload()
        {
            // The lock keeps two timer callbacks from reloading the file at once.
            lock (m_timer)
            {
                try { m_config.Reload(); }
                catch (Exception e) { Logging.Instance.Warning($"Config reload failed: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        static class Game_Start_Patch
        {
            static void Postfix() => ZRoutedRpc.instance?.Register<string>(Instance.m_rpcName, Instance.RPC_ReceiveConfig);
        }

        // A joined client's character arrived on the server: send it the synced values.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_CharacterID))]
        static class ZNet_RPC_CharacterID_Patch
        {
            static void Postfix(ZNet __instance, ZRpc rpc)
            {
                // GetPeer may find no peer for this rpc; the pattern match then skips the send.
                if (__instance.IsServer() && __instance.GetPeer(rpc) is ZNetPeer peer) Instance.SendTo(peer.m_uid);
            }
        }

        // Leaving the session: the client's own values stand again.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ZNet_Shutdown_Patch
        {
            /// <summary>
            /// Passing null restores each local value; handlers fire only for entries whose
            /// effective value changes.
            /// </summary>
            static void Postfix() => Instance.m_entries.ForEach(e => e.SetServerValue(null));
        }
    }
}
