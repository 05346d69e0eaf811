/*
 * Loads UI strings for a fixed set of keys from YAML files. The embedded English file is required
 * and must define every key. Load starts from a copy of English, then layers the embedded file for
 * the language, then ReferToCompendium.<language>.yml found by recursive search under the plugin
 * and config folders, then config/ReferToCompendium/translations/<language>.yml. Later layers
 * override earlier ones key by key. A failed layer is warned about and skipped, and the finished
 * dictionary replaces the current one only at the end. Get falls back to the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace ReferToCompendium;

internal sealed class TranslationCatalog
{
    private const string ResourcePrefix = "ReferToCompendium.translations.";
    /// <summary>
    /// Only these keys are accepted. Any other key in a file is ignored with a warning.
    /// </summary>
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "rtc_raven_hint",
        "rtc_drag_hint",
        "rtc_reset",
        "rtc_collapsed_title",
        "rtc_collapsed_help"
    };

    private readonly Assembly _assembly;
    private readonly string _pluginDirectory;
    private readonly string _configDirectory;
    private readonly Action<string> _warning;
    private readonly Dictionary<string, string> _english;
    private Dictionary<string, string> _current;

    internal TranslationCatalog(Assembly assembly, string pluginDirectory, string configDirectory,
        Action<string> warning)
    {
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        _pluginDirectory = pluginDirectory ?? throw new ArgumentNullException(nameof(pluginDirectory));
        _configDirectory = configDirectory ?? throw new ArgumentNullException(nameof(configDirectory));
        _warning = warning ?? throw new ArgumentNullException(nameof(warning));
        // A missing or incomplete English resource throws here, so a catalog always holds every
        // key.
        using var stream = _assembly.GetManifestResourceStream(ResourcePrefix + "English.yml")
                           ?? throw new InvalidDataException("The embedded English translations are missing.");
        _english = Read(stream, "embedded English.yml");
        foreach (var required in Keys)
            if (!_english.ContainsKey(required))
                throw new InvalidDataException(
                    "The embedded English translations must define a nonempty value for " + required + ".");
        // Until Load runs, lookups return English.
        _current = new Dictionary<string, string>(_english, StringComparer.Ordinal);
    }

    internal void Load(string language)
    {
        var loaded = new Dictionary<string, string>(_english, StringComparer.Ordinal);
        // A name that could escape the folder or is not a valid file name gets English only.
        if (!IsLanguageFileName(language))
        {
            _warning("Translation language is not a valid file name; using embedded English.");
            _current = loaded;
            return;
        }

        if (!string.Equals(language, "English", StringComparison.Ordinal))
        {
            try
            {
                // A language with no embedded resource yields null and is skipped silently.
                using var embedded = _assembly.GetManifestResourceStream(ResourcePrefix + language + ".yml");
                if (embedded != null)
                    Apply(loaded, Read(embedded, "embedded " + language + ".yml"));
            }
            catch (Exception exception) when (IsReadError(exception))
            {
                _warning("Could not read embedded " + language + " translations; keeping English defaults: "
                         + exception.Message);
            }
        }

        // The order sets priority: plugin folder, then config folder, then the fixed path. The
        // last one read wins per key.
        var fileName = "ReferToCompendium." + language + ".yml";
        ApplyExternal(loaded, FindTranslation(_pluginDirectory, fileName));
        ApplyExternal(loaded, FindTranslation(_configDirectory, fileName));
        ApplyExternal(loaded, Path.Combine(_configDirectory, "ReferToCompendium", "translations",
            language + ".yml"));
        _current = loaded;
    }

    /// <summary>
    /// A null path means no match was found. A missing file is ignored. Read finishes before Apply,
    /// so a malformed file changes nothing.
    /// </summary>
    private void ApplyExternal(Dictionary<string, string> target, string path)
    {
        if (path == null) return;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Apply(target, Read(stream, path));
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (Exception exception) when (IsReadError(exception))
        {
            _warning("Could not read translations from " + path
                     + "; keeping previously loaded translations: " + exception.Message);
        }
    }

    /// <summary>
    /// Does a depth-first search with an explicit stack and skips reparse points such as symlinks
    /// and junctions, including the root itself. A missing root ends silently. Matching ignores
    /// case. With several matches, the ordinal-first path wins and the rest are named in a warning.
    /// </summary>
    private string FindTranslation(string root, string fileName)
    {
        var matches = new List<string>();
        var directories = new Stack<string>();
        directories.Push(Path.GetFullPath(root));
        while (directories.Count > 0)
        {
            var directory = directories.Pop();
            try
            {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    continue;
                foreach (var child in Directory.GetDirectories(directory))
                    directories.Push(child);
                foreach (var path in Directory.GetFiles(directory))
                {
                    if (!string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                            matches.Add(path);
                    }
                    catch (Exception exception) when (IsReadError(exception))
                    {
                        _warning("Could not inspect translation file " + path + ": " + exception.Message);
                    }
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception exception) when (IsReadError(exception))
            {
                _warning("Could not search translations in " + directory + ": " + exception.Message);
            }
        }

        if (matches.Count == 0) return null;
        matches.Sort(StringComparer.Ordinal);
        if (matches.Count > 1)
            _warning("Multiple translation files for " + fileName + " in " + root + ". Using " + matches[0]
                     + "; ignoring " + string.Join(", ", matches.GetRange(1, matches.Count - 1)) + ".");
        return matches[0];
    }

    internal string Get(string key) =>
        _current.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// The input must be a single YAML document whose root is a mapping. Non-scalar or blank keys
    /// throw, and unknown keys are skipped.
    /// </summary>
    private Dictionary<string, string> Read(Stream stream, string source)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var yaml = new YamlStream();
        yaml.Load(reader);
        if (yaml.Documents.Count != 1 || yaml.Documents[0].RootNode is not YamlMappingNode root)
            throw new InvalidDataException("Translations must contain one YAML mapping of text keys to strings.");
        var translations = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in root.Children)
        {
            if (entry.Key is not YamlScalarNode keyNode || string.IsNullOrWhiteSpace(keyNode.Value))
                throw new InvalidDataException("Translation keys must be nonempty strings.");
            var key = keyNode.Value;
            if (!Keys.Contains(key))
            {
                _warning("Ignoring unknown translation key '" + key + "' in " + source + ".");
                continue;
            }
            if (entry.Value is not YamlScalarNode valueNode)
                throw new InvalidDataException("Translation " + key + " must be a string, not a nested mapping or list.");
            // Null or blank values are skipped, so the earlier layer's text for that key stays in
            // place.
            if (IsNull(valueNode))
                continue;
            if (string.IsNullOrWhiteSpace(valueNode.Value))
                continue;
            translations.Add(key, valueNode.Value);
        }
        return translations;
    }

    /// <summary>
    /// A value counts as null if it has the YAML null tag, or if it is untagged and plain as ~ or
    /// null in any case. Quoted "null" stays as text.
    /// </summary>
    private static bool IsNull(YamlScalarNode node) =>
        (!node.Tag.IsEmpty && node.Tag.Value == "tag:yaml.org,2002:null")
        || (node.Tag.IsEmpty && node.Style == YamlDotNet.Core.ScalarStyle.Plain
                             && (node.Value == "~"
                                 || string.Equals(node.Value, "null", StringComparison.OrdinalIgnoreCase)));

    private static bool IsLanguageFileName(string language) =>
        !string.IsNullOrWhiteSpace(language)
        && language != "."
        && language != ".."
        && !language.EndsWith(".", StringComparison.Ordinal)
        && !language.EndsWith(" ", StringComparison.Ordinal)
        && language.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && language.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;

    /// <summary>
    /// Only these exception types are treated as recoverable read failures. Any other exception
    /// propagates.
    /// </summary>
    private static bool IsReadError(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException or YamlException
        or ArgumentException or NotSupportedException or SecurityException;

    private static void Apply(Dictionary<string, string> target, Dictionary<string, string> translations)
    {
        foreach (var entry in translations)
            target[entry.Key] = entry.Value;
    }
}
