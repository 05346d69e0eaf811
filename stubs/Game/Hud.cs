// Stand-in for the game's HUD (Hud): the status effect rows, one per effect in a horizontal line
// at the upper right, each showing the effect's localized name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake stretches the object over its parent and puts the status list at the upper right.
/// UpdateStatusEffects rebuilds every row only when the effect count changes, placing row i at i
/// times 64 units left of the corner. It then rewrites each row's Name with the localized effect
/// name, or empty for a null effect.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Set by the host while the player has hidden the HUD.</summary>
    public bool m_userHidden;
    public RectTransform m_statusEffectListRoot;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake()
    {
        instance = this;
        GameUi.Fill((RectTransform)transform);
        RectTransform hudRoot = GameUi.Stretch("hudroot", transform);
        m_statusEffectListRoot = GameUi.Rect("StatusEffects", hudRoot, Vector2.one, Vector2.one, new Vector2(-240f, -20f), new Vector2(400f, 80f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>Called by the game each frame with the player's current effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        if (m_statusEffects.Count != statusEffects.Count)
        {
            foreach (RectTransform old in m_statusEffects)
            {
                if (old != null)
                    Destroy(old.gameObject);
            }
            m_statusEffects.Clear();
            for (int i = 0; i < statusEffects.Count; i++)
            {
                RectTransform row = GameUi.Rect("StatusEffect", m_statusEffectListRoot, Vector2.one, Vector2.one, new Vector2(-i * 64f, 0f), new Vector2(56f, 80f));
                row.pivot = Vector2.one;
                GameUi.Rect("Icon", row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(32f, 32f), typeof(CanvasRenderer), typeof(Image));
                GameUi.Rect("Cooldown", row, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(32f, 32f), typeof(CanvasRenderer), typeof(Image));
                TMP_Text name = GameUi.Text("Name", row, 14f);
                name.enableAutoSizing = true;
                name.alignment = TextAlignmentOptions.Center;
                name.rectTransform.offsetMax = new Vector2(0f, -40f);
                GameUi.Text("TimeText", row, 12f).gameObject.SetActive(false);
                m_statusEffects.Add(row);
            }
        }

        for (int i = 0; i < statusEffects.Count; i++)
        {
            if (m_statusEffects[i] != null)
                Utils.FindChild(m_statusEffects[i], "Name").GetComponent<TMP_Text>().text = statusEffects[i] != null ? Localization.instance.Localize(statusEffects[i].m_name) : "";
        }
    }
}
