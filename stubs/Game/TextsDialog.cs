// Stand-in for the game's compendium dialog (TextsDialog): a scrolling list of titles built from
// the built-in topics and the player's known texts, and the selected title's text beside it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake builds a scroll list whose content starts 400 high, a topic area, a text area and an
/// inactive row template. Setup stores the player, fills the list and shows its first entry.
/// FillTextList destroys the old rows and lists the three built-in topics with empty text, then the
/// player's known texts, all localized. It places row i at i times m_spacing (40) down, and grows
/// the content to fit. ShowText marks one row selected, keeps its index, and clamps the scroll so
/// that row stays inside the viewport.
/// </summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public GameObject m_listElement;
        public GameObject m_selected;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private static readonly string[] BuiltInTopics = { "$inventory_activeeffects", "$inventory_logs", "$inventory_stats" };

    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public float m_spacing = 40f;
    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    private List<TextInfo> m_texts = new List<TextInfo>();
    private int m_selectionIndex;
    private float m_baseListSize;
    private Player m_player;

    private void Awake()
    {
        RectTransform list = GameUi.Rect("List", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-250f, 0f), new Vector2(400f, 400f), typeof(ScrollRect));
        RectTransform viewport = GameUi.Stretch("Viewport", list);
        m_listRoot = GameUi.Rect("Content", viewport, new Vector2(0f, 1f), Vector2.one, Vector2.zero, new Vector2(0f, 400f));
        m_listRoot.pivot = new Vector2(0.5f, 1f);
        var scroll = list.GetComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = m_listRoot;
        m_baseListSize = m_listRoot.rect.height;

        m_textAreaTopic = GameUi.Text("Topic", GameUi.Rect("TopicArea", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(200f, 250f), new Vector2(500f, 60f)), 32f);
        m_textArea = GameUi.Text("Text", GameUi.Rect("TextArea", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(200f, -50f), new Vector2(500f, 500f)), 20f);

        RectTransform row = GameUi.Rect("ElementPrefab", transform, new Vector2(0f, 1f), Vector2.one, Vector2.zero, new Vector2(0f, m_spacing), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        row.pivot = new Vector2(0.5f, 1f);
        RectTransform name = GameUi.Text("name", row, 24f).rectTransform;
        name.offsetMin = new Vector2(10f, 0f);
        name.offsetMax = new Vector2(-10f, 0f);
        GameUi.Stretch("selected", row, typeof(CanvasRenderer), typeof(Image)).gameObject.SetActive(false);
        m_elementPrefab = row.gameObject;
        m_elementPrefab.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        m_player = player;
        FillTextList();
        if (m_texts.Count > 0)
            ShowText(m_texts[0]);
    }

    /// <summary>Destroys the rows of the current list and builds the list again, keeping the selected index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillTextList()
    {
        foreach (TextInfo info in m_texts)
        {
            if (info.m_listElement != null)
                Destroy(info.m_listElement);
        }
        m_texts.Clear();
        foreach (string topic in BuiltInTopics)
            m_texts.Add(new TextInfo(Localization.instance.Localize(topic), ""));
        if (m_player != null)
        {
            foreach (KeyValuePair<string, string> known in m_player.GetKnownTexts())
                m_texts.Add(new TextInfo(Localization.instance.Localize(known.Key), Localization.instance.Localize(known.Value)));
        }

        for (int i = 0; i < m_texts.Count; i++)
        {
            TextInfo info = m_texts[i];
            info.m_listElement = Instantiate(m_elementPrefab, m_listRoot, false);
            info.m_listElement.SetActive(true);
            ((RectTransform)info.m_listElement.transform).anchoredPosition = new Vector2(0f, -i * m_spacing);
            Utils.FindChild(info.m_listElement.transform, "name").GetComponent<TMP_Text>().text = info.m_topic;
            info.m_selected = Utils.FindChild(info.m_listElement.transform, "selected").gameObject;
            info.m_selected.SetActive(i == m_selectionIndex);
            info.m_listElement.GetComponent<Button>().onClick.AddListener(() => ShowText(info));
        }
        m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(m_baseListSize, m_texts.Count * m_spacing));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = text.m_topic;
        m_textArea.text = text.m_text;
        foreach (TextInfo info in m_texts)
        {
            if (info.m_selected != null)
                info.m_selected.SetActive(false);
        }
        if (text.m_selected != null)
            text.m_selected.SetActive(true);
        m_selectionIndex = m_texts.IndexOf(text);
        SnapTo(text.m_listElement != null ? (RectTransform)text.m_listElement.transform : null);
    }

    /// <summary>Scrolls the list just enough to show the row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SnapTo(RectTransform item)
    {
        if (item == null)
            return;
        float view = m_listRoot.parent.GetComponent<RectTransform>().rect.height;
        float top = -item.anchoredPosition.y;
        float offset = Mathf.Clamp(m_listRoot.anchoredPosition.y, top + item.rect.height - view, top);
        m_listRoot.anchoredPosition = new Vector2(m_listRoot.anchoredPosition.x, Mathf.Clamp(offset, 0f, Mathf.Max(0f, m_listRoot.rect.height - view)));
    }
}
