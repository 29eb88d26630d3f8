/*
 * Persists upgraded buildings as a JSON list of entries keyed by cell x and y, stored in a file
 * inside the current save slot. State loads that file lazily. It drops its cache whenever the slot
 * API's version changes or Reload runs. Lookups and GetOrAdd work on the in-memory list, while
 * Remove and Write save it back. The first access to FilePath migrates the older standalone file
 * once.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using System.Collections.Generic;

namespace CalbeVik;

/// <summary>Un bâtiment amélioré : position, palier atteint et lingots déjà payés.</summary>
[Serializable]
public class UpgradeEntry
{
    public int x, y, level;
    /// <summary>
    /// Flat pairs of resource type and amount paid, one pair per cost of each tier bought, read
    /// back two at a time for the refund.
    /// </summary>
    public List<int> paid = new();
}

[Serializable]
public class UpgradeSave
{
    public List<UpgradeEntry> entries = new();
}

internal static class UpgradeStore
{
    public static string Name;        // nom du fichier dans l'emplacement de sauvegarde
    public static string OldPath;     // fichier isolé des versions précédentes
    private static bool _migrated;
    private static int _slotVersion;
    private static UpgradeSave _state;
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true, WriteIndented = true
    };

    public static string FilePath
    {
        get
        {
            // The flag is set before migrating, so migration is attempted once per process
            // whatever its outcome.
            if (!_migrated) { _migrated = true; SCTCommon.SaveSlotApi.Migrate(OldPath, Name); }
            return SCTCommon.SaveSlotApi.PathOf(Name);
        }
    }

    private static UpgradeSave State
    {
        get
        {
            // A changed slot version discards the cached state, so the next read comes from the
            // new slot's file.
            if (_slotVersion != SCTCommon.SaveSlotApi.Version) { _slotVersion = SCTCommon.SaveSlotApi.Version; _state = null; }
            if (_state != null) return _state;
            try
            {
                if (File.Exists(FilePath))
                    _state = JsonSerializer.Deserialize<UpgradeSave>(File.ReadAllText(FilePath), Options);
            }
            catch (Exception e)
            {
                BuildUpgradePlugin.Logger.LogWarning($"Paliers illisibles : {e.Message}");
                // Keep the unreadable file aside, so the next Write doesn't overwrite its tiers.
                try { File.Move(FilePath, FilePath + ".bak", true); } catch (Exception) { }
            }
            // A missing file, an unreadable one, or JSON that deserializes to null all give an
            // empty save.
            return _state ?? (_state = new UpgradeSave());
        }
    }

    /// <summary>
    /// Only x and y are compared, so the z of the position plays no part.
    /// </summary>
    public static UpgradeEntry At(Vector3Int p)
        => State.entries.Find(e => e.x == p.x && e.y == p.y);

    public static int LevelAt(Vector3Int p) => At(p)?.level ?? 0;

    /// <summary>
    /// Returns the live list object, so callers mutate it in place and must call Write to save.
    /// </summary>
    public static UpgradeEntry GetOrAdd(Vector3Int p)
    {
        var entry = At(p);
        if (entry == null)
        {
            entry = new UpgradeEntry { x = p.x, y = p.y };
            State.entries.Add(entry);
        }
        return entry;
    }

    public static void Remove(UpgradeEntry entry)
    {
        State.entries.Remove(entry);
        Write();
    }

    public static void Write()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(State, Options));
        }
        catch (Exception e)
        {
            BuildUpgradePlugin.Logger.LogWarning($"Sauvegarde des paliers impossible : {e.Message}");
        }
    }

    public static void Reload() => _state = null;

    /// <summary>Efface tous les paliers de l'emplacement courant, en mémoire et sur disque.</summary>
    public static void Delete()
    {
        // Memory becomes an empty save rather than null, so the file is not read again until the
        // slot changes or Reload runs.
        _state = new UpgradeSave();
        try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
    }
}
