// Stand-in for the game's executable under BepInEx: loads the plugin DLL named on the command line as
// BepInEx does, builds a small world, then runs one command a line from standard input, each followed
// by a frame at 60 fps. "--no-delete-row" leaves the prompt's delete row out of the world.
// BepInEx/ and saves/ are kept under the folder it is started in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    private const string Usage = "commands: place TYPE X Y, pickup X Y, go X Y, give RESOURCE N, hold KEY SECONDS, frames N, "
        + "ui open|closed, pause on|off, lang fr|en, vision MODE, vanilla on|off, salvage off|BONUS, costs FACTOR, slot NAME, load, delete, show";
    private static BuildInteractionPrompt _prompt;

    public static int Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.Length == 0) { Console.WriteLine("usage: Stubs PLUGIN.dll [--no-delete-row]"); return 2; }
        LoadPlugin(args[0]);
        BuildWorld(!args.Contains("--no-delete-row"));
        Frame();
        for (string line; (line = Console.ReadLine()) != null; Frame())
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            try
            {
                if (!Command(words)) Console.WriteLine($"? {line}: {Usage}");
            }
            catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
            {
                Console.WriteLine($"? {line}: {e.Message}");
            }
        }
        return 0;
    }

    private static void LoadPlugin(string path)
    {
        foreach (var type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes())
        {
            var info = type.GetCustomAttribute<BepInPlugin>();
            if (info == null || type.IsAbstract) continue;
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
            plugin.Log = new ManualLogSource(info.Name);
            plugin.Load();
        }
    }

    private static T Add<T>(string name, Transform parent = null) where T : Component
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent);
        return gameObject.AddComponent<T>();
    }

    private static void BuildWorld(bool deleteRow)
    {
        Game.Instance = Add<Game>("Game");
        Game.Instance.player = Add<Player>("Player");
        BlockManager.Instance = Add<BlockManager>("BlockManager");
        BuildManager.Instance = Add<BuildManager>("BuildManager");
        VisualManager.Instance = Add<VisualManager>("VisualManager");
        VisualManager.Instance.defaultMaterial = new Material("Sprites-Default");
        _ = new Material("Sprite-SineGlow", "_SineGlowColor");
        _prompt = Add<BuildInteractionPrompt>("HUD");
        _prompt.panel = new GameObject("Construction");
        _prompt.panel.transform.SetParent(_prompt.transform);
        if (!deleteRow) return;
        var row = _prompt.deleteRow = Add<ActionPromptRow>("Delete Row", _prompt.panel.transform);
        row.label = Add<PromptLabel>("Label", row.transform);
        (row.label.fr, row.label.en) = ("Supprimer", "Delete");
        row.label.gameObject.AddComponent<TMP_Text>();
        row.keyboardText = Add<TMP_Text>("Key", row.transform);
        row.keyboardText.text = "X";
        row.holdFill = Add<Image>("Fill", row.transform);
        row.gamepadImage = Add<Image>("Gamepad", row.transform);
    }

    /// <summary>One frame: Update, then LateUpdate, then OnGUI of every live behaviour on an active object.</summary>
    internal static void Frame()
    {
        // Time.deltaTime is fixed at one sixtieth of a second, whereas Unity measures each frame's
        // real length, so "hold KEY SECONDS" always runs a whole number of frames.
        Time.deltaTime = 1f / 60f;
        // Each phase runs once per behaviour here; Unity calls OnGUI once per GUI event, usually
        // at least twice a frame for layout and repaint.
        foreach (var phase in new[] { "Update", "LateUpdate", "OnGUI" })
        {
            if (phase == "OnGUI") GUI.Drawn.Clear();
            foreach (var behaviour in Object.All.OfType<MonoBehaviour>().ToList())
            {
                var method = behaviour.GetType().GetMethod(phase, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null || behaviour == null || !behaviour.gameObject.activeInHierarchy) continue;
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {phase}: {e.InnerException}"); }
            }
        }
    }

    private static bool Command(string[] words)
    {
        var game = Game.Instance;
        switch (words[0])
        {
            case "place":
                var cell = new Vector3Int(int.Parse(words[2]), int.Parse(words[3]), 0);
                var tile = BlockManager.Instance.GetTile(cell);
                var type = Enum.Parse<BuildType>(words[1], true);
                if (tile == null || tile.build != null || type == BuildType.None) Console.WriteLine("? cannot place there");
                else BuildManager.Instance.SpawnBuild(type, cell);
                break;
            case "pickup":
                var build = BlockManager.Instance.GetTile(new Vector3Int(int.Parse(words[1]), int.Parse(words[2]), 0))?.build;
                if (build == null) Console.WriteLine("? nothing to pick up there");
                else BuildManager.Instance.RemoveBuild(build);
                break;
            case "go": game.player.transform.position = new Vector3(int.Parse(words[1]) + 0.5f, int.Parse(words[2]) + 0.5f, 0f); break;
            case "give": game.player.AddResource(Enum.Parse<ResourceType>(words[1], true), int.Parse(words[2])); break;
            case "hold":
                var key = Keyboard.current[Enum.Parse<Key>(words[1], true)];
                int frames = (int)Math.Round(float.Parse(words[2]) * 60f);
                key.isPressed = true;
                for (int i = 0; i < frames; i++) Frame();
                key.isPressed = false;
                break;
            case "frames": for (int i = 1; i < int.Parse(words[1]); i++) Frame(); break;
            case "ui": game.uiOpen = Switch(words[1], "open", "closed"); break;
            case "pause": game.paused = Switch(words[1]); break;
            case "lang": Game.Language = words[1] is "fr" or "en" ? words[1] : throw new ArgumentException("fr or en"); break;
            case "vision": SCTCommon.Palette.Vision = Enum.Parse<SCTCommon.ColorVision>(words[1], true); break;
            case "vanilla": SCTCommon.Vanilla.Active = Switch(words[1]); break;
            case "salvage":
                SCTCommon.RefundBonus.Total = words[1] == "off" ? 0f : float.Parse(words[1]);
                SCTCommon.RefundBonus.SalvageActive = words[1] != "off";
                break;
            case "costs": SCTCommon.CraftCosts.Factor = float.Parse(words[1]); break;
            case "slot": SaveManager.Slot = words[1]; break;
            case "load": SaveManager.LoadGame(); break;
            case "delete": SaveManager.DeleteSave(); break;
            case "show": Show(); break;
            default: return false;
        }
        return true;
    }

    private static bool Switch(string word, string on = "on", string off = "off")
        => word == on || (word == off ? false : throw new ArgumentException($"{on} or {off}"));

    /// <summary>Prints what is on screen: the prompt's rows, the OnGUI boxes, the building under the player and the player's resources.</summary>
    private static void Show()
    {
        var player = Game.Instance.player;
        Console.WriteLine($"prompt: {(_prompt.panel.activeSelf ? "shown" : "hidden")}");
        foreach (var row in _prompt.panel.transform.children)
            Console.WriteLine($"  row {row.gameObject.name}: \"{row.children[0].GetComponent<TMP_Text>().text}\" key {row.children[1].GetComponent<TMP_Text>().text}"
                + $" fill {row.children[2].GetComponent<Image>().fillAmount:0.00} {(row.gameObject.activeSelf ? "shown" : "hidden")}");
        foreach (var text in GUI.Drawn) Console.WriteLine($"gui: {text}");
        var build = BlockManager.Instance.GetTile(BlockManager.Instance.PositionToCell((Vector2)player.transform.position))?.build;
        if (build != null)
        {
            var renderer = build.GetComponent<SpriteRenderer>();
            var material = renderer.sharedMaterial;
            var light = build.transform.children[0].GetComponent<LightEmitter>();
            Console.WriteLine($"build: {build.BuildType} at {build.Position.x} {build.Position.y}, colour {renderer.color}, material {material.name}"
                + (material.colors.TryGetValue("_SineGlowColor", out var glow) ? $" glow {glow}" : "")
                + $", consumption {build.energyConsumption:0.###}, reserve {build.maxEnergy:0.###}, capacity {build.maxCapacity}"
                + $", task {build.GetTaskTime():0.###} s, input {build.GetMaxInputSlotCapacity()}, output {build.TransportOutputInterval:0.###} s"
                + $", light {light.lightRenderer.transform.localScale.x:0.###} / {light.smallLightRenderer.transform.localScale.x:0.###}");
        }
        else Console.WriteLine("build: none");
        Console.WriteLine("resources: " + string.Join(", ", player.resources.Select(r => $"{r.Key} {r.Value}")));
    }
}
