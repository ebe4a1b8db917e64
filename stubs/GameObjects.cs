// Stand-in for the game's characters, ships, carts, wards, graves and items (global namespace, as
// the game has them). State the host sets is kept in plain fields.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_running, m_inAttack, m_staggering, m_knockedBack, m_dead, m_inInterior;
    public string m_lastMessage;
    public ZDOID GetZDOID() => GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
    public bool IsRunning() => m_running;
    public bool InAttack() => m_inAttack;
    public bool IsStaggering() => m_staggering;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsDead() => m_dead;
    public bool InInterior() => m_inInterior;
    /// <summary>
    /// Only the text is kept, in m_lastMessage; the message type is dropped and nothing is shown,
    /// unlike the game, which puts it on the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_inCutscene, m_inBed, m_teleporting;

    public void OnSpawned() => m_localPlayer = this;
    public void Update() { }
    public bool InCutscene() => m_inCutscene;
    public bool InBed() => m_inBed;
    public bool IsTeleporting() => m_teleporting;

    /// <summary>Leaves a grave holding the player's items where the player stands; none when
    /// the inventory is empty.</summary>
    public TombStone CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return null;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(transform.position, "Player_tombstone".GetStableHashCode());
        zdo.Set(ZDOVars.s_spawnPoint, transform.position);
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.AddComponent<ZNetView>().m_zdo = zdo;
        TombStone tomb = go.AddComponent<TombStone>();
        tomb.m_container.m_inventory.AddRange(m_inventory.m_inventory);
        m_inventory.m_inventory.Clear();
        tomb.Setup(Game.instance.GetPlayerProfile().m_playerName, Game.instance.GetPlayerProfile().GetPlayerID());
        return tomb;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int NrOfItems() => m_inventory.Count;
}

public class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_container = new Inventory();
    public void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// ownerName is not stored and only the owner id goes into the ZDO, unlike the game, which
    /// keeps the name as well.
    /// </summary>
    public void Setup(string ownerName, long ownerUID) => m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);

    /// <summary>All items were taken: the grave goes.</summary>
    public void OnTakeAllSuccess()
    {
        m_container.m_inventory.Clear();
        ZDOMan.instance.DestroyZDO(m_nview.GetZDO());
        Destroy(gameObject);
    }
}

public class Ship : MonoBehaviour
{
    public bool m_controlled;
    public void Awake() { }
    public bool HaveControllingPlayer() => m_controlled;
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $hud_rudder");
    public string GetHoverName() => Localization.instance.Localize("$hud_rudder");

    /// <summary>Takes the rudder.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        (m_ship ?? GetComponentInParent<Ship>()).m_controlled = true;
        return true;
    }
}

public class Vagon : MonoBehaviour
{
    public string m_name = "$tool_cart";
    public ConfigurableJoint m_attachJoin;
    public void Awake() { }
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cart_attach");
    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Hitches the cart to the user.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.connectedBody = character.GetComponent<Rigidbody>() ?? character.gameObject.AddComponent<Rigidbody>();
        return true;
    }
}

/// <summary>A ward: inside its radius only permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_all = new List<PrivateArea>();
    public float m_radius = 32f;
    public List<long> m_permitted = new List<long>();
    public void Awake() => s_all.Add(this);

    /// <summary>
    /// flash and wardCheck are ignored and every ward counts, enabled or not, where the game skips
    /// disabled wards.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        return !s_all.Any(a => a != null && a.transform.position.DistanceSqrXZ(point) <= (a.m_radius + radius) * (a.m_radius + radius) && !a.m_permitted.Contains(me));
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class Attack
{
    public Attack Clone() => (Attack)MemberwiseClone();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public PieceTable m_buildPieces;
            public EffectList m_hitEffect = new EffectList();
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>A new item object made from a prefab drops as the prefab of its name.</summary>
    public void OnCreateNew(GameObject go, bool newlyCreated)
    {
        if (go.TryGetComponent(out ItemDrop item) && item.m_itemData.m_dropPrefab == null)
        {
            item.m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(go.name.Replace("(Clone)", ""));
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes the items of another database that this one lacks.</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject item in other.m_items.Where(i => !m_items.Any(m => m.name == i.name)).ToList()) m_items.Add(item);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}
