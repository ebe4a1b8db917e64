/*
 * Describes one kind of marker: the prefab it matches, its sprite, group and minimap pin type,
 * plus a config entry that decides whether it is shown.
 */
using soldavex.ModSdk;
using UnityEngine;

namespace soldavex.ValheimMods;

public enum MarkerGroup
{
    Ship,
    Cart,
    Portal,
    ActivePortal,
    Unknown,
}

public class MarkerType
{
    public string Prefab { get; }
    public int PrefabHash { get; }
    public Sprite Sprite { get; set; }
    public string Name { get; }
    public MarkerGroup Group { get; set; }
    private DelegatedConfigEntry<bool> _showConfigEntry { get; }
    public Minimap.PinType PinType { get; set; }
    

    /// <summary>
    /// Read from the config entry on every access, so a config change takes effect without
    /// rebuilding the type.
    /// </summary>
    public bool Show => _showConfigEntry.Value;

    public MarkerType(string prefab, Sprite sprite, string name, MarkerGroup group, Minimap.PinType pintype, DelegatedConfigEntry<bool> show)
    {
        Prefab = prefab;
        // Cached so lookups compare ints rather than names; the game's stable hash stays the same
        // across runs.
        PrefabHash = prefab.GetStableHashCode();
        Sprite = sprite;
        Name = name;
        Group = group;
        PinType = pintype;
        _showConfigEntry = show;
    }
}
