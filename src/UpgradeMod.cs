/*
 * Shared base for a per-building upgrade plugin, plus the Harmony patches that put tiers into
 * effect. Load builds the subclass's definition, binds the configuration, names the tier file
 * after the target type, patches the assembly and calls AddHost. Apply recolors a building, sets
 * its glow and rescales its stats from the stored level. The patches shorten task time and output
 * interval and raise input capacity. They also keep the tier store in step with placing, removing,
 * loading and deleting. Level lookups give 0 while the mod is inactive, so tier effects vanish
 * without touching stored data.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CalbeVik;

/// <summary>
/// Amélioration d'un type de bâtiment. Une partie commune à tous les bâtiments (apparence,
/// lueur, sauvegarde, magasin, indication) et une partie
/// propre à chaque mod (la définition : types, paliers, coûts et performances).
/// </summary>
public abstract class BuildUpgradePlugin : BasePlugin
{
    /// <summary>
    /// Set in Load before binding or patching. The Enabled description and the store file name read
    /// it, and the patches and Apply dereference it without a null check.
    /// </summary>
    internal static BuildUpgradeDefinition Definition;

    internal static ConfigEntry<bool> Enabled, GlowEnabled;
    internal static ConfigEntry<Key> HoldKey;
    internal static ConfigEntry<float> HoldSeconds;
    internal static ConfigEntry<int> RefundPercent;
    internal static ConfigEntry<string> LightFactors;
    internal static BepInEx.Logging.ManualLogSource Logger;
    private static BuildUpgradePlugin _instance;

    /// <summary>
    /// Vanilla mode from the shared library overrides the Enabled setting.
    /// </summary>
    internal static bool Active => Enabled.Value && !SCTCommon.Vanilla.Active;
    internal static bool IsTarget(Build build) => build != null && build.BuildType == Definition.Target;

    internal abstract BuildUpgradeDefinition CreateDefinition();
    protected abstract void AddHost();

    /// <summary>
    /// Subclass hook, called last by Apply with the level already resolved, which is 0 for an
    /// unupgraded building or an inactive mod.
    /// </summary>
    internal virtual void ApplyEffects(Build build, int level) { }

    protected virtual void BindConfig() { }

    public override void Load()
    {
        _instance = this;
        Logger = Log;
        // Created before Config.Bind because the Enabled description is built from the target's
        // French name.
        Definition = CreateDefinition();

        Enabled = Config.Bind("Amelioration", "Enabled", true,
            "Permet d'améliorer les " + Definition.TargetFr.ToLowerInvariant() + "s.");
        HoldKey = Config.Bind("Amelioration", "Key", Key.U,
            "Touche à maintenir devant le bâtiment pour l'améliorer.");
        HoldSeconds = Config.Bind("Amelioration", "HoldSeconds", 0.6f,
            new ConfigDescription("Durée de maintien (secondes).", new AcceptableValueRange<float>(0.1f, 3f)));
        GlowEnabled = Config.Bind("Amelioration", "Glow", true,
            "Lueur pulsée de la couleur du palier (bleu, cuivre, blanc, or).");
        LightFactors = Config.Bind("Amelioration", "LightFactors", "1.5, 2.25, 3, 4, 5",
            "Rayon de lumière par palier (Fer, Cuivre, Quartz, Or, puis paliers suivants), "
            + "séparés par des virgules. Bâtiment non amélioré : lumière d'origine. "
            + "Valeur 1 = lumière d'origine pour ce palier.");
        RefundPercent = Config.Bind("Amelioration", "RefundPercentWithSalvage", 50,
            new ConfigDescription("Part des lingots rendue au ramassage d'un bâtiment amélioré, "
                + "UNIQUEMENT si le mod de perk Récupération est installé et activé "
                + "(chaque perk prise la remonte jusqu'à 100 %). Sans ce mod, tout est rendu.",
                new AcceptableValueRange<int>(0, 100)));
        BindConfig();

        // The file name depends on the target type, so mods for different buildings keep separate
        // tier files.
        UpgradeStore.Name = $"buildupgrade_{Definition.Target}.json";
        UpgradeStore.OldPath = System.IO.Path.Combine(Paths.BepInExRootPath, "CalbeVik", $"{Definition.Target}.json");

        // Patching comes after binding, since the patch bodies read Definition and the config
        // entries.
        new HarmonyLib.Harmony(SCTCommon.Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
        AddHost();
        Log.LogInfo($"Améliorations de {Definition.TargetFr} chargées ({Definition.Tiers.Length} paliers)");
    }

    /// <summary>Colore, lueur et statistiques d'un bâtiment selon son palier.</summary>
    internal static void Apply(Build build)
    {
        // When inactive, every building counts as level 0, so its color returns to white and its
        // stats to their cached base.
        int level = Active ? UpgradeStore.LevelAt(build.Position) : 0;
        var renderer = build.GetComponent<SpriteRenderer>();
        if (renderer != null)
        {
            renderer.color = level > 0
                ? SCTCommon.Palette.Tier(level, Definition.Tiers[level - 1].Tint)
                : Color.white;
            UpgradeGlow.Apply(renderer, level);
        }
        BuildStats.Apply(build, level);
        _instance.ApplyEffects(build, level);
    }

    internal static int LevelOf(Build build)
        => Active && build != null && IsTarget(build) ? UpgradeStore.LevelAt(build.Position) : 0;
}

/// <summary>Statistiques d'exploitation d'un bâtiment amélioré.</summary>
internal static class BuildStats
{
    // Valeurs d'origine mises en cache par bâtiment : chaque application repart de la base,
    // les statistiques ne s'accumulent pas au fil des retraits et repositions.
    private static readonly System.Collections.Generic.Dictionary<System.IntPtr, (float consumption, float reserve, int capacity)> Base = new();

    /// <summary>
    /// Caches the original values on first sight, keyed by the native pointer, then writes base
    /// times the level multiplier. With a base consumption of 2 and a multiplier of 0.5, every
    /// application gives 1, never 0.5 then 0.25.
    /// </summary>
    public static void Apply(Build build, int level)
    {
        if (!Base.TryGetValue(build.Pointer, out var original))
        {
            original = (build.energyConsumption, build.maxEnergy, build.maxCapacity);
            Base[build.Pointer] = original;
        }
        var def = BuildUpgradePlugin.Definition;
        build.energyConsumption = original.consumption * BuildUpgradeDefinition.At(def.Consumption, level);
        build.maxEnergy = original.reserve * BuildUpgradeDefinition.At(def.EnergyReserve, level);
        // Storage capacity is rounded to the nearest integer after scaling.
        build.maxCapacity = Mathf.RoundToInt(original.capacity * BuildUpgradeDefinition.At(def.Storage, level));
    }
}

/// <summary>Cadence, entrée et sortie selon le palier.</summary>
[HarmonyLib.HarmonyPatch(typeof(Build), nameof(Build.GetTaskTime))]
internal static class UpgradeSpeedPatch
{
    static void Postfix(Build __instance, ref float __result)
    {
        int level = BuildUpgradePlugin.LevelOf(__instance);
        // Dividing by the speed multiplier shortens the task: at a multiplier of 2, 4 s becomes 2
        // s. A zero or negative time is left alone.
        if (__result > 0f && level > 0)
            __result /= BuildUpgradeDefinition.At(BuildUpgradePlugin.Definition.Speed, level);
    }
}

[HarmonyLib.HarmonyPatch(typeof(Build), nameof(Build.GetMaxInputSlotCapacity))]
internal static class UpgradeInputSlotPatch
{
    static void Postfix(Build __instance, ref int __result)
    {
        int[] slots = BuildUpgradePlugin.Definition.InputSlot;
        int level = BuildUpgradePlugin.LevelOf(__instance);
        // Only raises capacity. Math.Max keeps the game's value when the tier's slot count is
        // lower, and without an InputSlot table nothing changes.
        if (slots != null && level > 0)
            __result = Math.Max(__result, BuildUpgradeDefinition.At(slots, level));
    }
}

[HarmonyLib.HarmonyPatch(typeof(Build), "get_TransportOutputInterval")]
internal static class UpgradeOutputPatch
{
    static void Postfix(Build __instance, ref float __result)
    {
        int level = BuildUpgradePlugin.LevelOf(__instance);
        // A larger OutputRate multiplier shortens the interval between outputs: at 2, an interval
        // of 1 s becomes 0.5 s.
        if (level > 0)
            __result /= BuildUpgradeDefinition.At(BuildUpgradePlugin.Definition.OutputRate, level);
    }
}

/// <summary>Bâtiment posé : l'ancien palier à cette position est oublié, puis l'apparence est appliquée.</summary>
[HarmonyLib.HarmonyPatch(typeof(BuildManager), "SpawnBuild")]
internal static class UpgradeSpawnPatch
{
    /// <summary>
    /// A freshly placed building starts at level 0. Any entry left at that cell is dropped, and the
    /// file rewritten, before Apply.
    /// </summary>
    static void Postfix(Build __result)
    {
        if (!BuildUpgradePlugin.IsTarget(__result)) return;
        SCTCommon.Safe.Run("Amélioration (pose)", () =>
        {
            var entry = UpgradeStore.At(__result.Position);
            if (entry != null) UpgradeStore.Remove(entry);
            BuildUpgradePlugin.Apply(__result);
        });
    }
}

/// <summary>Bâtiment ramassé : les lingots payés pour ses paliers sont rendus, puis son palier est oublié.</summary>
[HarmonyLib.HarmonyPatch(typeof(BuildManager), nameof(BuildManager.RemoveBuild))]
internal static class UpgradeRefundPatch
{
    /// <summary>
    /// Runs before the game removes the building, so its Position still finds the stored entry.
    /// </summary>
    static void Prefix(Build build)
    {
        // Only while the mod is active, so that vanilla mode or a disabled mod keeps the tiers.
        if (!BuildUpgradePlugin.Active || !BuildUpgradePlugin.IsTarget(build)) return;
        // paid holds pairs of resource type and amount appended by TryUpgrade, so the loop steps
        // by two and ignores an odd trailing item.
        SCTCommon.Safe.Run("Amélioration (ramassage)", () =>
        {
            var entry = UpgradeStore.At(build.Position);
            if (entry == null) return;
            // Each amount is rounded down on its own: 10 and 5 at 75 % give 7 and 3.
            for (int i = 0; i + 1 < entry.paid.Count; i += 2)
                Game.Instance.player.AddResource((ResourceType)entry.paid[i], Mathf.FloorToInt(entry.paid[i + 1] * UpgradeShop.RefundRate));
            // The entry is removed after the refund, so removing the same cell again refunds
            // nothing.
            UpgradeStore.Remove(entry);
        });
    }
}

/// <summary>Partie chargée : les paliers en cache sont relus, puis appliqués aux bâtiments recréés.</summary>
[HarmonyLib.HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadGame))]
internal static class UpgradeLoadPatch
{
    /// <summary>
    /// Dropping the cached state makes the next State access read the file again from the current
    /// slot.
    /// </summary>
    static void Prefix() => SCTCommon.Safe.Run("Amélioration (chargement)", UpgradeStore.Reload);
}

[HarmonyLib.HarmonyPatch(typeof(BuildManager), nameof(BuildManager.LoadBuild))]
internal static class UpgradeLoadBuildPatch
{
    /// <summary>
    /// Loaded buildings go through Apply but, unlike placed ones, keep their stored entry.
    /// </summary>
    static void Postfix(Build __result)
    {
        if (!BuildUpgradePlugin.IsTarget(__result)) return;
        SCTCommon.Safe.Run("Amélioration (chargement)", () => BuildUpgradePlugin.Apply(__result));
    }
}

/// <summary>Partie supprimée : ses paliers sont effacés avec elle.</summary>
[HarmonyLib.HarmonyPatch(typeof(SaveManager), nameof(SaveManager.DeleteSave))]
internal static class UpgradeDeleteSavePatch
{
    /// <summary>
    /// Runs after the game deletes its save, emptying the tier store in memory and removing its
    /// file.
    /// </summary>
    static void Postfix() => SCTCommon.Safe.Run("Amélioration (suppression)", UpgradeStore.Delete);
}
