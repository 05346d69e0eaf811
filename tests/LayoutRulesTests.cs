/*
 * Tests the layout rules without a scene: how LayoutState moves titles within their section and
 * resets them; how LayoutStore writes the layout file with a backup, sets a damaged file aside and
 * refuses a newer format; and, through a full scene, that repeated titles, renamed built-in topics
 * and rows added by other mods each keep their own saved place across a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReferToCompendium;
using UnityEngine;
using Xunit;

namespace Tests;

public class LayoutStateTests
{
    private static readonly string[] Ids = { "a", "b", "c", "d" };

    [Fact]
    public void Move_stays_within_its_section_clamps_at_the_ends_and_reports_no_change()
    {
        var state = new LayoutState();
        // The first call gives the state the four ids in this order before anything is folded.
        state.GetOrderedIds(Ids);
        state.SetCollapsed("b", true);
        state.SetCollapsed("d", true);

        // a and c form the open section, b and d the folded one, and each section keeps its slots.
        // Moving a by 5 clamps to the end of its section, so a and c swap slots: c, b, a, d.
        Assert.True(state.Move("a", 5, Ids));
        Assert.Equal(new[] { "c", "b", "a", "d" }, state.GetOrderedIds(Ids));
        // a is already last in its section and c moves by zero, so both calls report no change.
        Assert.False(state.Move("a", 1, Ids));
        Assert.False(state.Move("c", 0, Ids));
        // d moves up past b within the folded section, so those two swap slots: c, d, a, b.
        Assert.True(state.Move("d", -5, Ids));
        Assert.Equal(new[] { "c", "d", "a", "b" }, state.GetOrderedIds(Ids));
    }

    [Fact]
    public void Reset_restores_the_given_order_unfolds_and_leaves_ids_not_shown_in_place()
    {
        var state = new LayoutState();
        state.GetOrderedIds(new[] { "x", "a", "b" });
        // Only a and b are shown, so b moves one place up past a and x keeps its first slot: x, b,
        // a.
        Assert.True(state.Move("b", -1, new[] { "a", "b" }));
        state.SetCollapsed("a", true);
        Assert.Equal(new[] { "x", "b", "a" }, state.GetOrderedIds(new[] { "x", "a", "b" }));

        // Reset restores the given order of a and b and unfolds them, while x, which is not in the
        // list, stays where it was.
        state.Reset(new[] { "a", "b" });
        Assert.Equal(new[] { "x", "a", "b" }, state.GetOrderedIds(new[] { "x", "a", "b" }));
        Assert.False(state.IsCollapsed("a"));
    }
}

public class LayoutStoreTests : IDisposable
{
    private static readonly string[] Ids = { "a", "b" };
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "rtc-store-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _warnings = new List<string>();
    private string Layout => Path.Combine(_folder, "layout-shared.json");

    /// <summary>
    /// The first save writes a, b; after b moves up, the second save writes b, a, so the backup
    /// should hold the first order.
    /// </summary>
    private LayoutStore SaveTwice()
    {
        var store = new LayoutStore(Layout, _warnings.Add);
        store.State.GetOrderedIds(Ids);
        Assert.True(store.Save());
        store.State.Move("b", -1, Ids);
        Assert.True(store.Save());
        return store;
    }

    [Fact]
    public void Each_save_keeps_the_previous_file_as_bak()
    {
        SaveTwice();

        Assert.Equal(new[] { "b", "a" }, new LayoutStore(Layout, _warnings.Add).State.GetOrderedIds(Ids));
        // Opening the .bak path as a store shows that the backup holds the previous save.
        Assert.Equal(new[] { "a", "b" }, new LayoutStore(Layout + ".bak", _warnings.Add).State.GetOrderedIds(Ids));
        Assert.Empty(_warnings);
    }

    [Fact]
    public void A_damaged_file_is_kept_aside_and_the_backup_is_used()
    {
        SaveTwice();
        // Writes a file with a repeated id, which the store must treat as damaged.
        File.WriteAllText(Layout, "{\"version\":1,\"entries\":[{\"id\":\"a\"},{\"id\":\"a\"}]}");

        var store = new LayoutStore(Layout, _warnings.Add);
        Assert.Equal(new[] { "a", "b" }, store.State.GetOrderedIds(Ids));
        // The damaged file is renamed aside with a corrupt- suffix instead of being deleted or
        // overwritten, and the backup's order is loaded.
        string kept = Directory.GetFiles(_folder, "layout-shared.json.corrupt-*").Single();
        Assert.Contains("\"a\"},{\"id\":\"a\"", File.ReadAllText(kept));
        Assert.Contains(_warnings, warning => warning.StartsWith("Recovered compendium layout from its backup"));
        Assert.True(store.Save());
    }

    [Fact]
    public void A_file_of_an_unknown_version_is_left_untouched_and_saving_is_off()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Layout, "{\"version\":2,\"entries\":[]}");

        var store = new LayoutStore(Layout, _warnings.Add);
        store.State.GetOrderedIds(Ids);
        // Saving is refused and the file keeps its exact bytes, so a layout written in a newer
        // format is never downgraded.
        Assert.False(store.Save());
        Assert.Equal("{\"version\":2,\"entries\":[]}", File.ReadAllText(Layout));
        Assert.Contains(_warnings, warning => warning.Contains("Unsupported layout format 2") && warning.EndsWith("Layout saving is disabled for this session."));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}

public class CompendiumIdTests
{
    private sealed class ModText : TextsDialog.TextInfo
    {
        public ModText(string topic, string text)
            : base(topic, text)
        {
        }
    }

    /// <summary>Opens the compendium with two learned "Runes" and a row that another mod adds as a TextInfo subclass.</summary>
    private static GameScene Open(string folder, string logsWord)
    {
        // The same folder is used for both runs, while the word shown for the Logs topic differs,
        // so the restart must find Logs by something other than its label.
        var scene = new GameScene(folder: folder);
        scene.Localization.AddWord("inventory_logs", logsWord);
        scene.Player.AddKnownText("Runes", "first");
        scene.Player.AddKnownText("Runes", "second");
        scene.ClickRaven();
        // The mod's row is added to the game's list after the dialog opens and before any frame
        // runs.
        scene.Texts.Add(new ModText("Runes", "mod"));
        scene.Frame(2);
        return scene;
    }

    private static IEnumerable<string> Shown(GameScene scene) => scene.Texts.Select(info => info.m_topic + "/" + info.m_text);

    [Fact]
    public void Repeated_titles_built_in_topics_and_subclass_rows_keep_their_own_place_across_a_restart()
    {
        using var scene = Open(null, "Logs");
        Assert.Equal(6, scene.Rows.Count);
        // Starting from Active effects, Logs, Stats, Runes first, Runes second, Runes mod: the mod
        // row moves to the top, then Runes second goes just above Active effects, then Logs goes
        // to the top, giving the order asserted below.
        scene.Drag(5, 0);
        scene.Drag(5, 1);
        scene.Drag(3, 0);
        using var restarted = Open(scene.Folder, "Journal");
        Assert.Equal(new[] { "Journal/", "Runes/mod", "Runes/second", "Active effects/", "Stats/", "Runes/first" }, Shown(restarted));
    }
}
