/*
 * Hooks Hud.UpdateStatusEffects with Harmony: a prefix hands the method a filtered copy of the
 * effect list, and a postfix passes sanitized layout settings to StatusEffectLayout.Apply. A
 * prefix on Hud.OnDestroy releases that HUD's layout and clears the name cache. Filtering and
 * layout each switch themselves off for the session after their first exception, leaving the other
 * running. A failure during Initialize calls Shutdown to undo partial setup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReferToCompendium
{
    internal static class StatusEffectHud
    {
        /// <summary>
        /// Reference-type holder for a normalized name, since ConditionalWeakTable values must be
        /// classes.
        /// </summary>
        private sealed class EffectName
        {
            internal readonly string Name;
            internal EffectName(string name)
            {
                Name = StatusEffectFilterRules.NormalizeInternalName(name);
            }
        }

        private static ConfigEntry<bool> _singleColumn;
        private static ConfigEntry<Vector2> _position;
        private static ConfigEntry<float> _scale;
        private static ConfigEntry<float> _spacing;
        private static ConfigEntry<string> _hiddenEffects;
        private static Harmony _harmony;
        private static bool _ready;
        /// <summary>
        /// Caches each effect instance's normalized name without keeping the effect alive.
        /// </summary>
        private static ConditionalWeakTable<StatusEffect, EffectName> _names = new ConditionalWeakTable<StatusEffect, EffectName>();
        /// <summary>
        /// Replaced as a whole object when the setting changes, never modified in place; Prefix
        /// reads it once so one call uses one rule set.
        /// </summary>
        private static volatile StatusEffectFilterRules _rules = new StatusEffectFilterRules("");
        private static bool _filterFailed;
        private static bool _layoutFailed;

        internal static void Initialize(ConfigFile config)
        {
            try
            {
                _singleColumn = config.Bind("Status effects", "Single column", true,
                    "Arrange HUD status effects in one vertical column. Client only. Leave off when another HUD mod controls the layout. Changes apply on the next HUD update.");
                _position = config.Bind("Status effects", "Position", new Vector2(-40f, -250f),
                    "Position of the column's upper-right corner, relative to the HUD's upper-right corner. Fixed UI coordinates; does not follow a moved minimap. Also used in no-map mode.");
                _scale = config.Bind("Status effects", "Scale", 0.8f,
                    new ConfigDescription("Scale of each status effect row. Client only. Row spacing is adjusted separately.", new AcceptableValueRange<float>(0.5f, 2f)));
                _spacing = config.Bind("Status effects", "Row spacing", 40f,
                    new ConfigDescription("Vertical distance between rows in UI units. Client only.", new AcceptableValueRange<float>(20f, 150f)));
                _hiddenEffects = config.Bind("Status effects", "Hidden effects", "",
                    "Hide these effects from the HUD only, even when Single column is off. Separate internal names or raw localization tokens with commas, semicolons, or newlines. Exact, case-sensitive matching; example: Rested,Resting. Empty shows all effects. Gameplay and Compendium information are unchanged.");
                _hiddenEffects.SettingChanged += HiddenEffectsChanged;
                _rules = new StatusEffectFilterRules(_hiddenEffects.Value);
                _filterFailed = false;
                _layoutFailed = false;

                _harmony = new Harmony("zenritor.ReferToCompendium.StatusEffects");
                // A missing method throws into the catch, which shuts down and logs instead of
                // half-patching.
                MethodInfo update = AccessTools.DeclaredMethod(
                    typeof(Hud), "UpdateStatusEffects", new Type[] { typeof(List<StatusEffect>) })
                    ?? throw new MissingMethodException("Hud.UpdateStatusEffects(List<StatusEffect>)");
                MethodInfo destroy = AccessTools.DeclaredMethod(
                    typeof(Hud), "OnDestroy", Type.EmptyTypes)
                    ?? throw new MissingMethodException("Hud.OnDestroy()");
                _harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(StatusEffectHud), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(StatusEffectHud), nameof(Postfix)));
                _harmony.Patch(destroy,
                    prefix: new HarmonyMethod(typeof(StatusEffectHud), nameof(HudDestroyed)));
                // Set only after both patches are in place; every patch returns early while it is
                // false.
                _ready = true;
            }
            catch (Exception ex)
            {
                Shutdown();
                Plugin.LogWarning("Status effect HUD could not initialize; Compendium features are unaffected: " + ex);
            }
        }

        private static void HiddenEffectsChanged(object sender, EventArgs args)
        {
            _rules = new StatusEffectFilterRules(_hiddenEffects?.Value);
        }

        [HarmonyAfter("Azumatt.StatusEffectFilter")]
        [HarmonyPriority(Priority.Last)]
        internal static void Prefix(ref List<StatusEffect> statusEffects)
        {
            if (!_ready || _filterFailed || statusEffects == null)
            {
                return;
            }

            StatusEffectFilterRules rules = _rules;
            if (rules.IsEmpty)
            {
                return;
            }

            try
            {
                // The copy is made lazily: nothing is allocated unless an effect is hidden.
                // Example: with [A, B, C] and B hidden, index 1 copies A, skips B, then adds C,
                // giving [A, C]. Null entries are never hidden.
                List<StatusEffect> visible = null;
                for (int index = 0; index < statusEffects.Count; index++)
                {
                    StatusEffect effect = statusEffects[index];
                    bool hidden = false;
                    if (effect != null)
                    {
                        // The normalized name is computed once per effect instance and then
                        // reused.
                        string internalName = _names.GetValue(effect, ReadName).Name;
                        hidden = rules.Hides(internalName, effect.m_name);
                    }

                    if (hidden)
                    {
                        if (visible == null)
                        {
                            visible = new List<StatusEffect>(statusEffects.Count);
                            for (int copied = 0; copied < index; copied++)
                            {
                                visible.Add(statusEffects[copied]);
                            }
                        }
                        continue;
                    }

                    visible?.Add(effect);
                }

                if (visible != null)
                {
                    statusEffects = visible;
                }
            }
            catch (Exception ex)
            {
                _filterFailed = true;
                Plugin.LogWarning("Status effect filtering disabled for this session after an error: " + ex);
            }
        }

        private static EffectName ReadName(StatusEffect effect)
        {
            return new EffectName(effect.name);
        }

        [HarmonyAfter(
            "shudnal.MyLittleUI",
            "com.ttolg.compactstatuseffects")]
        [HarmonyPriority(Priority.Last)]
        internal static void Postfix(Hud __instance, List<RectTransform> ___m_statusEffects)
        {
            if (!_ready || _layoutFailed)
            {
                return;
            }

            try
            {
                Vector2 requestedPosition = _position.Value;
                if (!Finite(requestedPosition.x))
                {
                    requestedPosition.x = -40f;
                }
                if (!Finite(requestedPosition.y))
                {
                    requestedPosition.y = -250f;
                }
                float requestedScale = _scale.Value;
                float requestedSpacing = _spacing.Value;
                StatusEffectLayout.Apply(__instance, ___m_statusEffects, _singleColumn.Value,
                    requestedPosition,
                    Finite(requestedScale) ? Mathf.Clamp(requestedScale, 0.5f, 2f) : 0.8f,
                    Finite(requestedSpacing) ? Mathf.Clamp(requestedSpacing, 20f, 150f) : 40f);
            }
            catch (Exception ex)
            {
                // Disables only the layout and asks StatusEffectLayout to restore; filtering keeps
                // working.
                _layoutFailed = true;
                RestoreLayout();
                Plugin.LogWarning("Single-column layout disabled for this session after an error; filtering and Compendium features remain available: " + ex);
            }
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Releases the layout held for this HUD, then drops the name cache so it does not outlive
        /// the HUD.
        /// </summary>
        internal static void HudDestroyed(Hud __instance)
        {
            try
            {
                StatusEffectLayout.Release(__instance);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("Could not restore status effect layout during HUD cleanup: " + ex);
            }
            _names = new ConditionalWeakTable<StatusEffect, EffectName>();
        }

        /// <summary>
        /// Wraps StatusEffectLayout.Shutdown so that cleanup errors are only logged.
        /// </summary>
        private static void RestoreLayout()
        {
            try
            {
                StatusEffectLayout.Shutdown();
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("Could not restore status effect layout: " + ex);
            }
        }

        /// <summary>
        /// Clears _ready first, so any patch still installed returns immediately. It then
        /// unsubscribes, restores the layout and removes only this Harmony instance's patches.
        /// Rules reset to empty, which hides nothing.
        /// </summary>
        internal static void Shutdown()
        {
            _ready = false;
            if (_hiddenEffects != null)
            {
                _hiddenEffects.SettingChanged -= HiddenEffectsChanged;
            }
            RestoreLayout();
            _harmony?.UnpatchSelf();
            _harmony = null;
            _names = new ConditionalWeakTable<StatusEffect, EffectName>();
            _rules = new StatusEffectFilterRules("");
            _singleColumn = null;
            _position = null;
            _scale = null;
            _spacing = null;
            _hiddenEffects = null;
        }
    }

}
