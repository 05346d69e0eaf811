/*
 * Parses a list of status-effect keys into an exact, case-sensitive set and reports whether an
 * effect's internal name or localization token is in it; also strips a trailing "(Clone)" from
 * object names.
 */
using System;
using System.Collections.Generic;

namespace ReferToCompendium
{
    internal sealed class StatusEffectFilterRules
    {
        /// <summary>
        /// Ordinal comparison makes matching case-sensitive; repeated keys collapse to one.
        /// </summary>
        private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);

        internal StatusEffectFilterRules(string value)
        {
            // Null counts as empty. Example: " Rested ;\nResting" yields {Rested, Resting}.
            string[] parts = (value ?? "").Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string key = parts[i].Trim();
                if (key.Length > 0)
                {
                    _keys.Add(key);
                }
            }
        }

        internal bool IsEmpty => _keys.Count == 0;

        /// <summary>
        /// Null or empty arguments never match.
        /// </summary>
        internal bool Hides(string internalName, string nameToken)
        {
            return (!string.IsNullOrEmpty(internalName) && _keys.Contains(internalName))
                || (!string.IsNullOrEmpty(nameToken) && _keys.Contains(nameToken));
        }

        /// <summary>
        /// Example: "Rested (Clone)" becomes "Rested".
        /// </summary>
        internal static string NormalizeInternalName(string name)
        {
            string normalized = (name ?? "").Trim();
            const string suffix = "(Clone)";
            if (normalized.EndsWith(suffix, StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - suffix.Length).TrimEnd();
            }
            return normalized;
        }
    }
}
