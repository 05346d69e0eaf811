using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using ReferToCompendium;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Does the loader's, the game's and the player's part on the stand-ins: builds the screen,
    /// adds the plug-in to a GameObject, then runs one command a line from standard input and
    /// prints what the screen shows after it.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Printed whenever Run returns false: an unknown word, a wrong argument count, or one of
        /// the parse and lookup errors that Run catches.
        /// </summary>
        private const string Usage = "commands: learn TITLE = TEXT | inventory | close | compendium | select N | fold N | header | gamepad-a"
            + " | drag N M | reset | refill | language NAME | effects A B ... | set SECTION/KEY=VALUE"
            + " | panel menu|console|chat|textviewer|hudhidden|skills|trophies|achievements|variant|split on|off | focus on|off | quit";

        /// <summary>
        /// Static field initializers run before Main, so this keeps the real standard output even
        /// after Console.Out is pointed at Log.
        /// </summary>
        private static readonly TextWriter Screen = System.Console.Out;
        /// <summary>
        /// Everything written through Console after the redirect lands here, including the engine's
        /// message errors; Print echoes it with a "log:" prefix and then empties it.
        /// </summary>
        private static readonly StringWriter Log = new StringWriter();
        /// <summary>
        /// The list handed to the HUD before every frame; the effects command replaces its contents
        /// wholesale.
        /// </summary>
        private static readonly List<StatusEffect> Effects = new List<StatusEffect>();
        private static Canvas _canvas;
        private static Player _player;
        private static Hud _hud;
        private static InventoryGui _inventory;
        private static GameObject _plugin;

        private static void Main(string[] args)
        {
            // The game folder is the first argument that is not -batchmode, so "-batchmode out"
            // picks "out"; with no such argument it is "game", made absolute against the working
            // directory.
            string folder = Path.GetFullPath(args.FirstOrDefault(arg => arg != "-batchmode") ?? "game");
            // CreateDirectory does nothing when the folder exists, so a rerun on the same folder
            // keeps its earlier config and save files.
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            BepInEx.Paths.GameRootPath = folder;
            Application.persistentDataPath = Path.Combine(folder, "save");
            Application.isBatchMode = args.Contains("-batchmode");
            // From here on only Screen reaches the terminal; all other Console writes are held in
            // Log until the next Print.
            System.Console.SetOut(Log);

            var localization = new Localization();
            localization.AddWord("inventory_activeeffects", "Active effects");
            localization.AddWord("inventory_logs", "Logs");
            localization.AddWord("inventory_stats", "Stats");
            // Place parents every UI piece under this canvas, and Print searches the canvas for
            // the hint bubble.
            _canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
            _player = new GameObject("Player").AddComponent<Player>();
            Place<Chat>("Chat");
            _hud = Place<Hud>("Hud");
            _inventory = Place<InventoryGui>("InventoryGui");
            new GameObject("TextViewer").AddComponent<TextViewer>();
            // The plug-in gets its own root object, so destroying it at the end removes nothing
            // else.
            _plugin = new GameObject("BepInEx_Manager");
            // The object is active, so this AddComponent sends Awake and OnEnable immediately,
            // after every game object above is in place.
            _plugin.AddComponent<Plugin>();
            // One frame lets the plug-in's LateUpdate run once before the first printout.
            Frames(1);
            Print();

            string line;
            // The loop reads until input ends or a line reads "quit"; blank lines are skipped
            // without running frames or printing.
            while ((line = System.Console.In.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;
                Screen.WriteLine("> " + line);
                // A rejected command still falls through to the three frames and the printout
                // below.
                if (!Run(line.Trim()))
                    Screen.WriteLine(Usage);
                Frames(3);
                Print();
            }
            // Destroy only queues the object; the flush at the end of the next RunFrame sends
            // OnDisable and OnDestroy, so the final Print shows the screen after teardown.
            UnityEngine.Object.Destroy(_plugin);
            Frames(3);
            Print();
        }

        /// <summary>
        /// Asking for RectTransform gives the child a RectTransform in place of a plain Transform;
        /// SetParent with false keeps its local values.
        /// </summary>
        private static T Place<T>(string name) where T : Component
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(_canvas.transform, false);
            return gameObject.AddComponent<T>();
        }

        /// <summary>The game updates the HUD's status effects each frame.</summary>
        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The effect list is set before each frame so that LateUpdate sees the current
                // effects.
                _hud.UpdateStatusEffects(Effects);
                Engine.RunFrame();
            }
        }

        private static bool Run(string line)
        {
            // Run only gets trimmed, non-blank lines, so words[0] always exists.
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // For "learn Foo = bar baz", rest is "Foo = bar baz".
            string rest = line.Substring(words[0].Length).Trim();
            // Rows are numbered from 1, top to bottom, in the same order Print uses, so "select 2"
            // means the second printed row.
            List<GameObject> rows = Rows();
            try
            {
                switch (words[0])
                {
                    case "learn" when rest.Contains('='):
                        // The split is at the first '=', so "learn A = B = C" stores title "A"
                        // with text "B = C".
                        _player.AddKnownText(rest.Substring(0, rest.IndexOf('=')).Trim(), rest.Substring(rest.IndexOf('=') + 1).Trim());
                        return true;
                    case "inventory" when words.Length == 1:
                        _inventory.Show();
                        return true;
                    case "close" when words.Length == 1:
                        _inventory.Hide();
                        return true;
                    case "compendium" when words.Length == 1:
                        PointerInput.Click(Utils.FindChild(_inventory.transform, "Texts").gameObject);
                        return true;
                    case "select" when words.Length == 2:
                        // A non-number throws FormatException and a row number past the list
                        // throws ArgumentOutOfRangeException, an ArgumentException; both are
                        // caught and end in the usage line.
                        PointerInput.Click(Utils.FindChild(rows[int.Parse(words[1]) - 1].transform, "name").gameObject);
                        return true;
                    case "fold" when words.Length == 2:
                        PointerInput.Click(Utils.FindChild(rows[int.Parse(words[1]) - 1].transform, "ReferToCompendium.CollapseRestore").gameObject);
                        return true;
                    case "header" when words.Length == 1:
                        PointerInput.Click(Utils.FindChild(_inventory.m_textsDialog.m_listRoot, "ReferToCompendium.CollapsedGroup").gameObject);
                        return true;
                    case "gamepad-a" when words.Length == 1:
                        ZInput.PressButton("JoyButtonA");
                        return true;
                    case "drag" when words.Length == 3:
                        // The last argument is true when the target row lies below the source:
                        // "drag 1 3" drops just below row 3's middle.
                        Drag(rows[int.Parse(words[1]) - 1], rows[int.Parse(words[2]) - 1], int.Parse(words[2]) > int.Parse(words[1]));
                        return true;
                    case "reset" when words.Length == 1:
                        PointerInput.Click(Utils.FindChild(_inventory.m_textsDialog.transform, "ReferToCompendium.Reset").gameObject);
                        return true;
                    case "refill" when words.Length == 1:
                        _inventory.m_textsDialog.FillTextList();
                        return true;
                    case "language" when words.Length == 2:
                        Localization.instance.SetLanguage(words[1]);
                        return true;
                    // With no names this clears the HUD list. For "Rested", the word key is
                    // "se_rested", m_name is "$se_rested" and the name is "Rested(Clone)".
                    case "effects":
                        Effects.Clear();
                        foreach (string effect in words.Skip(1))
                        {
                            Localization.instance.AddWord("se_" + effect.ToLowerInvariant(), effect);
                            var instance = new StatusEffect { name = effect + "(Clone)", m_name = "$se_" + effect.ToLowerInvariant() };
                            Effects.Add(instance);
                        }
                        return true;
                    case "set" when rest.Contains('/') && rest.Contains('='):
                        // For "set General/Size=12", the key is "General/Size", which splits at
                        // its first '/' into section "General" and entry "Size", with the value
                        // "12".
                        string key = rest.Substring(0, rest.IndexOf('='));
                        _plugin.GetComponent<Plugin>().Config[key.Substring(0, key.IndexOf('/')), key.Substring(key.IndexOf('/') + 1)]
                            .SetSerializedValue(rest.Substring(rest.IndexOf('=') + 1));
                        return true;
                    case "panel" when words.Length == 3 && (words[2] == "on" || words[2] == "off"):
                        return Panel(words[1], words[2] == "on");
                    case "focus" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                        Application.isFocused = words[1] == "on";
                        return true;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException
                || exception is KeyNotFoundException || exception is NullReferenceException || exception is InvalidCastException
                || exception is IndexOutOfRangeException)
            {
            }
            return false;
        }

        /// <summary>
        /// Sets one panel or flag on or off; an unknown name returns false, so the usage line is
        /// printed.
        /// </summary>
        private static bool Panel(string name, bool on)
        {
            switch (name)
            {
                case "menu": Menu.Visible = on; break;
                case "console": global::Console.Visible = on; break;
                case "chat": Chat.instance.Focused = on; break;
                case "textviewer": TextViewer.instance.Visible = on; break;
                case "hudhidden": _hud.m_userHidden = on; break;
                case "skills": _inventory.m_skillsDialog.gameObject.SetActive(on); break;
                case "trophies": _inventory.m_trophiesPanel.SetActive(on); break;
                case "achievements": _inventory.m_achievementsPanel.gameObject.SetActive(on); break;
                case "variant": _inventory.m_variantDialog.gameObject.SetActive(on); break;
                case "split": _inventory.m_splitDialog.gameObject.SetActive(on); break;
                default: return false;
            }
            return true;
        }

        /// <summary>Presses on the title, drags just past the target's middle on the far side, holds, releases.</summary>
        private static void Drag(GameObject from, GameObject to, bool down)
        {
            GameObject title = Utils.FindChild(from.transform, "name").gameObject;
            PointerEventData data = PointerInput.Press(title, Centre(title));
            // The first Move begins the drag at the press point and then drags to 8 units beyond
            // the target's centre, in the direction of travel.
            PointerInput.Move(data, Centre(to) + new Vector2(0f, down ? -8f : 8f));
            // One frame runs while the pointer is still held, so LateUpdate sees the drag in
            // progress before the release.
            Frames(1);
            PointerInput.Release(data);
        }

        private static Vector2 Centre(GameObject target)
        {
            var rect = (RectTransform)target.transform;
            // Returns the world point of the rect's centre, which differs from the transform
            // position whenever the pivot is off-centre.
            return rect.TransformPoint(rect.rect.center);
        }

        private static List<GameObject> Rows()
        {
            RectTransform list = _inventory.m_textsDialog.m_listRoot;
            // Only buttons that are direct children of the list root count, sorted by anchored y
            // from highest to lowest. Rows at y 0, -40 and -80 become 1, 2 and 3.
            return list.GetComponentsInChildren<Button>().Where(button => button.transform.parent == list)
                .OrderByDescending(button => ((RectTransform)button.transform).anchoredPosition.y).Select(button => button.gameObject).ToList();
        }

        private static string Text(Transform root, string name)
        {
            Transform found = Utils.FindChild(root, name);
            // Returns null when the child is missing or inactive; Print relies on that to leave
            // out fold markers.
            return found != null && found.gameObject.activeInHierarchy ? found.GetComponentInChildren<TMP_Text>().text : null;
        }

        private static void Print()
        {
            Screen.WriteLine("inventory: " + (InventoryGui.IsVisible() ? "open" : "closed"));
            // GetComponentsInChildren skips inactive objects by default, so an inactive bubble
            // prints as hidden.
            RectTransform bubble = _canvas.GetComponentsInChildren<RectTransform>().FirstOrDefault(item => item.name == "AmbientCompendiumHint");
            Screen.WriteLine(bubble == null ? "hint: hidden"
                : "hint: \"" + Text(bubble, "Text") + "\" centre " + (Vector2)bubble.TransformPoint(Vector3.zero) + " size " + new Vector2(bubble.rect.width, bubble.rect.height));
            TextsDialog dialog = _inventory != null ? _inventory.m_textsDialog : null;
            if (dialog != null && dialog.gameObject.activeInHierarchy)
            {
                Screen.WriteLine("compendium:");
                List<GameObject> rows = Rows();
                for (int i = 0; i < rows.Count; i++)
                {
                    Screen.WriteLine("  " + (i + 1) + ". " + Text(rows[i].transform, "name")
                        + (Text(rows[i].transform, "ReferToCompendium.CollapseRestore") is string fold ? " [" + fold + "]" : "")
                        + (Utils.FindChild(rows[i].transform, "selected").gameObject.activeSelf ? "   <- selected" : ""));
                }
                Screen.WriteLine("  shown: " + dialog.m_textAreaTopic.text + ": " + dialog.m_textArea.text);
                Transform toolbar = Utils.FindChild(dialog.transform, "ReferToCompendium.Toolbar");
                if (toolbar != null && toolbar.gameObject.activeInHierarchy)
                    Screen.WriteLine("  toolbar: " + string.Join(" | ", toolbar.GetComponentsInChildren<TMP_Text>().Select(text => text.text)));
            }
            // Harmony's Traverse reads the HUD's private m_statusEffects list; entries that are
            // null or destroyed compare equal to null and are skipped.
            foreach (RectTransform row in Traverse.Create(_hud).Field<List<RectTransform>>("m_statusEffects").Value.Where(row => row != null))
            {
                Screen.WriteLine("hud: " + Text(row, "Name") + " at " + (Vector2)row.TransformPoint(row.rect.center)
                    + " scale " + row.localScale.x.ToString("0.##", CultureInfo.InvariantCulture)
                    + (row.parent.name == "ReferToCompendium.StatusEffectColumn" ? " in column" : ""));
            }
            // Each non-blank captured line is echoed once, and the clear afterwards means the next
            // Print shows only new output.
            foreach (string logLine in Log.ToString().Split('\n').Where(item => item.Trim().Length > 0))
                Screen.WriteLine("log: " + logLine.TrimEnd());
            Log.GetStringBuilder().Clear();
        }
    }
}
