/*
 * Checks the hint bubble the plug-in shows beside the inventory's compendium button: its text, its
 * place and size, how it disappears behind every blocking window or setting, how it stays on
 * screen when the button moves far out, and that a second inventory does not add a second hint
 * object.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class HintTests
{
    /// <summary>
    /// SingleOrDefault gives null when no bubble is shown, so the tests can assert hiding; it
    /// throws if two exist.
    /// </summary>
    private static RectTransform Bubble(GameScene scene) =>
        scene.Canvas.GetComponentsInChildren<RectTransform>().SingleOrDefault(rect => rect.name == "AmbientCompendiumHint");

    [Fact]
    public void Hint_stands_left_of_the_compendium_button_sized_to_its_text_and_hides_behind_blockers()
    {
        using var scene = new GameScene();
        scene.Inventory.Show();
        scene.Frame();

        RectTransform bubble = Bubble(scene);
        Assert.Equal("The compendium holds everything you have learned. Click the raven to open it.",
            bubble.Find("Text").GetComponent<TMP_Text>().text);
        Assert.Equal(1074.4f - 4f, bubble.TransformPoint(new Vector3(bubble.rect.xMax, 0f)).x, 3);
        // The width stays at 280 while the height follows the text: 4 × 24 + 16 = 112 for the
        // four-line default text, and 27 + 16 = 43 for the one-line text set below.
        Assert.Equal(new Vector2(280f, 4 * 24f + 16f), new Vector2(bubble.rect.width, bubble.rect.height));
        Assert.Equal(814.08f, bubble.TransformPoint(Vector3.zero).y, 3);

        // Setting the value through its serialized form passes through the entry's Value setter,
        // so the bubble resizes on the next frame.
        scene.Plugin.Config["Raven hint", "Text"].SetSerializedValue("Look here");
        scene.Frame();
        Assert.Equal(new Vector2(280f, 27f + 16f), new Vector2(bubble.rect.width, bubble.rect.height));

        var blockers = new Action<bool>[]
        {
            on => Menu.Visible = on,
            on => global::Console.Visible = on,
            on => scene.Chat.Focused = on,
            on => TextViewer.instance.Visible = on,
            on => scene.Hud.m_userHidden = on,
            on => scene.Inventory.m_skillsDialog.gameObject.SetActive(on),
            on => scene.Inventory.m_trophiesPanel.SetActive(on),
            on => scene.Inventory.m_achievementsPanel.gameObject.SetActive(on),
            on => scene.Inventory.m_variantDialog.gameObject.SetActive(on),
            on => scene.Inventory.m_splitDialog.gameObject.SetActive(on),
            on => scene.Plugin.Config["Raven hint", "Enabled"].SetSerializedValue(on ? "false" : "true"),
        };
        // Each blocker is switched on and then off, with a frame after each step; the bubble must
        // disappear and then come back. The last blocker turns the Enabled setting off.
        foreach (Action<bool> blocker in blockers)
        {
            blocker(true);
            scene.Frame();
            Assert.Null(Bubble(scene));
            blocker(false);
            scene.Frame();
            Assert.NotNull(Bubble(scene));
        }
        // Opening the compendium removes the hint for good in this scene.
        scene.OpenCompendium();
        Assert.Null(Bubble(scene));
    }

    [Fact]
    public void Hint_stays_inside_the_screen_and_starts_fresh_for_a_new_inventory()
    {
        using var scene = new GameScene();
        scene.Inventory.Show();
        var button = (RectTransform)Utils.FindChild(scene.Inventory.transform, "Texts");
        // Moves the button so far up and left that the bubble would spill off screen; it must stop
        // 10 units inside the left edge and 10 below the top of the 1080-unit screen.
        button.anchoredPosition = new Vector2(-800f, 530f);
        scene.Frame();
        RectTransform bubble = Bubble(scene);
        Assert.Equal(10f, bubble.TransformPoint(new Vector3(bubble.rect.xMin, 0f)).x, 3);
        Assert.Equal(1080f - 10f, bubble.TransformPoint(new Vector3(0f, bubble.rect.yMax)).y, 3);

        var second = new GameObject("InventoryGui2", typeof(RectTransform));
        second.transform.SetParent(scene.Canvas.transform, false);
        second.AddComponent<InventoryGui>().Show();
        scene.Frame(2);
        // Passing true includes inactive objects, so this proves no second hint object was made,
        // not just that one is hidden.
        Assert.Single(scene.Canvas.GetComponentsInChildren<RectTransform>(true), rect => rect.name == "ReferToCompendium.RavenHint");
        Assert.Equal(930.4f, Bubble(scene).TransformPoint(Vector3.zero).x, 3);
    }
}
