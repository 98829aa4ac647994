// Stand-in for the host (Valheim): game services - MessageHud, Localization, EnvMan (day, weather, wind), RandEventSystem, Game, GameCamera, Menu, MusicMan, Utils.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    internal static event Action<MessageType, string> MessageShown;
    internal string m_centerMessage;
    internal float m_centerTime;
    internal readonly List<string> m_topLeftMessages = new List<string>();

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool forceShow = false, bool extra = false)
    {
        text = Localization.instance.Localize(text ?? "");
        if (type == MessageType.Center)
        {
            m_centerMessage = text;
            m_centerTime = Time.time;
        }
        else
        {
            if (amount > 1) text += " x" + amount;
            m_topLeftMessages.Add(text);
            if (m_topLeftMessages.Count > 10) m_topLeftMessages.RemoveAt(0);
        }
        MessageShown?.Invoke(type, text);
    }
}

public class Localization
{
    private static Localization m_instance;
    private static string s_selectedLanguage = "English";
    // Vanilla words the host's content registers; SetupLanguage starts from these.
    internal static readonly Dictionary<string, string> s_baseWords = new Dictionary<string, string>();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage(s_selectedLanguage);
            }
            return m_instance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        s_selectedLanguage = language;
        m_translations.Clear();
        foreach (KeyValuePair<string, string> word in s_baseWords) m_translations[word.Key] = word.Value;
        return true;
    }

    private void AddWord(string key, string value)
    {
        m_translations.Remove(key);
        m_translations.Add(key, value);
    }

    public string GetSelectedLanguage() => s_selectedLanguage;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf('$', i);
            if (start < 0) break;
            int end = start + 1;
            while (end < text.Length && (char.IsAsciiLetterOrDigit(text[end]) || text[end] == '_')) end++;
            result.Append(text, i, start - i);
            string word = text.Substring(start + 1, end - start - 1);
            result.Append(word.Length > 0 && m_translations.TryGetValue(word, out string translated) ? translated : text.Substring(start, end - start));
            i = end;
        }
        result.Append(text, i, text.Length - i);
        return result.ToString();
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_snowBuildup;
}

public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public static EnvMan instance => s_instance;

    public long m_dayLengthSec = 1200L;
    private EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    private float m_windIntensity = 0.3f;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private double GameTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay() => (int)Math.Floor(GameTime() / m_dayLengthSec);

    public float GetDayFraction()
    {
        double time = GameTime();
        return (float)((time - Math.Floor(time / m_dayLengthSec) * m_dayLengthSec) / m_dayLengthSec);
    }

    public static bool IsDay()
    {
        if (s_instance == null) return false;
        float fraction = s_instance.GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public static bool IsNight() => s_instance != null && !IsDay();

    public static bool IsWet() => s_instance != null && s_instance.m_currentEnv.m_isWet;

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public float GetWindIntensity() => m_windIntensity;

    // Valheim's dev command "wind <angle> <intensity>" fixes the wind; the stand-in keeps only its strength.
    internal void SetDebugWind(float intensity) => m_windIntensity = Mathf.Clamp01(intensity);

    internal void SetForceEnvironment(string name, bool wet) =>
        m_currentEnv = new EnvSetup { m_name = string.IsNullOrEmpty(name) ? "Clear" : name, m_isWet = wet };
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}

public class RandEventSystem : MonoBehaviour
{
    private static RandEventSystem m_instance;
    public static RandEventSystem instance => m_instance;

    private RandomEvent m_randomEvent;
    private RandomEvent m_activeEvent;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update() => UpdateActiveEvent();

    // The event is active for the local player while the player is inside its area.
    private void UpdateActiveEvent()
    {
        Player player = Player.m_localPlayer;
        Vector3 position = player != null ? player.transform.position : Vector3.zero;
        m_activeEvent = m_randomEvent != null && player != null && position.y <= 3000f &&
            Utils.DistanceXZ(position, m_randomEvent.m_pos) < m_randomEvent.m_eventRange ? m_randomEvent : null;
    }

    public static bool HaveActiveEvent() => m_instance != null && m_instance.m_activeEvent != null;

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    internal void SetRandomEventByName(string name, Vector3 pos)
    {
        m_randomEvent = new RandomEvent { m_name = name, m_pos = pos };
        UpdateActiveEvent();
    }

    internal void ResetRandomEvent()
    {
        m_randomEvent = null;
        m_activeEvent = null;
    }
}

public class Game : MonoBehaviour
{
    /// <summary>
    /// This stub always reports that the game is not paused, whereas the game's version returns
    /// true while play is paused.
    /// </summary>
    public static bool IsPaused() => false;
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;
    public static GameCamera instance => m_instance;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private float m_pitch;

    private void LateUpdate()
    {
        Follow();
        UpdateMouseCapture();
    }

    // The host's view: the camera stays at the local player's eyes, turned with the player and pitched by LookAt.
    internal void Follow()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.7f;
        transform.rotation = player.transform.rotation * Quaternion.Euler(m_pitch, 0f, 0f);
    }

    internal void LookAt(Vector3 point)
    {
        Follow();
        Vector3 direction = point - transform.position;
        m_pitch = -Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
        Follow();
    }

    // As the game: the cursor is locked to the view unless a window (console, inventory, store, menu) is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.s_visible = global::Console.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible();
        ZCursor.LockState = ZCursor.s_visible ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

public class Menu : MonoBehaviour
{
    private static Menu m_instance;
    private bool m_visible;

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // Escape closes the open menu, or opens it when no other window has the focus.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) m_visible = false;
        else if (!Console.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible()) m_visible = true;
    }
}

public class MusicMan : MonoBehaviour
{
    private static MusicMan m_instance;
    public static MusicMan instance => m_instance;

    public static float m_masterMusicVolume = 1f;
    public AudioMixerGroup m_musicMixer;
    private AudioSource m_musicSource;

    private void Awake()
    {
        m_instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
        m_musicSource.volume = 0f;
        m_musicSource.clip = AudioClip.Create("meadows", 22050, 1, 22050, false);
        m_musicSource.Play();
    }

    internal AudioSource MusicSource => m_musicSource;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    // As the game: the playing track fades toward the music volume of the settings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => m_musicSource.volume = Mathf.Clamp(m_masterMusicVolume, m_musicSource.volume - Time.deltaTime / 3f, m_musicSource.volume + Time.deltaTime / 3f);
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < aParent.childCount; i++)
            {
                Transform child = aParent.GetChild(i);
                if (child.name == aName) return child;
                Transform found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }
            return null;
        }
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(aParent);
        while (queue.Count > 0)
        {
            Transform node = queue.Dequeue();
            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                if (child.name == aName) return child;
                queue.Enqueue(child);
            }
        }
        return null;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int end = name.IndexOfAny(new[] { '(', ' ' });
        return end >= 0 ? name.Substring(0, end) : name;
    }
}
