// Stand-in for the game's own classes: a small grid of tiles with buildings, the player and its
// resources, the HUD's building prompt, the sounds and the save slot. Only what the mod and the host
// call. Every method that the mod patches is NoInlining, so the patch reaches every caller.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum BuildType { None, Furnace, Drill, Conveyor, Lamp }

public enum ResourceType { Stone, Coal, IronIngot, CopperIngot, RefinedQuartz, GoldIngot }

public class Game : MonoBehaviour
{
    public static Game Instance;
    /// <summary>The game's language setting, "en" or "fr".</summary>
    public static string Language = "en";
    public bool paused, _runEnded, HideGameplayUI;
    internal bool uiOpen;
    public Player player;
    public bool IsUIOpen() => uiOpen;
}

public class Player : MonoBehaviour
{
    internal readonly SortedDictionary<ResourceType, int> resources = new();
    public int GetResourceQuantity(ResourceType type) => resources.GetValueOrDefault(type);
    public void AddResource(ResourceType type, int amount) => resources[type] = GetResourceQuantity(type) + amount;
    public void RemoveResource(ResourceType type, int amount) => AddResource(type, -amount);
}

public class TileData
{
    public enum TileType { Empty, Build }
    public TileType tileType;
    public Build build;
}

public class BlockManager : MonoBehaviour
{
    public static BlockManager Instance;
    internal const int Size = 16;
    private readonly TileData[,] _tiles = new TileData[Size, Size];

    public Vector3Int PositionToCell(Vector2 position)
        => new(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y), 0);

    /// <summary>The tile at a cell, null outside the grid.</summary>
    public TileData GetTile(Vector3Int cell)
        => cell.x >= 0 && cell.y >= 0 && cell.x < Size && cell.y < Size ? _tiles[cell.x, cell.y] ??= new TileData() : null;
}

public class BuildManager : MonoBehaviour
{
    public static BuildManager Instance;
    public BuildType currentBuildPrefab;

    /// <summary>The player's placement of a building on a free tile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Build SpawnBuild(BuildType type, Vector3Int cell)
    {
        var build = Create(type, cell);
        SaveManager.Save();
        return build;
    }

    /// <summary>The load's own path: re-creates a building of the loaded save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Build LoadBuild(BuildType type, Vector3Int cell) => Create(type, cell);

    private Build Create(BuildType type, Vector3Int cell)
    {
        var gameObject = new GameObject(type.ToString());
        var build = gameObject.AddComponent<Build>();
        build.BuildType = type;
        build.Position = cell;
        gameObject.AddComponent<SpriteRenderer>().sharedMaterial = VisualManager.Instance.defaultMaterial;
        var light = new GameObject("Light");
        light.transform.SetParent(gameObject.transform);
        light.AddComponent<LightEmitter>().Create();
        var tile = BlockManager.Instance.GetTile(cell);
        tile.tileType = TileData.TileType.Build;
        tile.build = build;
        return build;
    }

    /// <summary>The player's pickup: frees the tile and destroys the building.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveBuild(Build build)
    {
        Free(build);
        SaveManager.Save();
    }

    internal void Free(Build build)
    {
        var tile = BlockManager.Instance.GetTile(build.Position);
        tile.tileType = TileData.TileType.Empty;
        tile.build = null;
        Destroy(build.gameObject);
    }
}

public class Build : MonoBehaviour
{
    public BuildType BuildType;
    public Vector3Int Position;
    public float energyConsumption = 2f, maxEnergy = 100f;
    public int maxCapacity = 10;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTaskTime() => 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMaxInputSlotCapacity() => 10;

    public float TransportOutputInterval { [MethodImpl(MethodImplOptions.NoInlining)] get => 1f; }
}

/// <summary>A building's light: a big light with its three masks on one transform, a small light with its mask on another.</summary>
public class LightEmitter : MonoBehaviour
{
    public SpriteRenderer lightRenderer, smallLightRenderer;
    public SpriteMask smallMask, bigMask, shadowMask, backgroundMask;
    public float radius = 3f;

    internal void Create()
    {
        var big = new GameObject("Big Light");
        var small = new GameObject("Small Light");
        big.transform.SetParent(transform);
        small.transform.SetParent(transform);
        lightRenderer = big.AddComponent<SpriteRenderer>();
        bigMask = big.AddComponent<SpriteMask>();
        shadowMask = big.AddComponent<SpriteMask>();
        backgroundMask = big.AddComponent<SpriteMask>();
        smallLightRenderer = small.AddComponent<SpriteRenderer>();
        smallMask = small.AddComponent<SpriteMask>();
    }

    private void Update() => FlickerLights();

    /// <summary>Sets every light part's scale from the base radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FlickerLights()
    {
        lightRenderer.transform.localScale = Vector3.one * radius;
        smallLightRenderer.transform.localScale = Vector3.one * (radius / 2f);
    }
}

public class VisualManager : MonoBehaviour
{
    public static VisualManager Instance;
    public Material defaultMaterial;
}

public static class AudioManager
{
    public enum MixerTarget { Music, SFX }
    public static void Play(string name, MixerTarget target, float volume, float pitch)
        => Console.WriteLine($"sound {name} ({target}, volume {volume}, pitch {pitch})");
}

/// <summary>The HUD's "Construction" frame, shown while the player stands on a building.</summary>
public class BuildInteractionPrompt : MonoBehaviour
{
    public GameObject panel;
    public ActionPromptRow deleteRow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        var blocks = BlockManager.Instance;
        var tile = blocks.GetTile(blocks.PositionToCell((Vector2)Game.Instance.player.transform.position));
        panel.SetActive(tile != null && tile.tileType == TileData.TileType.Build && !Game.Instance.IsUIOpen());
    }
}

public class ActionPromptRow : MonoBehaviour
{
    public PromptLabel label;
    public TMP_Text keyboardText;
    public Image holdFill, gamepadImage;
}

/// <summary>The game's label component: writes its text in the game's language every frame.</summary>
public class PromptLabel : MonoBehaviour
{
    public string fr, en;
    private void Update() => GetComponent<TMP_Text>().text = Game.Language == "fr" ? fr : en;
}

public static class SaveManager
{
    public static string Slot = "slot1";
    /// <summary>The current slot's folder, under saves/ in the folder the game is started in.</summary>
    public static string SlotFolder => Path.GetFullPath(Path.Combine("saves", Slot));
    private static string WorldFile => Path.Combine(SlotFolder, "world.sav");

    /// <summary>Writes the world's buildings to the current slot, as they are placed or removed.</summary>
    internal static void Save()
    {
        Directory.CreateDirectory(SlotFolder);
        File.WriteAllLines(WorldFile, Resources.FindObjectsOfTypeAll<Build>().Select(b => $"{b.BuildType} {b.Position.x} {b.Position.y}"));
    }

    /// <summary>Clears the world and re-creates the current slot's buildings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadGame()
    {
        foreach (var build in Resources.FindObjectsOfTypeAll<Build>()) BuildManager.Instance.Free(build);
        if (!File.Exists(WorldFile)) return;
        foreach (var words in File.ReadAllLines(WorldFile).Select(line => line.Split(' ')))
            BuildManager.Instance.LoadBuild(Enum.Parse<BuildType>(words[0]), new Vector3Int(int.Parse(words[1]), int.Parse(words[2]), 0));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteSave()
    {
        if (File.Exists(WorldFile)) File.Delete(WorldFile);
    }
}
