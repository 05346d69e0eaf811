/*
 * Tests how TranslationCatalog builds its text table from embedded English plus YAML files found
 * under a plugins folder and a config folder, and how a language change reaches the open UI. Each
 * test writes YAML into a fresh temporary folder, loads a language through Load, then checks
 * values from Get and the warnings collected in _warnings. Later layers override earlier ones key
 * by key. A file that cannot be read is skipped whole and reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReferToCompendium;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

public class TranslationTests : IDisposable
{
    /// <summary>
    /// A unique folder per instance; xUnit creates one instance per test, and Dispose removes the
    /// folder afterwards.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "rtc-yml-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _warnings = new List<string>();
    private string Plugins => Path.Combine(_folder, "plugins");
    private string Config => Path.Combine(_folder, "config");

    private static void Write(string path, string yaml)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, yaml);
    }

    /// <summary>
    /// Both roots must exist before the catalog is built; warnings go into _warnings instead of a
    /// log.
    /// </summary>
    private TranslationCatalog Load(string language)
    {
        Directory.CreateDirectory(Plugins);
        Directory.CreateDirectory(Config);
        var catalog = new TranslationCatalog(typeof(Plugin).Assembly, Plugins, Config, _warnings.Add);
        catalog.Load(language);
        return catalog;
    }

    [Fact]
    public void Language_change_relabels_the_toolbar_the_group_header_and_the_hint()
    {
        using var scene = new GameScene();
        // Only the translations folder file is given, so every other key falls back to English.
        Write(scene.InFolder("BepInEx", "config", "ReferToCompendium", "translations", "German.yml"),
            "rtc_drag_hint: Ziehen\nrtc_reset: Zurücksetzen\nrtc_collapsed_title: Gefaltet\nrtc_raven_hint: Rabe\n");
        scene.Learn("Runes");
        scene.OpenCompendium();
        // Folding the first row creates the group header whose label is checked after the switch.
        scene.Click(scene.FoldButton(scene.Rows[0]));

        scene.Localization.SetLanguage("German");
        // The new texts appear only after a frame runs.
        scene.Frame();
        Assert.Equal(new[] { "Ziehen", "Zurücksetzen" }, scene.ToolbarCaptions);
        Assert.Equal("[+] Gefaltet (1)", scene.Labels.Last());
        // The hint shows once the dialog closes, so it is checked after hiding the dialog and
        // running another frame.
        scene.Dialog.gameObject.SetActive(false);
        scene.Frame();
        Assert.Equal("Rabe", Utils.FindChild(scene.Canvas.transform, "AmbientCompendiumHint").Find("Text").GetComponent<TMP_Text>().text);
    }

    [Fact]
    public void Layers_override_english_key_by_key_in_order_and_a_new_language_starts_from_english()
    {
        // Three layers for German: a plugins file in any subfolder, then a config file in any
        // subfolder whose name is matched regardless of case, then the translations folder file.
        Write(Path.Combine(Plugins, "mod", "ReferToCompendium.German.yml"), "rtc_raven_hint: P\nrtc_drag_hint: P\nrtc_reset: P\n");
        Write(Path.Combine(Config, "any", "referToCompendium.german.yml"), "rtc_drag_hint: C\nrtc_reset: C\n");
        Write(Path.Combine(Config, "ReferToCompendium", "translations", "German.yml"), "rtc_reset: F\n");

        TranslationCatalog catalog = Load("German");
        // Each key takes the last layer that sets it: the raven hint is set only in plugins and
        // gives P, the drag hint gives C, reset gives F, and the collapsed title, set nowhere,
        // stays English.
        Assert.Equal(new[] { "P", "C", "F", "Folded titles" },
            new[] { "rtc_raven_hint", "rtc_drag_hint", "rtc_reset", "rtc_collapsed_title" }.Select(catalog.Get));
        // Loading English afterwards must drop every German value rather than keep it.
        catalog.Load("English");
        Assert.Equal("Reset", catalog.Get("rtc_reset"));
        Assert.Empty(_warnings);
    }

    [Fact]
    public void A_language_that_is_no_plain_file_name_falls_back_to_english()
    {
        Write(Path.Combine(Config, "ReferToCompendium", "translations", "German.yml"), "rtc_reset: F\n");

        // A language containing path parts is rejected, so the German file it points at is never
        // used.
        Assert.Equal("Reset", Load("../translations/German").Get("rtc_reset"));
        Assert.Equal("Translation language is not a valid file name; using embedded English.", _warnings.Single());
    }

    [Fact]
    public void Unknown_keys_are_skipped_and_null_or_blank_values_keep_the_earlier_text()
    {
        Write(Path.Combine(Plugins, "ReferToCompendium.German.yml"), "rtc_reset: P\nrtc_drag_hint: P\n");
        Write(Path.Combine(Config, "ReferToCompendium", "translations", "German.yml"),
            "rtc_other: X\nrtc_reset: ~\nrtc_drag_hint: '  '\nrtc_collapsed_title: 'null'\n");

        TranslationCatalog catalog = Load("German");
        Assert.Equal(new[] { "P", "P", "null" }, new[] { "rtc_reset", "rtc_drag_hint", "rtc_collapsed_title" }.Select(catalog.Get));
        Assert.StartsWith("Ignoring unknown translation key 'rtc_other'", _warnings.Single());
    }

    [Fact]
    public void A_nested_value_or_a_file_that_is_no_mapping_is_refused_and_the_rest_still_loads()
    {
        // The nested value makes this whole file refused, so its valid rtc_drag_hint is lost too
        // and English remains.
        Write(Path.Combine(Plugins, "ReferToCompendium.German.yml"), "rtc_drag_hint: P\nrtc_reset:\n  nested: P\n");
        // A sequence instead of a mapping is refused as well, giving the second warning.
        Write(Path.Combine(Config, "ReferToCompendium.German.yml"), "- rtc_reset\n- C\n");
        Write(Path.Combine(Config, "ReferToCompendium", "translations", "German.yml"), "rtc_raven_hint: F\n");

        TranslationCatalog catalog = Load("German");
        Assert.Equal(new[] { "F", "Drag a title to reorder it; fold it with its - button.", "Reset" },
            new[] { "rtc_raven_hint", "rtc_drag_hint", "rtc_reset" }.Select(catalog.Get));
        Assert.Equal(2, _warnings.Count(warning => warning.StartsWith("Could not read translations from")));
    }

    [Fact]
    public void Two_matching_files_under_one_folder_use_the_first_in_ordinal_order()
    {
        Write(Path.Combine(Plugins, "b", "ReferToCompendium.German.yml"), "rtc_reset: B\n");
        Write(Path.Combine(Plugins, "a", "ReferToCompendium.German.yml"), "rtc_reset: A\n");

        // Paths are compared ordinally, so folder a wins over b whatever the write order, and one
        // warning reports the clash.
        Assert.Equal("A", Load("German").Get("rtc_reset"));
        Assert.StartsWith("Multiple translation files for ReferToCompendium.German.yml", _warnings.Single());
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }
}
