// Stand-in for SCTCommon, the maker's common library for its mods, which can't be had: written from
// its callers in src/. Safe calls, language, colour-vision palette, save slot files and the state
// that other mods share (craft costs, the Salvage perk mod, vanilla mode).
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SCTCommon;

public static class Safe
{
    /// <summary>Runs the action; a failure is logged with its label and never thrown.</summary>
    public static void Run(string label, Action action)
    {
        try { action(); }
        catch (Exception e) { Console.WriteLine($"[Error  :SCTCommon] {label}: {e}"); }
    }
}

public static class Lang
{
    public static string Pick(string fr, string en) => Game.Language == "fr" ? fr : en;
}

public enum ColorVision { Normal, Protanopia, Deuteranopia, Tritanopia }

public static class Palette
{
    public static ColorVision Vision;

    /// <summary>The tier's colour in normal vision; in a colour-vision mode its channels are swapped so tiers stay apart.</summary>
    public static Color Tier(int level, Color tint) => Vision switch
    {
        ColorVision.Protanopia => new Color(tint.b, tint.g, tint.r, tint.a),
        ColorVision.Deuteranopia => new Color(tint.r, tint.b, tint.g, tint.a),
        ColorVision.Tritanopia => new Color(tint.g, tint.r, tint.b, tint.a),
        _ => tint,
    };

    public static string BadHex(string hex) => Hex(hex);
    public static string GoodHex(string hex) => Hex(hex);
    public static string WarningHex(string hex) => Hex(hex);

    private static string Hex(string hex)
    {
        int rgb = Convert.ToInt32(hex, 16);
        var c = Tier(0, new Color(rgb >> 16, (rgb >> 8) & 255, rgb & 255));
        return $"{(int)c.r:x2}{(int)c.g:x2}{(int)c.b:x2}";
    }
}

public static class SaveSlotApi
{
    private static string _slot;
    private static int _version;

    /// <summary>Changes whenever the game's current slot changes.</summary>
    public static int Version
    {
        get
        {
            if (_slot != SaveManager.Slot) { _slot = SaveManager.Slot; _version++; }
            return _version;
        }
    }

    public static string PathOf(string name) => Path.Combine(SaveManager.SlotFolder, name);

    /// <summary>Moves an old file into the current slot, unless the slot has one already.</summary>
    public static void Migrate(string oldPath, string name)
    {
        string path = PathOf(name);
        if (!File.Exists(oldPath) || File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.Move(oldPath, path);
    }
}

public static class CraftCosts
{
    public static float Factor = 1f;
}

/// <summary>State of the Salvage perk mod: off unless that mod is there.</summary>
public static class RefundBonus
{
    public static bool SalvageActive;
    public static float Total;
}

public static class Vanilla
{
    public static bool Active;
}

public static class Il2CppUtil
{
    public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
}

public static class SctGui
{
    public static GUIStyle BoxStyle(int fontSize, TextAnchor alignment) => new() { fontSize = fontSize, alignment = alignment };
}
