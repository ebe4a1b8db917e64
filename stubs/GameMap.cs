// Stand-in for the game's map and HUD (global namespace, as the game has them): pins kept in
// lists, the map's UI objects built in Awake, a square world mapped onto the map image.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_checked;
        public long m_ownerID;
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    public Dictionary<Vector3, PinData> m_locationPins = new Dictionary<Vector3, PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public PinData m_deathPin;
    public bool[] m_visibleIconTypes = Enumerable.Repeat(true, System.Enum.GetValues(typeof(PinType)).Length).ToArray();
    public List<SpriteData> m_icons = new List<SpriteData>();
    public GameObject m_largeRoot;
    public Toggle m_publicPosition;
    public GameObject m_pinPrefab;
    public GameObject m_pinNamePrefab;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinRootSmall;
    public float m_pinSizeLarge = 32f;
    public float m_pinSizeSmall = 24f;
    public float m_largeZoom = 0.1f;
    /// <summary>Width of the square world shown on the map, centred on the origin.</summary>
    public float m_worldSize = 20000f;
    /// <summary>Explored spots and how far around each the map is uncovered.</summary>
    public List<Vector3> m_explored = new List<Vector3>();
    public float m_exploreRadius = 100f;

    public void Awake()
    {
        instance = this;
        m_largeRoot = Child("large", transform).gameObject;
        m_largeRoot.SetActive(false);
        m_mapImageLarge = Child("map_large", m_largeRoot.transform).gameObject.AddComponent<RawImage>();
        m_mapImageSmall = Child("map_small", transform).gameObject.AddComponent<RawImage>();
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(1000f, 1000f);
        m_mapImageSmall.rectTransform.sizeDelta = new Vector2(200f, 200f);
        m_pinRootLarge = Child("pins_large", m_largeRoot.transform);
        m_pinRootSmall = Child("pins_small", transform);
        m_publicPosition = Child("PublicPosition", m_largeRoot.transform).gameObject.AddComponent<Toggle>();
        m_pinPrefab = new GameObject("PinPrefab");
        m_pinPrefab.AddComponent<RectTransform>();
        m_pinPrefab.AddComponent<Image>();
        Child("Checked", m_pinPrefab.transform).gameObject.AddComponent<Image>().sprite = Sprite.Create(new Texture2D(32, 32) { name = "mapicon_checked" }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
        m_pinNamePrefab = new GameObject("PinNamePrefab");
        m_pinNamePrefab.AddComponent<RectTransform>();
        Child("Text", m_pinNamePrefab.transform).gameObject.AddComponent<TMP_Text>();
    }

    static RectTransform Child(string name, Transform parent)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        return rt;
    }

    /// <summary>
    /// Empty in this stub; the game's Minimap.Start sets up the map.
    /// </summary>
    public void Start() { }

    /// <summary>Draws the map's own pins; nothing is drawn here.</summary>
    public void UpdatePins() { }

    /// <summary>
    /// The save flag is ignored in this stub, whereas the game keeps it on the pin.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_checked = isChecked, m_ownerID = ownerID, m_icon = m_icons.FirstOrDefault(i => i.m_name == type)?.m_icon };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public void OnTogglePublicPosition() => ZNet.instance?.SetPublicReferencePosition(m_publicPosition.isOn);

    public void ToggleIconFilter(PinType type) => m_visibleIconTypes[(int)type] = !m_visibleIconTypes[(int)type];

    public bool IsExplored(Vector3 p) => m_explored.Any(e => e.DistanceSqrXZ(p) <= m_exploreRadius * m_exploreRadius);

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / m_worldSize + 0.5f;
        my = p.z / m_worldSize + 0.5f;
    }

    public Vector2 MapPointToLocalGuiPos(float mx, float my, RawImage img)
    {
        Rect uv = img.uvRect;
        Vector2 size = img.rectTransform.sizeDelta;
        return new Vector2(((mx - uv.x) / uv.width - 0.5f) * size.x, ((my - uv.y) / uv.height - 0.5f) * size.y);
    }

    public bool IsPointVisible(Vector3 p, RawImage img)
    {
        WorldToMapPoint(p, out float mx, out float my);
        Rect uv = img.uvRect;
        return mx >= uv.x && mx <= uv.x + uv.width && my >= uv.y && my <= uv.y + uv.height;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud m_instance;
    public static Hud instance => m_instance;
    public GameObject m_rootObject;
    public bool m_userHidden;

    public void Awake()
    {
        m_instance = this;
        m_rootObject = new GameObject("root");
        m_rootObject.AddComponent<RectTransform>().SetParent(transform, false);
    }

    /// <summary>
    /// Empty in this stub; the game's Hud.Update refreshes the HUD every frame.
    /// </summary>
    public void Update() { }
    public bool IsVisible() => !m_userHidden;
}

public class GuiScaler : MonoBehaviour
{
    public static List<GuiScaler> m_scalers = new List<GuiScaler>();
    public CanvasScaler m_canvasScaler;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public bool m_freeFly;
    public void Awake() => instance = this;
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public void Awake() => instance = this;
}

/// <summary>A mist area around its object.</summary>
public class ParticleMist : MonoBehaviour
{
    static readonly List<ParticleMist> s_all = new List<ParticleMist>();
    public float m_radius = 20f;
    public void Awake() => s_all.Add(this);
    public static bool IsInMist(Vector3 p) => s_all.Any(m => m != null && m.transform.position.DistanceSqrXZ(p) <= m.m_radius * m.m_radius);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    public void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The text prompt; the host answers it with OnEnter.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public int m_charLimit;
    public void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    /// <summary>
    /// This stub ignores the topic and shows no prompt; the game opens a text field for it.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
    }

    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

/// <summary>Replaces listed words with asterisks.</summary>
public static class CensorShittyWords
{
    public static HashSet<string> m_censoredWords = new HashSet<string>();

    public static bool Filter(string input, out string output)
    {
        output = string.Join(" ", input.Split(' ').Select(w => m_censoredWords.Contains(w.ToLowerInvariant()) ? new string('*', w.Length) : w));
        return output != input;
    }
}

/// <summary>Translates "$key" words with the strings loaded for the selected language.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    string m_language = "English";
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// This stub only clears the translations; the game loads the strings for the chosen language.
    /// </summary>
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Reads "key,text" lines into the translations.</summary>
    public bool LoadCSV(TextAsset file, string language)
    {
        foreach (string line in file.text.Split('\n'))
        {
            int comma = line.IndexOf(',');
            if (comma > 0) m_translations[line.Substring(0, comma).Trim()] = line.Substring(comma + 1).Trim().Trim('"');
        }
        return true;
    }

    public string Localize(string text)
        => System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
}
