/*
 * Holds the process-wide catalog. A language change only sets a flag, and Tick performs the reload
 * and then refreshes the compendium UI, so reloading happens on the schedule of whatever calls
 * Tick.
 */
using System;

namespace ReferToCompendium;

internal static class UiLocalization
{
    internal const string RavenHint = "rtc_raven_hint";
    internal const string DragHint = "rtc_drag_hint";
    internal const string Reset = "rtc_reset";
    internal const string CollapsedTitle = "rtc_collapsed_title";
    internal const string CollapsedHelp = "rtc_collapsed_help";

    private static TranslationCatalog _catalog;
    private static bool _refreshPending;

    internal static void Initialize()
    {
        // Calling Shutdown first means a repeated Initialize never subscribes twice.
        Shutdown();
        _catalog = new TranslationCatalog(typeof(Plugin).Assembly, BepInEx.Paths.PluginPath,
            BepInEx.Paths.ConfigPath, Plugin.LogWarning);
        // Marked pending so the first Tick loads the currently selected language.
        _refreshPending = true;
        Localization.OnLanguageChange += RequestRefresh;
    }

    private static void RequestRefresh() => _refreshPending = true;

    internal static void Tick()
    {
        if (!_refreshPending || _catalog == null) return;
        // The flag is cleared before loading, so a failed reload is logged once instead of retried
        // every tick.
        _refreshPending = false;
        try
        {
            _catalog.Load(Localization.instance.GetSelectedLanguage());
            CompendiumController.RefreshTranslations();
        }
        catch (Exception exception)
        {
            Plugin.LogWarning("UI translations could not be refreshed: " + exception.Message);
        }
    }

    /// <summary>
    /// Before Initialize or after Shutdown, the key itself is returned.
    /// </summary>
    internal static string Get(string key) => _catalog?.Get(key) ?? key;

    internal static void Shutdown()
    {
        Localization.OnLanguageChange -= RequestRefresh;
        _catalog = null;
        _refreshPending = false;
    }
}
