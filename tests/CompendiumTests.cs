/*
 * Each test builds a GameScene, learns a few titles, opens the compendium and then acts only
 * through pointer clicks, drags, gamepad presses and frames. It asserts on what a player would
 * see: row labels top to bottom, fold-button captions, the toolbar, the selected row and the
 * folded-group header. Persistence is checked by reading the layout file or by building a second
 * scene on the same folder, which acts as a game restart.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests;

public class CompendiumTests
{
    /// <summary>
    /// Three built-in topics come first, then the learned titles in learning order; this is what
    /// the list shows with no saved layout.
    /// </summary>
    private static readonly string[] GameOrder = { "Active effects", "Logs", "Stats", "Runes", "Bees", "Trolls" };

    /// <summary>
    /// A non-null folder reuses an earlier scene's game folder, so its saved layout is loaded as
    /// after a restart.
    /// </summary>
    private static GameScene OpenScene(string folder = null)
    {
        var scene = new GameScene(folder: folder);
        scene.Learn("Runes", "Bees", "Trolls");
        scene.OpenCompendium();
        return scene;
    }

    /// <summary>Fifteen titles: more than the viewport shows, so the list scrolls.</summary>
    private static GameScene OpenLongList()
    {
        var scene = new GameScene();
        // Twelve learned titles plus the three built-in topics give the fifteen rows.
        scene.Learn(Enumerable.Range(1, 12).Select(i => "Title " + i).ToArray());
        scene.OpenCompendium();
        return scene;
    }

    /// <summary>
    /// Reads whether the row's "selected" child is active; the first test uses it to check that
    /// exactly one row stays highlighted after a refill.
    /// </summary>
    private static bool Selected(GameObject row) => Utils.FindChild(row.transform, "selected").gameObject.activeSelf;

    /// <summary>
    /// Single throws unless exactly one folded-group header row is present.
    /// </summary>
    private static GameObject Header(GameScene scene) => scene.Rows.Single(row => row.name == "ReferToCompendium.CollapsedGroup");

    [Fact]
    public void Layout_decorates_each_row_from_the_next_frame_and_comes_back_after_a_refill()
    {
        using var scene = new GameScene();
        scene.Learn("Runes", "Bees", "Trolls");
        scene.ClickRaven();
        // ClickRaven runs no frame, so no row has the plug-in's controls yet.
        Assert.All(scene.Rows, row => Assert.Null(Utils.FindChild(row.transform, "ReferToCompendium.Controls")));

        scene.Frame();
        Assert.All(scene.Rows, row => Assert.Equal("-", scene.Caption(scene.FoldButton(row))));
        Assert.Equal(new[] { "Drag a title to reorder it; fold it with its - button.", "Reset" }, scene.ToolbarCaptions);

        // Active effects is dropped past Bees' middle, giving Logs, Stats, Runes, Bees, Active
        // effects, Trolls; Rows[4] is then Active effects, which gets folded.
        scene.Drag(0, 4);
        scene.Click(scene.FoldButton(scene.Rows[4]));
        scene.Click(Utils.FindChild(scene.Rows[1].transform, "name").gameObject);
        Assert.Equal("Stats", scene.Dialog.m_textAreaTopic.text);
        // Refilling the list by hand checks that the decorations, the fold and the selection come
        // back on the rebuilt rows.
        scene.Dialog.FillTextList();
        scene.Frame();
        Assert.Equal(new[] { "Logs", "Stats", "Runes", "Bees", "Trolls", "[+] Folded titles (1)" }, scene.Labels);
        // Six rows plus one other child; a refill must not leave any extra objects under the list
        // root.
        Assert.Equal(6 + 1, scene.Dialog.m_listRoot.childCount);
        Assert.True(Selected(scene.Rows[1]));
        Assert.Equal(1, scene.Rows.Count(Selected));
    }

    [Fact]
    public void Drag_shows_its_visuals_holds_off_snapping_and_drops_within_the_section()
    {
        using var scene = OpenLongList();
        RectTransform content = scene.Dialog.m_listRoot;

        // Drags Logs to just below Title 1's middle and holds it there, so the drop line and the
        // floating title can be checked mid-drag.
        PointerEventData data = scene.DragStart(1, 3);
        Assert.True(Utils.FindChild(content, "ReferToCompendium.DropLine").gameObject.activeInHierarchy);
        Assert.Equal("Logs", Utils.FindChild(scene.Dialog.transform, "ReferToCompendium.DraggedTitle").GetComponentInChildren<TMP_Text>().text);
        // Showing the last text would normally scroll the list to it; the scroll position staying
        // at 0 shows snapping is held off while a drag is in progress.
        scene.Dialog.ShowText(scene.Texts.Last());
        Assert.Equal(0f, content.anchoredPosition.y);

        PointerInput.Release(data);
        scene.Frame();
        Assert.Equal(new[] { "Active effects", "Stats", "Title 1", "Logs" }, scene.Labels.Take(4));
        Assert.Null(Utils.FindChild(content, "ReferToCompendium.DropLine"));
        Assert.Contains("\"collapsed\"", File.ReadAllText(scene.LayoutFile));
    }

    [Fact]
    public void Drag_from_the_fold_button_scrolls_and_lost_focus_cancels()
    {
        using var scene = OpenLongList();
        RectTransform content = scene.Dialog.m_listRoot;

        GameObject fold = scene.FoldButton(scene.Rows[0]);
        // A vertical move that starts on the fold button scrolls the list by the same 60 units
        // instead of folding or dragging the row.
        PointerEventData scroll = PointerInput.Press(fold, GameScene.Centre(fold));
        PointerInput.Move(scroll, GameScene.Centre(fold, 60f));
        PointerInput.Release(scroll);
        scene.Frame();
        Assert.Equal(60f, content.anchoredPosition.y);
        Assert.Equal("-", scene.Caption(scene.FoldButton(scene.Rows[0])));

        TMP_Text label = Utils.FindChild(scene.Rows[2].transform, "name").GetComponent<TMP_Text>();
        PointerEventData drag = scene.DragStart(2, 4);
        Assert.True(label.color.a < 1f);
        // Losing window focus mid-drag must restore the dimmed label and remove the floating
        // title; the later release then changes nothing.
        Application.isFocused = false;
        scene.Frame();
        Assert.Equal(1f, label.color.a);
        Assert.Null(Utils.FindChild(content, "ReferToCompendium.DraggedTitle"));
        PointerInput.Release(drag);
        scene.Frame();
        Assert.Equal(new[] { "Active effects", "Logs", "Stats", "Title 1" }, scene.Labels.Take(4));
    }

    [Fact]
    public void Fold_moves_a_title_into_the_folded_group_and_back()
    {
        using var scene = OpenScene();

        // Rows[3] is Runes; folding moves it from its place into the group at the bottom and saves
        // a collapsed flag.
        scene.Click(scene.FoldButton(scene.Rows[3]));
        Assert.Equal(new[] { "Active effects", "Logs", "Stats", "Bees", "Trolls", "[+] Folded titles (1)" }, scene.Labels);
        Assert.Contains("\"collapsed\":true", File.ReadAllText(scene.LayoutFile));

        scene.Click(Header(scene));
        Assert.Equal("Runes", scene.Labels.Last());
        Assert.Equal("+", scene.Caption(scene.FoldButton(scene.Rows.Last())));
        // The "+" button on a folded row puts it back in its original place, so the full game
        // order returns and no entry is left collapsed.
        scene.Click(scene.FoldButton(scene.Rows.Last()));
        Assert.Equal(GameOrder, scene.Labels);
        Assert.DoesNotContain("\"collapsed\":true", File.ReadAllText(scene.LayoutFile));
    }

    [Fact]
    public void Folded_group_header_toggles_by_click_and_by_gamepad_A_while_selected()
    {
        using var scene = OpenScene();
        // Folding Rows[0] twice folds Active effects and then Logs, which has become the top row.
        scene.Click(scene.FoldButton(scene.Rows[0]));
        scene.Click(scene.FoldButton(scene.Rows[0]));

        scene.Click(Header(scene));
        Assert.Equal("[-] Folded titles (2)", GameScene.Label(Header(scene)));
        // With the group open, the header is row 4 and the folded titles follow it in the order
        // they were folded.
        Assert.Equal(new[] { "Active effects", "Logs" }, scene.Labels.Skip(5));
        Assert.StartsWith("Titles you folded", scene.Dialog.m_textArea.text);

        // The header is still selected from the click, so gamepad A toggles it closed again.
        ZInput.PressButton("JoyButtonA");
        scene.Frame();
        Assert.Equal("[+] Folded titles (2)", scene.Labels.Last());

        scene.Click(Utils.FindChild(scene.Rows[0].transform, "name").gameObject);
        // After Stats is selected, A must leave the header alone.
        ZInput.PressButton("JoyButtonA");
        scene.Frame();
        Assert.Equal("[+] Folded titles (2)", scene.Labels.Last());
    }

    [Fact]
    public void Reset_brings_back_the_game_order_unfolded_and_saves()
    {
        using var scene = OpenScene();
        // Logs, Stats, Runes and Active effects take the first four places; Rows[0] is then Logs,
        // which is folded before the group is opened.
        scene.Drag(0, 3);
        scene.Click(scene.FoldButton(scene.Rows[0]));
        scene.Click(Header(scene));

        scene.Click(Utils.FindChild(scene.Dialog.transform, "ReferToCompendium.Reset").gameObject);
        Assert.Equal(GameOrder, scene.Labels);
        Assert.DoesNotContain("\"collapsed\":true", File.ReadAllText(scene.LayoutFile));
        // A new scene on the same folder must also show the game order, which proves the reset was
        // saved rather than only shown.
        var restarted = new GameScene(folder: scene.Folder);
        restarted.Learn("Runes", "Bees", "Trolls");
        restarted.OpenCompendium();
        Assert.Equal(GameOrder, restarted.Labels);
    }

    [Fact]
    public void Layout_file_keeps_order_and_folds_across_a_restart()
    {
        using var scene = OpenScene();
        // Bees goes to the top; Rows[2] is then Logs, so the expected list has Logs folded away
        // and Bees first.
        scene.Drag(4, 0);
        scene.Click(scene.FoldButton(scene.Rows[2]));
        using var restarted = OpenScene(scene.Folder);
        Assert.Equal(new[] { "Bees", "Active effects", "Stats", "Runes", "Trolls", "[+] Folded titles (1)" }, restarted.Labels);
    }
}
