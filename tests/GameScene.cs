/*
 * Stands in for a whole game session for the tests: every construction wipes the engine, points
 * the loader's paths and the save path at a fresh or given folder, redirects console output,
 * registers the three built-in topic words, builds the game's objects and then starts the plug-in
 * with one frame. Tests act through the pointer and click helpers, each of which runs frames so
 * the plug-in reacts, and read the list back through Rows, which sorts rows by position. Test
 * parallelization is turned off for the assembly because Engine, Paths, Application and the
 * console are static and shared by every scene. Dispose clears the engine, restores the console
 * and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReferToCompendium;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Plays the loader's and the game's part: a game folder in a temp folder, the game's objects on
/// a root canvas, and the plug-in added to a GameObject. Everything printed is kept in Log.
/// </summary>
internal sealed class GameScene : IDisposable
{
    /// <summary>
    /// Kept so Dispose can put back the real console after SetOut redirects it into Log.
    /// </summary>
    private readonly TextWriter _console = System.Console.Out;
    public readonly string Folder;
    public readonly StringWriter Log = new StringWriter();
    public readonly Localization Localization = new Localization();
    public Canvas Canvas;
    public Player Player;
    public Chat Chat;
    public Hud Hud;
    public InventoryGui Inventory;
    public Plugin Plugin;

    public GameScene(string config = null, bool batchMode = false, string folder = null)
    {
        Engine.Clear();
        // A folder passed in is reused with its config and save data, which is how tests restart
        // the game; otherwise every scene gets a unique temporary folder.
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "rtc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        if (config != null)
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.PluginId + ".cfg"), config);
        BepInEx.Paths.GameRootPath = Folder;
        Application.persistentDataPath = Path.Combine(Folder, "save");
        Application.isBatchMode = batchMode;
        Application.isFocused = true;
        // The stub log source writes to the console, so the plug-in's log lines end up in Log for
        // assertions.
        System.Console.SetOut(Log);

        Localization.AddWord("inventory_activeeffects", "Active effects");
        Localization.AddWord("inventory_logs", "Logs");
        Localization.AddWord("inventory_stats", "Stats");
        Canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        Player = new GameObject("Player").AddComponent<Player>();
        new GameObject("TextViewer").AddComponent<TextViewer>();
        Chat = Place<Chat>("Chat");
        Hud = Place<Hud>("Hud");
        Inventory = Place<InventoryGui>("InventoryGui");
        // Started last, so the plug-in finds the player, HUD, chat and inventory already on the
        // canvas.
        StartPlugin();
    }

    private T Place<T>(string name) where T : Component
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the new object's local layout instead of preserving its world
        // position under the canvas.
        gameObject.transform.SetParent(Canvas.transform, false);
        return gameObject.AddComponent<T>();
    }

    public void StartPlugin()
    {
        // Each call adds another plug-in object; only the latest is kept in Plugin.
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Frame();
    }

    public void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
            Engine.RunFrame();
    }

    public string InFolder(params string[] parts) => Path.Combine(new[] { Folder }.Concat(parts).ToArray());

    public void Learn(params string[] titles)
    {
        foreach (string title in titles)
            Player.AddKnownText(title, "About " + title);
    }

    /// <summary>Shows the inventory and clicks the compendium button, running no frame.</summary>
    public void ClickRaven()
    {
        Inventory.Show();
        PointerInput.Click(Utils.FindChild(Inventory.transform, "Texts").gameObject);
    }

    public void OpenCompendium()
    {
        ClickRaven();
        // Two frames, so the rows carry the plug-in's controls by the time this returns;
        // ClickRaven alone leaves them undecorated.
        Frame(2);
    }

    public TextsDialog Dialog => Inventory.m_textsDialog;

    /// <summary>The game's own list of the dialog's texts.</summary>
    public List<TextsDialog.TextInfo> Texts => HarmonyLib.Traverse.Create(Dialog).Field<List<TextsDialog.TextInfo>>("m_texts").Value;

    /// <summary>The game's own list of the HUD's status effect rows.</summary>
    public List<RectTransform> HudRows => HarmonyLib.Traverse.Create(Hud).Field<List<RectTransform>>("m_statusEffects").Value;

    public IEnumerable<string> ToolbarCaptions =>
        Utils.FindChild(Dialog.transform, "ReferToCompendium.Toolbar").GetComponentsInChildren<TMP_Text>().Select(text => text.text);

    /// <summary>The list's rows as shown, top to bottom.</summary>
    public List<GameObject> Rows => Dialog.m_listRoot.GetComponentsInChildren<Button>()
        .Where(button => button.transform.parent == Dialog.m_listRoot)
        .OrderByDescending(button => ((RectTransform)button.transform).anchoredPosition.y)
        .Select(button => button.gameObject).ToList();

    public static string Label(GameObject row) => Utils.FindChild(row.transform, "name").GetComponent<TMP_Text>().text;

    public List<string> Labels => Rows.Select(Label).ToList();

    public GameObject FoldButton(GameObject row) => Utils.FindChild(row.transform, "ReferToCompendium.CollapseRestore").gameObject;

    public string Caption(GameObject button) => button.GetComponentInChildren<TMP_Text>().text;

    public void Click(GameObject target)
    {
        PointerInput.Click(target);
        Frame();
    }

    public static Vector2 Centre(GameObject target, float up = 0f)
    {
        var rect = (RectTransform)target.transform;
        // The point is taken in the target's local space, raised by up, and then converted to
        // world space for the pointer.
        return rect.TransformPoint(new Vector3(rect.rect.center.x, rect.rect.center.y + up));
    }

    /// <summary>Presses on row `from`'s title and drags it just past row `to`'s middle.</summary>
    public PointerEventData DragStart(int from, int to)
    {
        List<GameObject> rows = Rows;
        GameObject name = Utils.FindChild(rows[from].transform, "name").gameObject;
        PointerEventData data = PointerInput.Press(name, Centre(name));
        // Eight units below the target's centre when moving down and eight above when moving up,
        // so the drop always lands just past the middle in the direction of travel.
        PointerInput.Move(data, Centre(rows[to], to > from ? -8f : 8f));
        Frame();
        return data;
    }

    public void Drag(int from, int to)
    {
        PointerEventData data = DragStart(from, to);
        PointerInput.Release(data);
        Frame();
    }

    /// <summary>
    /// The shared layout file sits under the save path set in the constructor.
    /// </summary>
    public string LayoutFile => InFolder("save", "ReferToCompendium", "layout-shared.json");

    public void Dispose()
    {
        Engine.Clear();
        System.Console.SetOut(_console);
        try
        {
            // An IOException, such as a file still held open, is ignored so cleanup cannot fail
            // the test.
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }
}
