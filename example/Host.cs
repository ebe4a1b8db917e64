/*
 * Builds a small game scene in one process for the HUDCompass plug-in and drives it frame by
 * frame. Start points the config at a fresh temporary folder, creates the plug-in and calls its
 * non-public Start. It then registers ship, cart and portal prefabs with ObjectDB and ZNetScene,
 * sets up the networking singletons, the minimap, the HUD and a spawned player, and places one
 * ship, cart and portal. Later calls to Start return at once because Plugin is already set. Spawn
 * and Frame use the singletons that Start creates, so they must be called after it.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using soldavex.ValheimMods;
using UnityEngine;

namespace HUDCompassExample
{
    /// <summary>
    /// The host's part, as the game and the mod loader do it: config paths, the plug-in on a
    /// GameObject, the game's objects, a player with a camera, and a ship, a cart and a portal.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Set first in Start; once it is non-null, further Start calls do nothing.
        /// </summary>
        public static HUDCompass Plugin;
        public static Player Player;
        public static GameCamera Camera;
        /// <summary>
        /// The ZDOs of the three objects that Start spawns, kept for callers; the portal's ZDO
        /// carries the tag "home".
        /// </summary>
        public static ZDO ShipZdo, CartZdo, PortalZdo;
        /// <summary>
        /// Inactive parent of every prefab that Prefab builds, and of the hammer item.
        /// </summary>
        static GameObject s_prefabs;

        public static void Start()
        {
            if (Plugin != null) return;
            // A new GUID-named folder on each run means no config from an earlier run is read
            // back. It has to be set before the component below is added, because the plug-in
            // builds its config file path from Paths.ConfigPath when it is constructed.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "HUDCompass-" + Guid.NewGuid().ToString("N"), "config");

            Plugin = new GameObject("BepInEx_Manager").AddComponent<HUDCompass>();
            // Start is not public, so it is looked up and invoked through reflection with no
            // arguments, in place of Unity calling it.
            typeof(HUDCompass).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
            Localization.instance.SetupLanguage("English");

            // Prefabs lie under an inactive root, so they are not awake themselves.
            s_prefabs = new GameObject("prefabs");
            s_prefabs.SetActive(false);
            GameObject ship = Prefab("Karve", "$ship_karve", typeof(Ship));
            // The ship's ShipControlls sits on a child named controls, not on the ship root.
            Child("controls", ship).AddComponent<ShipControlls>();
            GameObject cart = Prefab("Cart", "$tool_cart", typeof(Vagon));
            GameObject portal = Prefab("portal_wood", "$piece_portal", typeof(Piece));

            GameObject hammer = Child("Hammer", s_prefabs);
            // The hammer's piece table lists the ship and the cart, but not the portal.
            hammer.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
            hammer.GetComponent<PieceTable>().m_pieces.AddRange(new[] { ship, cart });
            GameObject dbObject = new GameObject("ObjectDB");
            // The component is added while its object is inactive, so Unity holds back its Awake
            // until SetActive(true), by which time m_items already holds the hammer. ZNetScene
            // below is set up the same way, so it wakes with its prefabs already in place.
            dbObject.SetActive(false);
            dbObject.AddComponent<ObjectDB>().m_items.Add(hammer);
            dbObject.SetActive(true);

            GameObject sceneObject = new GameObject("ZNetScene");
            sceneObject.SetActive(false);
            sceneObject.AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { ship, cart, portal });
            sceneObject.SetActive(true);

            new GameObject("FejdStartup").AddComponent<FejdStartup>().Start();
            new GameObject("ZNet").AddComponent<ZNet>();
            ZNet.IsSinglePlayer = true;
            new ZDOMan(1L);
            new ZRoutedRpc(1L);
            new GameObject("Game").AddComponent<Game>().Start();

            Minimap map = new GameObject("Minimap").AddComponent<Minimap>();
            // Sprites exist only for Icon4, Icon0 and Death; the map's AddPin gives a pin of any
            // other type a null icon.
            map.m_icons.Add(Icon("mapicon_portal", Minimap.PinType.Icon4));
            map.m_icons.Add(Icon("mapicon_fire", Minimap.PinType.Icon0));
            map.m_icons.Add(Icon("mapicon_death", Minimap.PinType.Death));
            map.Start();
            new GameObject("Hud").AddComponent<Hud>();
            // Each of these types gets an object of its own, named after the type.
            foreach (Type t in new[] { typeof(Chat), typeof(TextViewer), typeof(TextInput), typeof(EnvMan) })
            {
                new GameObject(t.Name).AddComponent(t);
            }

            Camera = new GameObject("Camera").AddComponent<GameCamera>();
            GameObject playerObject = new GameObject("Player");
            // The view gets its ZDO, placed at the origin with the stable hash of "Player", before
            // the Player component is added.
            playerObject.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            Player = playerObject.AddComponent<Player>();
            Player.OnSpawned();
            // Marks the player's spot as explored; with the map's 100 m radius, every point within
            // 100 m of the origin counts as explored.
            map.m_explored.Add(Vector3.zero);

            // Distances from the player at the origin: the ship is 50 m away (30 by 40), the cart
            // about 22.4 m, and the portal 60 m.
            ShipZdo = Spawn("Karve", new Vector3(30f, 0f, 40f));
            CartZdo = Spawn("Cart", new Vector3(-20f, 0f, 10f));
            PortalZdo = Spawn("portal_wood", new Vector3(0f, 0f, -60f));
            PortalZdo.Set(ZDOVars.s_tag, "home");
        }

        static GameObject Child(string name, GameObject parent)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local position, rotation and scale as they are,
            // rather than keeping its world pose.
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        static GameObject Prefab(string name, string pieceName, Type kind)
        {
            GameObject prefab = Child(name, s_prefabs);
            prefab.AddComponent<ZNetView>();
            // Piece is added on the next line for every prefab, so a kind of Piece is skipped
            // here; otherwise the prefab would get a second Piece component.
            if (kind != typeof(Piece)) prefab.AddComponent(kind);
            prefab.AddComponent<Piece>().m_name = pieceName;
            return prefab;
        }

        /// <summary>
        /// A blank 32 by 32 texture named after the icon, made into a sprite with a centred pivot
        /// at 100 pixels per unit.
        /// </summary>
        static Minimap.SpriteData Icon(string name, Minimap.PinType type)
            => new Minimap.SpriteData { m_name = type, m_icon = Sprite.Create(new Texture2D(32, 32) { name = name }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f) };

        /// <summary>A new object in the world: its ZDO, then its scene object.</summary>
        public static ZDO Spawn(string prefab, Vector3 position)
        {
            // The ZDO records the prefab by the stable hash of its name; CreateObject then builds
            // the scene object for that ZDO.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            ZNetScene.instance.CreateObject(zdo);
            return zdo;
        }

        /// <summary>One frame: the map's pins, then the HUD.</summary>
        public static void Frame()
        {
            Minimap.instance.UpdatePins();
            Hud.instance.Update();
        }
    }
}
