// Stand-in for the game's inventory screen (InventoryGui): the compendium button, the compendium
// dialog and the dialogs and panels that can stand in front. The host shows and hides it.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake builds a hidden player panel with a button that opens the compendium, and hidden dialogs
/// and panels. Show and Hide toggle that panel and the flag IsVisible reads, and Hide also closes
/// the compendium. The button fills the compendium from the local player.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public TextsDialog m_textsDialog;
    public RectTransform m_skillsDialog;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public RectTransform m_variantDialog;
    public SplitDialog m_splitDialog;
    private GameObject m_player;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        GameUi.Fill((RectTransform)transform);

        m_player = GameUi.Stretch("Player", transform).gameObject;
        RectTransform texts = GameUi.Rect("Texts", m_player.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(140f, 260f), new Vector2(64f, 64f),
            typeof(CanvasRenderer), typeof(Image), typeof(Button));
        var button = texts.GetComponent<Button>();
        button.targetGraphic = texts.GetComponent<Image>();
        button.onClick.AddPersistentListener(this, nameof(OnOpenTexts));
        m_player.SetActive(false);

        m_textsDialog = GameUi.Rect("TextsDialog", transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000f, 700f), typeof(TextsDialog))
            .GetComponent<TextsDialog>();
        m_skillsDialog = GameUi.Stretch("Skills", transform);
        m_trophiesPanel = GameUi.Stretch("Trophies", transform).gameObject;
        m_achievementsPanel = GameUi.Stretch("Achievements", transform);
        m_variantDialog = GameUi.Stretch("VariantDialog", transform);
        m_splitDialog = GameUi.Stretch("SplitDialog", transform, typeof(SplitDialog)).GetComponent<SplitDialog>();
        foreach (Component panel in new Component[] { m_textsDialog, m_skillsDialog, m_trophiesPanel.transform, m_achievementsPanel, m_variantDialog, m_splitDialog })
            panel.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        m_player.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        m_player.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
    }

    private void OnOpenTexts()
    {
        m_textsDialog.gameObject.SetActive(true);
        m_textsDialog.Setup(Player.m_localPlayer);
    }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}
