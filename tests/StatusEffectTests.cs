/*
 * Checks two status effect features through a GameScene: hiding effects from the HUD with the
 * Hidden effects setting, and the Single column layout, which reparents HUD rows into a column and
 * must hand them back unchanged. Each test builds effects with Effects and pushes them with
 * Hud.UpdateStatusEffects. It then reads the HUD rows back, either as name texts or as layout
 * fingerprints from Look. Config changes made through SetSerializedValue only show after the next
 * UpdateStatusEffects call, so every change is followed by one.
 */
using System.Collections.Generic;
using System.Linq;
using ReferToCompendium;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class StatusEffectTests
{
    /// <summary>
    /// Registers each name as the localization word for se_ plus its lowercase form and builds an
    /// effect with the (Clone) suffix on its name and the $se_ token as m_name. For example, "Wet"
    /// gives Wet(Clone) and $se_wet. A null name stays a null entry so the HUD's handling of gaps
    /// can be tested.
    /// </summary>
    private static List<StatusEffect> Effects(GameScene scene, params string[] names)
    {
        return names.Select(name =>
        {
            if (name == null)
                return null;
            scene.Localization.AddWord("se_" + name.ToLowerInvariant(), name);
            return new StatusEffect { name = name + "(Clone)", m_name = "$se_" + name.ToLowerInvariant() };
        }).ToList();
    }

    /// <summary>
    /// Reads the visible text of each HUD row's Name child, in row order.
    /// </summary>
    private static IEnumerable<string> Names(GameScene scene) => scene.HudRows.Select(row => row.Find("Name").GetComponent<TMP_Text>().text);

    /// <summary>
    /// World position of the upper-right corner of the row's rect, which the column placement is
    /// checked against.
    /// </summary>
    private static Vector2 UpperRight(RectTransform row) => row.TransformPoint(new Vector3(row.rect.xMax, row.rect.yMax));

    /// <summary>
    /// Joins everything the column may change on a row and on its Name and Icon children into one
    /// string, so two equal strings mean the row was put back exactly.
    /// </summary>
    private static string Look(RectTransform row)
    {
        TMP_Text name = row.Find("Name").GetComponent<TMP_Text>();
        return row.parent.name + row.GetSiblingIndex() + row.anchoredPosition + row.sizeDelta + row.pivot + row.localScale.x
            + name.rectTransform.offsetMax + name.fontSize + name.enableAutoSizing + name.alignment + row.Find("Icon").GetComponent<RectTransform>().anchoredPosition;
    }

    [Fact]
    public void Hidden_effects_are_left_off_the_hud_only_and_a_change_applies_at_the_next_update()
    {
        // Wet is hidden by its internal name and Cold by its $se_ token.
        using var scene = new GameScene("[Status effects]\nHidden effects = Wet; $se_cold\n");
        List<StatusEffect> effects = Effects(scene, "Rested", "Wet", "Cold");

        scene.Hud.UpdateStatusEffects(effects);
        Assert.Equal(new[] { "Rested" }, Names(scene));
        // The list passed in keeps all three effects; hiding only changes which rows the HUD
        // shows.
        Assert.Equal(3, effects.Count);

        scene.Plugin.Config["Status effects", "Hidden effects"].SetSerializedValue("Rested");
        scene.Hud.UpdateStatusEffects(effects);
        Assert.Equal(new[] { "Wet", "Cold" }, Names(scene));
    }

    [Fact]
    public void Filter_keeps_null_entries_and_the_effects_before_the_first_hidden_one()
    {
        using var scene = new GameScene("[Status effects]\nHidden effects = Wet\nSingle column = false\n");

        // The null entry still yields a row with empty text, Wet is dropped, and Cold after it is
        // shown.
        scene.Hud.UpdateStatusEffects(Effects(scene, "Rested", null, "Wet", "Cold"));
        Assert.Equal(new[] { "Rested", "", "Cold" }, Names(scene));
    }

    [Fact]
    public void Filter_rules_parse_separators_blanks_duplicates_and_case_and_drop_the_clone_suffix()
    {
        // Commas, semicolons, LF and CRLF all separate entries; each entry is trimmed, and blanks
        // and the repeated Wet add nothing.
        var rules = new StatusEffectFilterRules(" Wet ,;\nCold\r\nWet;; rested ");
        Assert.True(rules.Hides("Wet", null) && rules.Hides(null, "Cold") && rules.Hides("rested", "$se_rested"));
        // Matching is case-sensitive: the entry is lowercase rested, so Rested is not hidden, and
        // the token $se_rested was never listed.
        Assert.False(rules.Hides("Rested", "$se_rested"));
        Assert.True(new StatusEffectFilterRules(" ;,\r\n ").IsEmpty);
        // Only one trailing (Clone) is removed, with surrounding spaces trimmed, so a doubled
        // suffix keeps one copy.
        Assert.Equal(new[] { "Rested", "Rested", "Rested(Clone)" },
            new[] { "Rested(Clone)", " Rested (Clone) ", "Rested(Clone)(Clone)" }.Select(StatusEffectFilterRules.NormalizeInternalName));
    }

    [Fact]
    public void Single_column_places_rows_at_position_scale_and_spacing_and_returns_them_exactly_when_off()
    {
        using var scene = new GameScene("[Status effects]\nSingle column = false\nPosition = -100, -300\nScale = 1.25\nRow spacing = 50\n");
        List<StatusEffect> effects = Effects(scene, "Rested", "Wet");
        scene.Hud.UpdateStatusEffects(effects);
        // Snapshot of the rows in the native layout, taken before the column is ever turned on.
        string[] native = scene.HudRows.Select(Look).ToArray();

        scene.Plugin.Config["Status effects", "Single column"].SetSerializedValue("true");
        scene.Hud.UpdateStatusEffects(effects);
        Assert.All(scene.HudRows, row => Assert.Equal("ReferToCompendium.StatusEffectColumn", row.parent.name));
        // Position -100, -300 puts the first row's upper-right corner at (1820, 780) here; Row
        // spacing 50 puts the second row 50 lower at 730, even with Scale 1.25 applied to each
        // row.
        Assert.Equal(new Vector2(1820f, 780f), UpperRight(scene.HudRows[0]));
        Assert.Equal(new Vector2(1820f, 730f), UpperRight(scene.HudRows[1]));
        Assert.Equal(1.25f, scene.HudRows[1].localScale.x);

        scene.Plugin.Config["Status effects", "Single column"].SetSerializedValue("false");
        scene.Hud.UpdateStatusEffects(effects);
        // Turning the column off must restore every row to the snapshot.
        Assert.Equal(native, scene.HudRows.Select(Look));
    }

    [Fact]
    public void A_row_moved_by_other_ui_makes_the_column_restore_the_rest_and_back_off_until_toggled()
    {
        using var scene = new GameScene("[Status effects]\nSingle column = false\n");
        List<StatusEffect> effects = Effects(scene, "Rested", "Wet", "Cold");
        scene.Hud.UpdateStatusEffects(effects);
        string[] native = scene.HudRows.Select(Look).ToArray();
        scene.Plugin.Config["Status effects", "Single column"].SetSerializedValue("true");
        scene.Hud.UpdateStatusEffects(effects);

        Transform nativeRoot = scene.Hud.m_statusEffectListRoot;
        // Another UI takes row 1 out of the native root while the column holds it.
        scene.HudRows[1].SetParent(nativeRoot.parent, false);
        scene.Hud.UpdateStatusEffects(effects);
        Assert.Contains("Status effect column left to the original UI: A status effect row was replaced or moved", scene.Log.ToString());
        // The column then gives up and returns the other two rows to their native look.
        Assert.Equal(new[] { native[0], native[2] }, new[] { Look(scene.HudRows[0]), Look(scene.HudRows[2]) });

        scene.HudRows[1].SetParent(nativeRoot, false);
        scene.HudRows[1].SetSiblingIndex(1);
        // Even with the row put back in place, the column stays off until the setting is toggled
        // off and on again.
        scene.Hud.UpdateStatusEffects(effects);
        Assert.Equal("StatusEffects", scene.HudRows[1].parent.name);
        scene.Plugin.Config["Status effects", "Single column"].SetSerializedValue("false");
        scene.Hud.UpdateStatusEffects(effects);
        scene.Plugin.Config["Status effects", "Single column"].SetSerializedValue("true");
        scene.Hud.UpdateStatusEffects(effects);
        Assert.All(scene.HudRows, row => Assert.Equal("ReferToCompendium.StatusEffectColumn", row.parent.name));

        RectTransform kept = scene.HudRows[0];
        // Object.Destroy takes effect at the end of the frame, hence the Frame call; destroying
        // the HUD must still return a row held by the column to its native parent.
        Object.Destroy(scene.Hud.gameObject);
        scene.Frame();
        Assert.Equal("StatusEffects", kept.parent.name);
    }
}
