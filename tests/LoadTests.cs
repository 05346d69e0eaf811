/*
 * Checks the plug-in's start-up: a normal start reads the scale from the given .cfg, binds the
 * raven hint setting with its default, logs the layout path and patches TextsDialog.Setup, while a
 * batch-mode start binds no setting, patches nothing and does not create the layout folder.
 */
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using ReferToCompendium;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void Load_reads_the_cfg_opens_the_layout_store_and_patches_the_dialog()
    {
        // The text becomes the plug-in's .cfg file, which the scene writes before the plug-in
        // starts.
        using var scene = new GameScene("[Status effects]\nScale = 1.5\n");

        Assert.Equal(1.5f, ((ConfigEntry<float>)scene.Plugin.Config["Status effects", "Scale"]).Value);
        Assert.True(((ConfigEntry<bool>)scene.Plugin.Config["Raven hint", "Enabled"]).Value);
        Assert.Contains("ReferToCompendium 1.0.2: client layout at " + scene.LayoutFile, scene.Log.ToString());
        Assert.Contains(Plugin.PluginId, Harmony.GetPatchInfo(AccessTools.Method(typeof(TextsDialog), "Setup")).Owners);
    }

    [Fact]
    public void Load_in_batch_mode_binds_and_patches_nothing()
    {
        using var scene = new GameScene(batchMode: true);

        // The config indexer throws for a key that was never bound, which shows that nothing was
        // bound in batch mode.
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => scene.Plugin.Config["Raven hint", "Enabled"]);
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginId));
        Assert.False(Directory.Exists(Path.GetDirectoryName(scene.LayoutFile)));
    }
}
