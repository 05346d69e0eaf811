/*
 * BepInEx entry point. Outside batch mode it binds the raven-hint settings, loads the shared
 * layout file from Unity's persistent data folder and installs every Harmony patch in the
 * assembly. State and SaveLayout are static so patch code can reach the store; with no store,
 * State returns a shared empty LayoutState and SaveLayout returns false. If localization setup or
 * patching throws, the patches are removed and _ready stays false, which stops all per-frame work.
 * A hint error disables only the hint for the session, and OnDestroy shuts every part down and
 * drops the static references.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ReferToCompendium
{
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "zenritor.ReferToCompendium";
        public const string PluginName = "ReferToCompendium";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// EmptyState belongs to no store, so any changes made to it are never saved.
        /// </summary>
        private static readonly LayoutState EmptyState = new LayoutState();
        private static ManualLogSource _log;
        private static LayoutStore _store;

        private ConfigEntry<bool> _showHint;
        private ConfigEntry<string> _hintText;
        private Harmony _harmony;
        private bool _ready;
        private bool _hintFailed;

        internal static LayoutState State { get { return _store == null ? EmptyState : _store.State; } }
        internal static bool SaveLayout()
        {
            return _store != null && _store.Save();
        }

        internal static void LogWarning(string message)
        {
            if (_log != null)
                _log.LogWarning(message);
        }

        private void Awake()
        {
            _log = Logger;
            // In batch mode nothing else runs: there is no store and no patches, and LateUpdate
            // exits because _ready stays false.
            if (Application.isBatchMode)
                return;

            _showHint = Config.Bind(
                "Raven hint",
                "Enabled",
                true,
                "Keep a speech hint in front of the compendium raven's beak while the inventory is open. Client only; takes effect immediately.");

            _hintText = Config.Bind(
                "Raven hint",
                "Text",
                "",
                "Custom hint text. Leave empty for the localized default text selected by the game language. Client only.");

            // The layout file sits in a folder named after the plugin under the game's persistent
            // data path.
            string layoutPath = System.IO.Path.Combine(Application.persistentDataPath, PluginName, "layout-shared.json");
            _store = new LayoutStore(layoutPath, LogWarning);

            _harmony = new Harmony(PluginId);
            try
            {
                UiLocalization.Initialize();
                _harmony.PatchAll(typeof(Plugin).Assembly);
                _ready = true;
                Logger.LogInfo(PluginName + " " + PluginVersion + ": client layout at " + layoutPath);
            }
            catch (System.Exception exception)
            {
                UiLocalization.Shutdown();
                _harmony.UnpatchSelf();
                Logger.LogError("Could not install compendium UI patches: " + exception);
            }

            // Runs whether or not patching succeeded.
            StatusEffectHud.Initialize(Config);
        }

        private void LateUpdate()
        {
            if (!_ready)
                return;
            UiLocalization.Tick();

            if (_hintFailed)
                return;

            try
            {
                // Whitespace-only custom text counts as empty, so the localized default is used.
                string hint = string.IsNullOrWhiteSpace(_hintText.Value) ? UiLocalization.Get(UiLocalization.RavenHint) : _hintText.Value;
                RavenHint.Tick(_showHint.Value, hint);
            }
            catch (System.Exception exception)
            {
                // _hintFailed stops later frames from retrying the hint, while localization still
                // ticks.
                _hintFailed = true;
                RavenHint.Dispose();
                LogWarning("Raven hint disabled for this session after a UI error: " + exception);
            }
        }

        private void OnDestroy()
        {
            _ready = false;
            UiLocalization.Shutdown();
            StatusEffectHud.Shutdown();
            RavenHint.Dispose();
            CompendiumController.Shutdown();
            if (_harmony != null)
                _harmony.UnpatchSelf();
            // With the statics cleared, State falls back to EmptyState and SaveLayout returns
            // false after shutdown.
            _store = null;
            _log = null;
        }
    }
}
