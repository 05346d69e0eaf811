/*
 * Checks that destroying the plugin's GameObject undoes its changes to the game. Both Harmony
 * patch ids are removed, the raven hint is gone, a HUD row is back under its native parent, and
 * the compendium list is back in native order and spacing with every element active. The setup
 * first reorders, folds and shows the hint, so each of these has something to undo.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ReferToCompendium;
using UnityEngine;
using Xunit;

namespace Tests;

public class UnloadTests
{
    [Fact]
    public void Destroying_the_plugin_removes_its_patches_and_gives_back_the_list_the_hud_rows_and_the_hint()
    {
        using var scene = new GameScene();
        scene.Learn("Runes", "Bees");
        scene.Localization.AddWord("se_wet", "Wet");
        var effects = new List<StatusEffect> { new StatusEffect { name = "Wet(Clone)", m_name = "$se_wet" } };
        scene.Hud.UpdateStatusEffects(effects);
        RectTransform row = scene.HudRows[0];
        scene.OpenCompendium();
        // Moves the first title to the third place, then folds a row and closes the dialog so the
        // hint appears.
        scene.Drag(0, 2);
        scene.Click(scene.FoldButton(scene.Rows[0]));
        scene.Dialog.gameObject.SetActive(false);
        scene.Frame();
        Assert.NotNull(Utils.FindChild(scene.Canvas.transform, "ReferToCompendium.RavenHint"));

        Object.Destroy(scene.Plugin.gameObject);
        scene.Frame();
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginId) || Harmony.HasAnyPatches(Plugin.PluginId + ".StatusEffects"));
        Assert.Null(Utils.FindChild(scene.Canvas.transform, "ReferToCompendium.RavenHint"));
        Assert.Equal("StatusEffects", row.parent.name);
        Assert.Equal(new Vector2(0f, 0f), row.anchoredPosition);
        List<TextsDialog.TextInfo> texts = scene.Texts;
        Assert.Equal(new[] { "Active effects", "Logs", "Stats", "Runes", "Bees" }, texts.Select(info => info.m_topic));
        // Entries sit 40 units apart from 0 in their first order, as if the drag had never
        // happened.
        Assert.Equal(new[] { 0f, -40f, -80f, -120f, -160f }, texts.Select(info => ((RectTransform)info.m_listElement.transform).anchoredPosition.y));
        Assert.All(texts, info => Assert.True(info.m_listElement.activeSelf));

        scene.OpenCompendium();
        Assert.Equal(new[] { "Active effects", "Logs", "Stats", "Runes", "Bees" }, scene.Labels);
        // After reopening, the labels carry no fold markers and no Controls object is added to the
        // list.
        Assert.Null(Utils.FindChild(scene.Dialog.m_listRoot, "ReferToCompendium.Controls"));
    }
}
