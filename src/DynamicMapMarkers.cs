/*
 * Keeps map markers for portals, ships and carts, draws them as pins and name tags on the game
 * minimap, and passes them to the compass as pin data. Harmony patches on networking, ZDO
 * lifecycle and minimap hooks all work on one shared instance, s_dmm: they add markers when
 * matching ZDOs are created, put into a sector or instantiated, remove them when ZDOs are
 * destroyed, and clear them on world load or client handshake. Marker types are built at the start
 * menu, and only prefab hashes found there ever become markers. On a server, each newly identified
 * client gets a fresh rebuild sent as one RPC per marker. Every minimap UpdatePins call refreshes
 * markers from live ZDOs, then draws each one or tears it down.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using soldavex.ModSdk;

namespace soldavex.ValheimMods
{
    public class DynamicMapMarkers
    {
        /// <summary>
        /// Adds up the dt values passed to SendPeriodicData and goes back to zero each time it
        /// reaches the configured player pin interval.
        /// </summary>
        private static float dmm_playerPinPeriodicTimer = 0f;
        /// <summary>
        /// Maps the stable hash of each listed prefab name back to that name, hashed the same way
        /// GetAllZDOsWithPrefab(string) hashes a name.
        /// </summary>
        private static Dictionary<int, string> reversePrefabLookup = new()
        {
            { "portal_wood".GetStableHashCode(), "portal_wood" },
            { "portal_stone".GetStableHashCode(), "portal_stone" },
            { "portal_obsidian".GetStableHashCode(), "portal_obsidian" },
            { "portal_ancient".GetStableHashCode(), "portal_ancient" },
            { "portal_blackmarble".GetStableHashCode(), "portal_blackmarble" },
            { "Cart".GetStableHashCode(), "Cart" },
            { "VikingShip_Ashlands".GetStableHashCode(), "VikingShip_Ashlands" },
            { "VikingShip".GetStableHashCode(), "VikingShip" },
            { "Raft".GetStableHashCode(), "Raft" },
            { "Karve".GetStableHashCode(), "Karve" },
            { "BatteringRam".GetStableHashCode(), "BatteringRam" },
            { "Catapult".GetStableHashCode(), "Catapult" }
        };

        /// <summary>
        /// Set by the constructor; every static patch and helper reaches marker state through it,
        /// so an instance must exist before any patched game method fires.
        /// </summary>
        private static DynamicMapMarkers s_dmm;

        /// <summary>
        /// Marker types keyed by prefab hash, filled by BuildDynamicMarkerTypes; a ZDO whose prefab
        /// hash is not a key here never becomes a marker.
        /// </summary>
        public Dictionary<int, MarkerType> MarkerTypes;

        /// <summary>
        /// Live markers keyed by the ZDOID of the tracked object; every add path checks the key
        /// first, so each ZDOID holds at most one marker.
        /// </summary>
        public Dictionary<ZDOID, MarkerData> Markers;

        /// <summary>
        /// Stays null until the Minimap.Start postfix finds the game's portal icon, which then also
        /// replaces the sprite on already built portal types.
        /// </summary>
        public Sprite PortalMarkerSprite;
        public Sprite CheckedMarkerSprite;
        /// <summary>
        /// Loaded in the constructor and handed to the ship marker types when
        /// BuildDynamicMarkerTypes scans the build pieces.
        /// </summary>
        private Sprite ShipMarkerSprite;
        /// <summary>
        /// Loaded in the constructor and handed to the cart marker types in the same scan.
        /// </summary>
        private Sprite CartMarkerSprite;

        /// <summary>
        /// Compass pin list, emptied and refilled on every UpdatePins call with the markers that
        /// pass the visibility test.
        /// </summary>
        public List<Minimap.PinData> PinData;

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ServerHandshake))]
        private static class ZNet_RPC_ServerHandshake_Patch
        {
            [HarmonyPrefix]
            private static void ZNet_RPC_ServerHandshake_Prefix(ZNet __instance)
            {
                HUDCompass.Log.Debug($"ZNet_RPC_ServerHandshake_Patch_Prefix");
            }

        }

        /// <summary>
        /// Runs on a client as it starts its handshake with a server.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ClientHandshake))]
        private static class ZNet_RPC_ClientHandshake_Patch
        {
            [HarmonyPrefix]
            private static void ZNet_RPC_ClientHandshake_Prefix(ZNet __instance)
            {
                HUDCompass.Log.Debug($"ZNet_RPC_ClientHandshake_Patch_Prefix");
                HUDCompass.Log.Debug($"Cleaning up previous server markers");
                // Markers from a previous server are dropped here, so the new server's RPCs fill
                // an empty dictionary.
                s_dmm.DestroyMarkers();
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Game_Start_Patch
        {
            [HarmonyPostfix]
            private static void Game_Start_DMM_Postfix(Game __instance)
            {
                HUDCompass.Log.Debug($"Game_Start_DMM_Postfix");
                // The six type parameters match the argument order used by InvokeRoutedRPC in the
                // CharacterID postfix: ZDOID, prefab hash, position, creator, active flag, label.
                ZRoutedRpc.instance.Register<ZDOID, int, Vector3, long, bool, string>("AddMarkerFromServer", RPC_AddMarkerFromServer);
                HUDCompass.Log.Debug($"Registered RPC AddMarkerFromServer");
            }
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
        private static class FejdStartup_Start_Patch
        {
            [HarmonyPostfix]
            private static void FejdStartup_Start_Postfix(FejdStartup __instance)
            {
                HUDCompass.Log.Debug($"FejdStartup_Start_Patch_Postfix");
                // Types must exist before any marker is made, because AddMarkerFromZDO and
                // AddMarkerFromServer ignore unknown prefab hashes.
                BuildDynamicMarkerTypes(); // Delayed until Start because Ashlands isn't registered until now
            }
        }

        [HarmonyPatch(typeof(World), nameof(World.LoadWorld))]
        private static class World_LoadWorld_Patch
        {
            [HarmonyPostfix]
            private static void World_LoadWorld_Postfix(World __instance)
            {
                HUDCompass.Log.Debug($"World_LoadWorld_Patch_Postfix");
                HUDCompass.Log.Debug($"Cleaning up previous world's markers");
                // A world load starts with an empty marker set; drawn pins and name tags from the
                // previous world are destroyed with it.
                s_dmm.DestroyMarkers();
            }
        }

        /// <summary>
        /// Runs after the server records a peer's character ID, which is the point where that peer
        /// can be sent its markers.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_CharacterID))]
        private static class ZNet_RPC_CharacterID_Patch
        {
            [HarmonyPostfix]
            private static void ZNet_RPC_CharacterID_Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID)
            {
                HUDCompass.Log.Debug($"ZNet_RPC_CharacterID_Patch_Postfix");

                // Only ready peers are matched, so a peer that is not ready yet gives null and
                // nothing is sent.
                ZNetPeer peer = GetPeerByZDOID(characterID);
                // Sending happens only on the server, and only when both the reported ID and the
                // peer's stored ID are set.
                if (ZNet.instance.IsServer() && peer != null && characterID != ZDOID.None && peer.m_characterID != ZDOID.None)
                {
                    // On a listen server, the peer whose character is the local player shares the
                    // server's own marker state. On a dedicated server this check is skipped.
                    if (!ZNet.instance.IsDedicated() && peer.m_characterID == Player.m_localPlayer?.GetZDOID())
                    {
                        return; // Host client
                    }
                    // BuildMarkers destroys and rescans every tracked ZDO first, so the peer gets
                    // the current set, one routed RPC per marker, addressed only to that peer's
                    // uid.
                    s_dmm.BuildMarkers();
                    HUDCompass.Log.Info($"Sending {s_dmm.Markers.Count} dynamic markers to {peer.m_playerName}");
                    foreach (MarkerData m in s_dmm.Markers.Values)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AddMarkerFromServer", m.Zdoid, m.Type.PrefabHash, m.Position, m.Creator, m.IsActivePortal, m.Label);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class ZDOMan_HandleDestroyedZDO_Patch
        {
            [HarmonyPostfix]
            private static void ZDOMan_HandleDestroyedZDO_Postfix(ZDOMan __instance, ZDOID uid)
            {
                // RemoveMarker does nothing for a ZDOID with no marker, so this can run for every
                // destroyed ZDO.
                RemoveMarker(uid);
            }
        }

        [HarmonyPatch(typeof(ZNet), "SendPeriodicData")]
        private static class ZNet_SendPeriodicData_Patch
        {
            [HarmonyPrefix]
            private static bool ZNet_SendPeriodicData_Prefix(ZNet __instance, float dt)
            {
                // Example: with an interval of 2 and dt of 0.5, the fourth call reaches 2.0, sends
                // the extra net time and player list, and resets to zero.
                dmm_playerPinPeriodicTimer += dt;
                if (dmm_playerPinPeriodicTimer < Cfg.playerPinUpdateInterval.Value)
                {
                    // The prefix returns true on every path, so the game's own SendPeriodicData
                    // always runs as well.
                    return true;
                }

                dmm_playerPinPeriodicTimer = 0f;
                if (__instance.IsServer())
                {
                    // This adds a send of net time and player list on the server at the configured
                    // interval, on top of whatever the game sends itself.
                    __instance.SendNetTime();
                    __instance.SendPlayerList();
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        private static class ZDOMan_CreateNewZDO_Patch
        {
            [HarmonyPostfix]
            private static void ZDOMan_CreateNewZDO_Postfix(ZDOMan __instance, ZDOID uid, Vector3 position, int prefabHashIn)
            {
                // The new ZDO is looked up by uid, and a null result is skipped.
                ZDO zdo = __instance.GetZDO(uid);
                if (zdo != null)
                {
                    // A passed prefab hash of 0 falls back to the prefab stored on the ZDO.
                    int prefabHash = prefabHashIn != 0 ? prefabHashIn : zdo.GetPrefab();
                    // The type check uses the hash chosen above, while AddMarkerFromZDO reads
                    // zdo.GetPrefab() again and checks it once more.
                    if (s_dmm.MarkerTypes.ContainsKey(prefabHash))
                    {
                        if (!s_dmm.Markers.ContainsKey(uid))
                        {
                            AddMarkerFromZDO(zdo);
                            HUDCompass.Log.Debug($"Added marker from new ZDO for {s_dmm.MarkerTypes[prefabHash].Name} at {position}");
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
        private static class ZNetScene_AddInstance_Patch
        {
            [HarmonyPostfix]
            private static void ZNetScene_AddInstance_Postfix(ZDO zdo)
            {
                // Runs for every instantiated ZDO; AddMarkerFromZDO skips unknown prefabs and
                // existing ZDOIDs, so overlapping hooks add only one marker per object.
                AddMarkerFromZDO(zdo);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "AddToSector")]
        private static class ZDOMan_AddToSector_Patch
        {
            [HarmonyPostfix]
            private static void ZDOMan_AddToSector_Postfix(ZDOMan __instance, ZDO zdo)
            {
                // Same deduplicating add when a ZDO enters a sector, which also covers objects
                // that arrive from the network.
                AddMarkerFromZDO(zdo);
            }
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        private static class Minimap_UpdatePins_Patch
        {
            [HarmonyPostfix]
            private static void Minimap_UpdatePins_DMM_Postfix(Minimap __instance, float ___m_largeZoom)
            {
                HUDCompass.Log.Trace($"Minimap_UpdatePins_DMM_Postfix");
                // The compass list is rebuilt from scratch each call, even when no markers exist.
                s_dmm.PinData.Clear();


                if (s_dmm.Markers.Count > 0)
                { 
                    // The large map root decides which of the large or small image, pin size and
                    // pin root is used, and all three choices follow its active state.
                    if(Minimap.instance?.m_largeRoot != null)
                    {
                        RawImage targetImage = Minimap.instance.m_largeRoot.activeSelf ? Minimap.instance.m_mapImageLarge : Minimap.instance.m_mapImageSmall;
                        float pinSize = Minimap.instance.m_largeRoot.activeSelf ? Minimap.instance.m_pinSizeLarge : Minimap.instance.m_pinSizeSmall;
                        RectTransform parent = Minimap.instance.m_largeRoot.activeSelf ? Minimap.instance.m_pinRootLarge : Minimap.instance.m_pinRootSmall;

                        foreach (MarkerData m in s_dmm.Markers.Values)
                        {
                            bool isAttachedToPlayer = false;

                            // A ZDO that exists locally refreshes the marker. A marker whose ZDO
                            // is not loaded keeps the last position and label it got from a server
                            // RPC or an earlier refresh.
                            ZDO zdo = ZDOMan.instance.GetZDO(m.Zdoid);
                            if (zdo != null)
                            {
                                m.Position = zdo.m_position;
                                isAttachedToPlayer = IsAttachedToPlayer(zdo);
                                if (IsPortalType(m.Type))
                                {
                                    // A portal counts as active while it holds a portal connection
                                    // to another ZDO.
                                    m.IsActivePortal = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;
                                    m.Label = zdo.GetString(ZDOVars.s_tag, m.Label);
                                }
                                // Unlike AddMarkerFromZDO, this refresh also reads s_text for the
                                // Unknown group.
                                if (m.Type.Group == MarkerGroup.Cart || m.Type.Group == MarkerGroup.Ship || m.Type.Group == MarkerGroup.Unknown)
                                {
                                    // Set to carts and ships always and others if unknown
                                    m.Label = zdo.GetString(ZDOVars.s_text, m.Label);
                                }
                            }

                            Vector3 pos = m.Position;
                            // A marker is shown only if its type's config entry is on, the
                            // minimap's icon filter allows its PinType, no player is driving or
                            // pulling it, and its position has been explored. Ships and carts use
                            // PinType.None, so they follow the None filter slot.
                            bool show = m.Type.Show && Minimap.instance.m_visibleIconTypes[(int)m.Type.PinType] && !isAttachedToPlayer && Minimap.instance.IsExplored(m.Position);

                            if(Cfg.showDynamicPinsOnCompass.Value && show)
                            {
                                // The compass gets a new PinData built from the marker's current
                                // position and group.
                                Minimap.PinData pin = s_dmm.MarkerToPinData(m);
                                if (!s_dmm.PinData.Contains(pin))
                                {
                                    s_dmm.PinData.Add(pin);
                                }
                            }

                            // Drawn only when map pins are enabled, the marker is shown and the
                            // point lies on the current map image.
                            if (Cfg.showDynamicPinsOnMap.Value && show && Minimap.instance.IsPointVisible(pos, targetImage))
                            {
                                DrawMarker(m, pinSize, parent, targetImage, ___m_largeZoom, Minimap.instance.m_largeRoot.activeSelf);
                            }
                            else
                            {
                                // Any other case destroys the pin and name tag, so DrawMarker
                                // builds them fresh when the marker becomes visible again.
                                MarkerData.Destroy(m);
                            }
                        }
                    }
                }
            }
        }

        #region Message Handlers

        /// <summary>
        /// The first argument is the sender's id. The server already holds these markers, so it
        /// ignores the call.
        /// </summary>
        private static void RPC_AddMarkerFromServer(long id, ZDOID zdoid, int prefabHash, Vector3 position, long creator, bool active, string label)
        {
            if (!ZNet.instance.IsServer())
            {
                AddMarkerFromServer(zdoid, prefabHash, position, creator, active, label);
            }
        }

        /// <summary>
        /// ZDOIDs already present are skipped. Marker and Nametag start null, so DrawMarker builds
        /// the GameObjects on the first visible update.
        /// </summary>
        private static void AddMarkerFromServer(ZDOID zdoid, int prefabHash, Vector3 position, long creator, bool active, string label)
        {
            // A prefab hash this client did not find while building marker types is skipped.
            if (!s_dmm.Markers.ContainsKey(zdoid) && s_dmm.MarkerTypes.TryGetValue(prefabHash, out MarkerType type))
            {
                MarkerData marker = new MarkerData();
                marker.Type = type;
                marker.Zdoid = zdoid;
                marker.Position = position;
                marker.Creator = creator;
                marker.IsActivePortal = active;
                marker.Label = label;
                marker.Marker = null;
                marker.Nametag = null;

                s_dmm.Markers.Add(marker.Zdoid, marker);
                if (HUDCompass.Log.LogLevel >= ModVariables.DebugLogLevel) { HUDCompass.Log.Debug($"Added {marker.Type.Name} Marker from Server: active {marker.IsActivePortal} tag {marker.Label}"); }
            }
        }

        #endregion


        #region utilities


        /// <summary>
        /// Hashes the prefab name with GetStableHashCode and hands off to the int overload.
        /// </summary>
        public static bool GetAllZDOsWithPrefab(string prefab, List<ZDO> zdos)
        {
            return GetAllZDOsWithPrefab(prefab.GetStableHashCode(), zdos);
        }

        /// <summary>
        /// Scans every ZDO ZDOMan holds by ID and appends matches not already in the list. It then
        /// removes entries ZDOMan.InvalidZDO rejects, including any that were in the list before
        /// the call. The return value is true on every path.
        /// </summary>
        public static bool GetAllZDOsWithPrefab(int prefab, List<ZDO> zdos)
        {
            HUDCompass.Log.Debug($"GetAllZDOsWithPrefab");
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (zdo.GetPrefab() == prefab && !zdos.Contains(zdo))
                {
                    if (HUDCompass.Log.LogLevel >= ModVariables.DebugLogLevel) { HUDCompass.Log.Debug($"Getting ZDO for {prefab} at {zdo.m_position}"); }
                    zdos.Add(zdo);
                }
            }
            zdos.RemoveAll(ZDOMan.InvalidZDO);
            return true;
        }

        /// <summary>
        /// Linear scan of ZNet peers that returns the first ready peer with this character ZDOID,
        /// or null when none matches.
        /// </summary>
        public static ZNetPeer GetPeerByZDOID(ZDOID charZdoid)
        {
            foreach (ZNetPeer peer in ZNet.instance.m_peers)
            {
                if (peer.IsReady() && peer.m_characterID == charZdoid)
                {
                    return peer;
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Rebuilds the type table from scratch. The five portal types come first, then every build
        /// piece found in item piece tables: a piece with a Ship component becomes a ship type, and
        /// one with a Vagon becomes a cart type. Both need a Piece component for the display name.
        /// </summary>
        internal static void BuildDynamicMarkerTypes()
        {
            HUDCompass.Log.Debug("BuildDynamicMarkerTypes");
            // PortalMarkerSprite may still be null here; the Minimap.Start postfix assigns it to
            // portal types later.
            s_dmm.MarkerTypes.Clear();

            // Initialize dict with portals
            List<MarkerType> markerTypesToAdd = new List<MarkerType>()
            {
                new MarkerType("portal_wood", s_dmm.PortalMarkerSprite, "$piece_portal", MarkerGroup.Portal, Minimap.PinType.Icon4, Cfg.showPortals),
                new MarkerType("portal_stone", s_dmm.PortalMarkerSprite, "$piece_portal_stone", MarkerGroup.Portal, Minimap.PinType.Icon4, Cfg.showPortals),
                new MarkerType("portal_obsidian", s_dmm.PortalMarkerSprite, "$piece_portal_obsidian", MarkerGroup.Portal, Minimap.PinType.Icon4, Cfg.showPortals),
                new MarkerType("portal_ancient", s_dmm.PortalMarkerSprite, "$piece_portal_ancient", MarkerGroup.Portal, Minimap.PinType.Icon4, Cfg.showPortals),
                new MarkerType("portal_blackmarble", s_dmm.PortalMarkerSprite, "$piece_portal_blackmarble", MarkerGroup.Portal, Minimap.PinType.Icon4, Cfg.showPortals)
            };

            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop itemDrop = item.GetComponent<ItemDrop>();
                PieceTable pieceTable = itemDrop?.m_itemData.m_shared.m_buildPieces;
                if (pieceTable != null)
                {
                    foreach (GameObject p in pieceTable.m_pieces)
                    {
                        if (p.TryGetComponent(out Ship ship))
                        {
                            if (p.TryGetComponent<Piece>(out var piece))
                            {
                                markerTypesToAdd.Add(new MarkerType(p.name, s_dmm.ShipMarkerSprite, piece.m_name, MarkerGroup.Ship, Minimap.PinType.None, Cfg.showShips));
                                HUDCompass.Log.Debug("Found plan for " + p.name + " " + piece.m_name);
                            }
                        }
                        else if (p.TryGetComponent(out Vagon cart))
                        {
                            if (p.TryGetComponent<Piece>(out var piece))
                            {
                                markerTypesToAdd.Add(new MarkerType(p.name, s_dmm.CartMarkerSprite, piece.m_name, MarkerGroup.Cart, Minimap.PinType.None, Cfg.showCarts));
                                HUDCompass.Log.Debug("Found plan for " + p.name + " " + piece.m_name);
                            }
                        }
                    }
                }
            }

            // Use the types found above to build a dict of markers
            foreach(MarkerType t in markerTypesToAdd)
            {
                // The first type with a given hash wins, so the listed portals take precedence and
                // a piece found in several piece tables is added once.
                if(!s_dmm.MarkerTypes.ContainsKey(t.PrefabHash))
                {
                    HUDCompass.Log.Debug($"Added Dynamic Marker Type {t.Prefab}");
                    s_dmm.MarkerTypes.Add(t.PrefabHash, t);
                }
            }
        }

        /// <summary>
        /// Destroys each marker's drawn pin and name tag through MarkerData.Destroy, then empties
        /// the dictionary.
        /// </summary>
        public void DestroyMarkers()
        {
            HUDCompass.Log.Debug("DestroyMarkers");
            foreach(MarkerData marker in Markers.Values)
            {
                MarkerData.Destroy(marker);
            }
            Markers.Clear();
        }

        /// <summary>
        /// Full rebuild: clears every marker, then runs one scan per known prefab hash.
        /// </summary>
        public void BuildMarkers()
        {
            HUDCompass.Log.Debug("BuildMarkers");

            DestroyMarkers();
            List<ZDO> zdos = new List<ZDO>();
            foreach (int prefabHash in s_dmm.MarkerTypes.Keys)
            {
                GetAllZDOsWithPrefab(prefabHash, zdos);
                foreach(ZDO zdo in zdos)
                {
                    AddMarkerFromZDO(zdo);
                }
                // The list is reused across types and cleared after each scan, so each
                // GetAllZDOsWithPrefab call starts empty.
                zdos.Clear();
            }
        }

        
        /// <summary>
        /// Removes a marker by ZDOID on any process that is not a dedicated server.
        /// </summary>
        private static void RPC_RemoveDynamicMarker(long id, ZDOID zdoid)
        {
            HUDCompass.Log.Debug($"RPC_RemoveDynamicMarker");
            if(!ZNet.instance.IsDedicated())
            {
                RemoveMarker(zdoid);
            }
        }

        /// <summary>
        /// Destroys the drawn objects only when a non-null marker is stored; Remove on a missing
        /// key does nothing, so unknown ZDOIDs are ignored.
        /// </summary>
        private static void RemoveMarker(ZDOID zdoid)
        {
            if (s_dmm.Markers.ContainsKey(zdoid) && s_dmm.Markers[zdoid] != null)
            {
                MarkerData.Destroy(s_dmm.Markers[zdoid]);
            }
            s_dmm.Markers.Remove(zdoid);
        }

        /// <summary>
        /// Builds a marker from the ZDO's stored data when its prefab hash is a known type and its
        /// uid is not tracked yet; otherwise nothing happens.
        /// </summary>
        internal static void AddMarkerFromZDO(ZDO zdo)
        {
            int prefabHash = zdo.GetPrefab();
            if (s_dmm.MarkerTypes.ContainsKey(prefabHash))
            {
                if (!s_dmm.Markers.ContainsKey(zdo.m_uid))
                {
                    MarkerData marker = new MarkerData();
                    marker.Zdoid = zdo.m_uid;
                    marker.Position = zdo.m_position;
                    marker.Type = s_dmm.MarkerTypes[prefabHash];

                    marker.IsActivePortal = false;
                    // Defaults to the localized piece name. A portal tag or cart or ship text takes
                    // its place when present.
                    marker.Label = Localization.instance.Localize(marker.Type.Name);

                    // Be careful not to duplicate portals.
                    if (IsPortalType(marker.Type))
                    {
                        // Set only for portal groups; a portal with a connection shows the active
                        // portal color, and a set tag replaces the default label.
                        marker.IsActivePortal = (zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None);
                        marker.Label = zdo.GetString(ZDOVars.s_tag, marker.Label);
                    }

                    // Only update label if it is set since we rename parents now
                    if (marker.Type.Group == MarkerGroup.Cart || marker.Type.Group == MarkerGroup.Ship)
                    {
                        // Cart and ship text replaces the default label only when the ZDO holds
                        // one, since GetString falls back to the current label.
                        marker.Label = zdo.GetString(ZDOVars.s_text, marker.Label);
                    }

                    // A ZDO with no stored creator counts as created by the local player, so its
                    // pin keeps full opacity in DrawMarker.
                    marker.Creator = zdo.GetLong(ZDOVars.s_creator, HUDCompass.s_localPlayerID);

                    if (HUDCompass.Log.LogLevel >= ModVariables.DebugLogLevel) { HUDCompass.Log.Debug($"Added {marker.Type.Name} Marker from ZDO"); }
                    s_dmm.Markers.Add(zdo.m_uid, marker);
                }
            }
        }

        /// <summary>
        /// Both the Portal and ActivePortal groups count as portals.
        /// </summary>
        private static bool IsPortalType(MarkerType mt)
        {
            return (mt.Group == MarkerGroup.Portal || mt.Group == MarkerGroup.ActivePortal);
        }

        /// <summary>
        /// Only objects instantiated in the local scene can report attachment; a ZDO with no
        /// instance, or null, gives false.
        /// </summary>
        private static bool IsAttachedToPlayer(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }
            ZNetView znetview = ZNetScene.instance.FindInstance(zdo);
            if (znetview != null)
            {
                GameObject gameObject = znetview.gameObject;
                if (gameObject != null)
                {
                    Ship boat = gameObject.GetComponent<Ship>();
                    if (boat != null)
                    {
                        // A ship counts as attached only while a player is controlling it.
                        return boat.HaveControllingPlayer();
                    }
                    else if (gameObject.GetComponent<Vagon>()?.m_attachJoin?.connectedBody != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds or updates one marker's pin, and on the large map its name tag, under the given
        /// parent. Switching between large and small map changes the parent, which makes the pin
        /// get rebuilt under the new root.
        /// </summary>
        private static void DrawMarker(MarkerData data, float size, RectTransform parent, RawImage targetMapRawImage, float largeMapZoom, bool isLargeMap)
        {
            GameObject pin = data.Marker;
            GameObject nametag = data.Nametag;

            if (data == null)
            {
                HUDCompass.Log.Warning("Marker data is null");
                return;
            }

            if (parent == null)
            {
                HUDCompass.Log.Warning("Parent transform is null");
                return;
            }

            if (targetMapRawImage == null)
            {
                HUDCompass.Log.Warning("Target map raw image is null");
                return;
            }

            // Check if the marker was renamed, if so destroy it so it recreates it on the next update
            if (pin != null && data.Zdoid == HUDCompass.s_renamedZdoid)
            {
                UnityEngine.Object.Destroy(pin);
                UnityEngine.Object.Destroy(nametag);
                // The renamed ZDOID is cleared after one match, so a later rename has to set it
                // again to force another rebuild.
                HUDCompass.s_renamedZdoid = ZDOID.None;
            }

            // Build/Draw Pin (if not on map)
            if (pin == null || pin.transform.parent != parent)
            {
                if (pin != null)
                {
                    UnityEngine.Object.Destroy(pin);
                }

                if (Minimap.instance?.m_pinPrefab == null)
                {
                    HUDCompass.Log.Warning("Minimap pin prefabHash is null");
                    return;
                }

                // The game's own pin prefab is used, so the marker matches the look of regular map
                // pins.
                pin = UnityEngine.Object.Instantiate(Minimap.instance.m_pinPrefab);
                if (pin == null)
                {
                    HUDCompass.Log.Warning("Unable to create new pin object ");
                    return;
                }

                data.Marker = pin;
                RectTransform pinTransform = pin.transform as RectTransform;

                Image pinImage = pin.GetComponent<Image>();
                if (pinImage == null)
                {
                    HUDCompass.Log.Warning("Pin image is missing");
                    return;
                }

                pinImage.sprite = data.Type.Sprite;
                // Each group takes its configured color; a portal uses the active color while
                // connected. Groups not listed here are drawn white.
                switch (data.Type.Group)
                {
                    case MarkerGroup.Portal:
                        pinImage.color = data.IsActivePortal ? Cfg.activePortalColor.Value : Cfg.portalColor.Value;
                        break;
                    case MarkerGroup.Cart:
                        pinImage.color = Cfg.cartColor.Value;
                        break;
                    case MarkerGroup.Ship:
                        pinImage.color = Cfg.shipColor.Value;
                        break;
                    default:
                        pinImage.color = Color.white;
                        break;
                }

                // Markers created by another player draw at half their alpha; a configured alpha
                // of 1 becomes 0.5.
                if (data.Creator != HUDCompass.s_localPlayerID)
                {
                    float currentAlpha = pinImage.color.a / 2f;
                    pinImage.color = new Color(pinImage.color.r, pinImage.color.g, pinImage.color.b, currentAlpha);
                }

                // Passing false keeps the prefab's local layout instead of its world position, and
                // the pin is sized as a square of the map's pin size.
                pinTransform.SetParent(parent, false);
                pinTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
                pinTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
                pin.SetActive(true);
            }

            // Update Position
            RectTransform pinRect = pin.transform as RectTransform;
            // The world position becomes a normalized map point, then a local GUI position on
            // whichever image is active; the name tag reuses the same position.
            Minimap.instance.WorldToMapPoint(data.Position, out float smallMapX, out float smallMapY);
            Vector2 guiPos = Minimap.instance.MapPointToLocalGuiPos(smallMapX, smallMapY, targetMapRawImage);
            pinRect.anchoredPosition = guiPos;

            // Make sure all the extra checkmarks aren't showing so all pins look the same
            Transform checkMark = pin.transform.Find("Checked");
            if(checkMark != null)
            {
                checkMark.gameObject.SetActive(false);
            }

            // Enable/Disable Pin
            if (HUDCompass.Log.Testing())
            {
                HUDCompass.Log.Trace($"Pin: {pin.name} active: {pin.activeInHierarchy} marker: {data.Type} label: {data.Label} zdoid: {data.Zdoid}");
            }
            // The pin's active state follows the map pin setting on each draw.
            if (pin.activeInHierarchy != Cfg.showDynamicPinsOnMap.Value)
            {
                HUDCompass.Log.Debug($"Changed State");
                pin.SetActive(Cfg.showDynamicPinsOnMap.Value);
            }

            // Build/Draw Name
            if (isLargeMap)
            {
                if (nametag == null || nametag.transform.parent != parent)
                {
                    if (nametag != null)
                    {
                        UnityEngine.Object.Destroy(nametag);
                    }
                    // The tag is created under the parent, and its text takes the same group color
                    // as the pin, without the half alpha used for other creators.
                    nametag = UnityEngine.Object.Instantiate(Minimap.instance.m_pinNamePrefab, parent);

                    TMP_Text text = nametag.GetComponentInChildren<TMP_Text>();
                    text.text = data.Label;
                    switch (data.Type.Group)
                    {
                        case MarkerGroup.Portal:
                            text.color = data.IsActivePortal ? Cfg.activePortalColor.Value : Cfg.portalColor.Value;
                            break;
                        case MarkerGroup.Cart:
                            text.color = Cfg.cartColor.Value;
                            break;
                        case MarkerGroup.Ship:
                            text.color = Cfg.shipColor.Value;
                            break;
                        default:
                            text.color = Color.white;
                            break;
                    }

                    RectTransform nametagRect = nametag.GetComponent<RectTransform>();
                    if (nametagRect != null)
                    {
                        nametagRect.SetParent(parent, false);
                        // Nametag is stored only when a RectTransform is found.
                        data.Nametag = nametag;
                    }
                    if (Cfg.showDynamicNamesOnMap.Value)
                    {
                        // A new tag is switched on only when map names are enabled; the check
                        // below keeps its state in sync on every later draw.
                        nametag.SetActive(true);
                    }

                }

                // Update Position
                RectTransform nametagTransform = nametag.transform as RectTransform;
                nametagTransform.anchoredPosition = guiPos;

                if (nametag.activeInHierarchy != Cfg.showDynamicNamesOnMap.Value)
                {
                    nametag.SetActive(Cfg.showDynamicNamesOnMap.Value);
                }
            }
        }

        /// <summary>
        /// Sets the shared instance and creates empty collections before loading the ship and cart
        /// sprites.
        /// </summary>
        public DynamicMapMarkers()
        {
            s_dmm = this;
            MarkerTypes = new Dictionary<int, MarkerType>();
            Markers = new Dictionary<ZDOID, MarkerData>();
            PinData = new List<Minimap.PinData>();

            try
            {
                // Dynamic Images
                ShipMarkerSprite = HUDCompass.s_imageHelper.LoadSprite("mapicon_anchor.png", 2, 2, false, 50f);
                CartMarkerSprite = HUDCompass.s_imageHelper.LoadSprite("mapicon_cart.png", 2, 2, false, 50f);
            }
            catch (Exception e)
            {
                // A failed sprite load logs the error and destroys the HUDCompass instance.
                HUDCompass.Log.Warning("Could not load dynamic images");
                HUDCompass.Log.Error(e);
                UnityEngine.Object.Destroy(HUDCompass.s_instance);
            }
        }


        // Helper to get the display data for the compass
        public Minimap.PinData MarkerToPinData(MarkerData marker)
        {
            if (marker != null)
            {
                return new Minimap.PinData
                {
                    m_icon = marker.Type.Sprite,
                    m_pos = marker.Position,
                    m_name = marker.IsActivePortal ? MarkerGroup.ActivePortal.ToString() : marker.Type.Group.ToString(),
                    m_type = Minimap.PinType.None,
                    m_ownerID = marker.Creator
                };
            }
            return null;
        }

        /// <summary>
        /// Config change handler: markers stay in the dictionary, only their drawn objects go.
        /// </summary>
        public static void SettingChanged_MapPins(object sender, EventArgs e)
        {
            // The drawn pins and name tags go, so the next UpdatePins draws them under the new settings.
            foreach (MarkerData m in s_dmm.Markers.Values)
            {
                MarkerData.Destroy(m);
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Player_OnSpawned_DMM_Patch
        {
            [HarmonyPostfix]
            private static void Player_OnSpawned_DMM_Postfix(Player __instance)
            {
                HUDCompass.Log.Debug($"Player_OnSpawned_DMM_Postfix");
                if (ZNet.IsSinglePlayer) // for dedicated the client has no game instance
                {
                    // In single player the world's ZDOs are local, so markers are built directly
                    // once the player spawns.
                    s_dmm.BuildMarkers();
                }
            }
        }

        /// <summary>
        /// The portal icon is looked up by name among the minimap's own icons, and only while no
        /// portal sprite is set yet.
        /// </summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Start))]
        private static class Minimap_Start_Patch
        {
            [HarmonyPostfix]
            private static void Minimap_Start_Postfix(Minimap __instance)
            {
                HUDCompass.Log.Debug($"Minimap_Start_Patch_Postfix");

                if (s_dmm.PortalMarkerSprite == null)
                {
                    foreach (Minimap.SpriteData d in Minimap.instance.m_icons)
                    {
                        if (d.m_icon.name == "mapicon_portal")
                        {
                            HUDCompass.Log.Debug($"Updating portal map icon");
                            s_dmm.PortalMarkerSprite = d.m_icon;

                            // Update Portal Icons now that we have one
                            foreach(MarkerType markerType in s_dmm.MarkerTypes.Values)
                            {
                                // Portal types built before this point had a null sprite, so they
                                // take the found icon here.
                                if(IsPortalType(markerType))
                                {
                                    markerType.Sprite = s_dmm.PortalMarkerSprite;
                                }
                            }
                            break;
                        }
                    }
                }

                foreach (Minimap.SpriteData d in Minimap.instance.m_icons)
                {
                    // Logs the sprite name and pin name of every minimap icon at debug level.
                    HUDCompass.Log.Debug($"icon name {d.m_icon.name} {d.m_name}");
                }
            }
        }

        /// <summary>
        /// A prefix, so the ZDO's uid is read before the game handles the destruction.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnZDODestroyed))]
        private static class ZNetScene_OnZDODestroyed_Patch
        {
            [HarmonyPrefix]
            private static void ZNetScene_OnZDODestroyed_Prefix(ZDO zdo)
            {
                HUDCompass.Log.Trace($"ZNetScene_OnZDODestroyed_Patch_Prefix");
                if (s_dmm.Markers.ContainsKey(zdo.m_uid))
                {
                    RemoveMarker(zdo.m_uid);
                }
            }
        }
    }
}
