/*
 * Covers markers for ships, carts and portals: their colours and labels, hiding them by setting or
 * while a ship is controlled, adding and removing them with their ZDOs, clearing them on world
 * changes, sending them from server to client, naming carts and ships, and redrawing them when map
 * settings change. Markers are read from the shared marker manager by ZDO id.
 */
using System.Linq;
using HUDCompassExample;
using soldavex.ValheimMods;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HUDCompassTests
{
    public class MarkerTests : HostTest
    {
        /// <summary>
        /// Returns null when the manager holds no marker for the ZDO's id.
        /// </summary>
        static MarkerData Marker(ZDO zdo) => HUDCompass.s_dmm.Markers.TryGetValue(zdo.m_uid, out MarkerData m) ? m : null;
        static GameObject SceneObject(ZDO zdo) => ZNetScene.instance.FindInstance(zdo).gameObject;

        [Fact]
        public void ShipsCartsAndPortalsGetColouredMarkersUnlessHidden()
        {
            // Connecting the portal to a target makes it an active portal, and
            // SettingChanged_MapPins rebuilds the marker pins so that it is seen.
            Host.PortalZdo.SetConnection(ZDOExtraData.ConnectionType.Portal, new ZDOID(1L, 999u));
            DynamicMapMarkers.SettingChanged_MapPins(null, null);
            Host.Frame();
            // Colours by type: ship yellow, cart cyan, portal orange (255, 153, 51).
            Assert.Equal(Color.yellow, Marker(Host.ShipZdo).Marker.GetComponent<Image>().color);
            Assert.Equal(Color.cyan, Marker(Host.CartZdo).Marker.GetComponent<Image>().color);
            Assert.Equal(new Color(1f, 153f / 255f, 51f / 255f), Marker(Host.PortalZdo).Marker.GetComponent<Image>().color);
            Assert.Equal("home", Marker(Host.PortalZdo).Label);
            // There is one pin per marker, compared by name in sorted order.
            Assert.Equal(new[] { "ActivePortal", "Cart", "Ship" }, HUDCompass.s_dmm.PinData.Select(p => p.m_name).OrderBy(n => n));

            // A controlled ship loses its marker and Show Carts false removes the cart's, both on
            // the next frame.
            SceneObject(Host.ShipZdo).GetComponent<Ship>().m_controlled = true;
            using (Setting("G - Dynamic Types", "Show Carts", false))
            {
                Host.Frame();
                // Unity's overloaded == treats a destroyed object as null, which Assert.Null would
                // not, so destroyed markers are checked this way.
                Assert.True(Marker(Host.ShipZdo).Marker == null);
                Assert.True(Marker(Host.CartZdo).Marker == null);
            }
            SceneObject(Host.ShipZdo).GetComponent<Ship>().m_controlled = false;

            // Spawning a ship ZDO adds a marker at once, and destroying the ZDO removes it.
            ZDO raft = Host.Spawn("Karve", new Vector3(10f, 0f, 10f));
            Assert.NotNull(Marker(raft));
            ZDOMan.instance.DestroyZDO(raft);
            Assert.Null(Marker(raft));

            // A client handshake clears all markers and so does loading a world; spawning the
            // player afterwards rebuilds them, back to the host's three objects.
            ZNet.instance.RPC_ClientHandshake(null, false, "");
            Assert.Empty(HUDCompass.s_dmm.Markers);
            Host.Player.OnSpawned();
            new World().LoadWorld();
            Assert.Empty(HUDCompass.s_dmm.Markers);
            Host.Player.OnSpawned();
            Assert.Equal(3, HUDCompass.s_dmm.Markers.Count);
        }

        [Fact]
        public void ServerSendsMarkersToAJoiningClientWhichAddsThem()
        {
            var dmm = HUDCompass.s_dmm;
            var peer = new ZNetPeer { m_uid = 2L, m_playerName = "Client" };
            ZNet.instance.m_peers.Add(peer);
            ZRoutedRpc.instance.m_sent.Clear();
            try
            {
                // The joining client gets one AddMarkerFromServer call per marker, each aimed at
                // its uid.
                ZNet.instance.RPC_CharacterID(peer.m_rpc, new ZDOID(2L, 1u));
                var calls = ZRoutedRpc.instance.m_sent.Where(c => c.method == "AddMarkerFromServer").ToList();
                Assert.Equal(dmm.Markers.Count, calls.Count);
                Assert.All(calls, c => Assert.Equal(2L, c.target));

                // Markers are compared as (ZDO id, label) pairs sorted by id, so their order does
                // not matter.
                var sent = dmm.Markers.Values.Select(m => (m.Zdoid, m.Label)).OrderBy(m => m.Zdoid.ID).ToList();
                // Replaying the captured calls as a client after clearing must rebuild exactly the
                // same set.
                ZNet.instance.m_isServer = false;
                dmm.DestroyMarkers();
                foreach (var call in calls) ZRoutedRpc.instance.HandleRoutedRPC(1L, call.method, call.args);
                Assert.Equal(sent, dmm.Markers.Values.Select(m => (m.Zdoid, m.Label)).OrderBy(m => m.Zdoid.ID));
            }
            finally
            {
                ZNet.instance.m_isServer = true;
                ZNet.instance.m_peers.Remove(peer);
                // Rebuilding as server restores the markers for later tests.
                dmm.BuildMarkers();
            }
        }

        [Fact]
        public void ServerSendsPlayerPinsOncePerInterval()
        {
            var peer = new ZNetPeer { m_uid = 3L };
            ZNet.instance.m_peers.Add(peer);
            try
            {
                using (Setting("F - Dynamic Pins", "Player pin refresh pin interval", 0.5f))
                {
                    // A first 0.5 s step is sent and its messages cleared; six further 0.2 s steps
                    // total 1.2 s, which crosses the 0.5 s interval twice, so two time and two
                    // player list messages go out.
                    ZNet.instance.SendPeriodicData(0.5f);
                    peer.m_rpc.m_sent.Clear();
                    for (int i = 0; i < 6; i++) ZNet.instance.SendPeriodicData(0.2f);
                    Assert.Equal(2, peer.m_rpc.m_sent.Count(c => c.method == "NetTime"));
                    Assert.Equal(2, peer.m_rpc.m_sent.Count(c => c.method == "PlayerList"));
                }
            }
            finally
            {
                ZNet.instance.m_peers.Remove(peer);
            }
        }

        [Fact]
        public void ModifierAndUseNamesCartsAndShipsForHoverAndMap()
        {
            Vagon cart = SceneObject(Host.CartZdo).GetComponent<Vagon>();
            ShipControlls controls = SceneObject(Host.ShipZdo).GetComponentInChildren<ShipControlls>();
            // Both hover texts offer naming.
            Assert.Contains("Name cart", cart.GetHoverText());
            Assert.Contains("Name ship", controls.GetHoverText());
            // Holding Shift while using starts naming instead of the normal use: Interact returns
            // false and a text input opens, which OnEnter fills.
            Input.held.Add(KeyCode.LeftShift);
            try
            {
                Assert.False(cart.Interact(Host.Player, false, false));
                TextInput.instance.OnEnter("Bessie");
                Assert.False(controls.Interact(Host.Player, false, false));
                TextInput.instance.OnEnter("Sea Wolf");
            }
            finally
            {
                Input.held.Clear();
            }
            // The cart was not attached to the player.
            Assert.Null(cart.m_attachJoin);
            Assert.Equal("Bessie", cart.GetHoverName());
            Assert.Equal("Sea Wolf", controls.GetHoverName());
            Host.Frame();
            // After a frame the names show as marker labels.
            Assert.Equal("Bessie", Marker(Host.CartZdo).Label);
            Assert.Equal("Sea Wolf", Marker(Host.ShipZdo).Label);
        }

        [Fact]
        public void NamingInsideAForeignWardIsRefused()
        {
            Vagon cart = SceneObject(Host.CartZdo).GetComponent<Vagon>();
            // A ward the player has no access to, as the message shows, blocks naming, so no text
            // input opens.
            GameObject ward = new GameObject("ward");
            ward.AddComponent<PrivateArea>();
            Input.held.Add(KeyCode.LeftShift);
            try
            {
                Assert.False(cart.Interact(Host.Player, false, false));
                Assert.Equal("$piece_noaccess", Host.Player.m_lastMessage);
                Assert.False(TextInput.IsVisible());
            }
            finally
            {
                Input.held.Clear();
                Object.Destroy(ward);
            }
        }

        [Fact]
        public void ChangingMapPinSettingsRedrawsTheMarkers()
        {
            // With the large map open, name tags are shown.
            Map.m_largeRoot.SetActive(true);
            try
            {
                Host.Frame();
                MarkerData portal = Marker(Host.PortalZdo);
                Assert.True(portal.Nametag.activeSelf);
                // Turning names off destroys the marker and its tag at once; the next frame
                // redraws the marker with an inactive tag.
                using (Setting("H - Dynamic Names", "Show dynamic names on map", false))
                {
                    Assert.True(portal.Marker == null);
                    Assert.True(portal.Nametag == null);
                    Host.Frame();
                    Assert.True(portal.Marker != null);
                    Assert.False(portal.Nametag.activeSelf);
                }
                // Turning pins off removes the marker, and no frame brings it back while the
                // setting stays off.
                using (Setting("F - Dynamic Pins", "Show dynamic pins on map", false))
                {
                    Assert.True(portal.Marker == null);
                    Host.Frame();
                    Assert.True(portal.Marker == null);
                }
            }
            finally
            {
                // Closing the map again leaves it as later tests expect.
                Map.m_largeRoot.SetActive(false);
            }
        }
    }
}
