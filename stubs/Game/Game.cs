// Stand-in for the game: its localization, local player, chat, menu and console states, input and
// helpers that the plug-in touches. The host (example or tests) sets their states.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public sealed class Localization
{
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>(StringComparer.Ordinal);
    private string _language = "English";

    public Localization()
    {
        instance = this;
    }

    public static Localization instance { get; private set; }

    public static event Action OnLanguageChange;

    /// <summary>Adds the word for a token, given without its "$".</summary>
    public void AddWord(string key, string word)
    {
        _words[key] = word;
    }

    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", match => _words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }

    public string GetSelectedLanguage() => _language;

    public void SetLanguage(string language)
    {
        _language = language;
        OnLanguageChange?.Invoke();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private List<KeyValuePair<string, string>> m_knownTexts = new List<KeyValuePair<string, string>>();

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    /// <summary>Label (a $token or a plain title) and text of a compendium entry the player learned.</summary>
    public void AddKnownText(string label, string text)
    {
        m_knownTexts.Add(new KeyValuePair<string, string>(label, text));
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GameObject m_npcTextBase;

    /// <summary>Set by the host while the chat input has focus.</summary>
    public bool Focused;

    private void Awake()
    {
        instance = this;
        m_npcTextBase = GameUi.Rect("npc_text", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 60f),
            typeof(CanvasGroup), typeof(Animator)).gameObject;
        GameUi.Text("Text", m_npcTextBase.transform, 20f);
        GameUi.Text("Topic", m_npcTextBase.transform, 20f);
        m_npcTextBase.SetActive(false);
    }

    public bool HasFocus() => Focused;
}

/// <summary>Set by the host while the game menu is open.</summary>
public static class Menu
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

/// <summary>Set by the host while the game console is open.</summary>
public static class Console
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    /// <summary>Set by the host while a text (a sign, a rune) is shown.</summary>
    public bool Visible;

    private void Awake()
    {
        instance = this;
    }

    public bool IsVisible() => Visible;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public static class ZInput
{
    private static string _pressed;
    private static int _pressedFrame = -1;

    public static bool GamepadActive;

    /// <summary>Stand-in only: the gamepad button is down during the next frame.</summary>
    public static void PressButton(string name)
    {
        GamepadActive = true;
        _pressed = name;
        _pressedFrame = Time.frameCount + 1;
    }

    public static bool IsExclusiveGamepadActive() => GamepadActive;

    public static bool GetButtonDown(string name) => name == _pressed && Time.frameCount == _pressedFrame;
}

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
                return child;
            Transform found = FindChild(child, name, searchType);
            if (found != null)
                return found;
        }
        return null;
    }
}

/// <summary>What the game's prefabs hold, built in code.</summary>
internal static class GameUi
{
    internal static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, params Type[] components)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        foreach (Type type in components)
            rect.gameObject.AddComponent(type);
        return rect;
    }

    internal static void Fill(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
    }

    internal static RectTransform Stretch(string name, Transform parent, params Type[] components)
    {
        return Rect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, components);
    }

    internal static TMP_Text Text(string name, Transform parent, float fontSize)
    {
        var text = Stretch(name, parent, typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        text.fontSize = fontSize;
        return text;
    }
}
