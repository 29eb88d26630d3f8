/*
 * Picks the building to upgrade, prices its next tier and carries out the purchase. Target reads
 * the tile under the player. Next, Missing and Cost derive the tier and its scaled price from the
 * stored level and the player's resources. TryUpgrade re-checks them, takes the resources, records
 * them in the store entry, raises the level, saves and reapplies the look. Describe builds the
 * bilingual hint used by both prompts, and RefundRate sets what the removal patch gives back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalbeVik;

/// <summary>Bâtiment visé, coûts des paliers, paiement et description de l'amélioration.</summary>
internal static class UpgradeShop
{
    /// <summary>Bâtiment visé sous le joueur, s'il est du type amélioré par ce mod.</summary>
    public static Build Target()
    {
        var game = Game.Instance;
        if (game == null || game.player == null || BlockManager.Instance == null || BuildManager.Instance == null)
            return null;
        // Only the cell containing the player's position counts.
        Vector3Int cell = BlockManager.Instance.PositionToCell((Vector2)game.player.transform.position);
        var tile = BlockManager.Instance.GetTile(cell);
        if (tile == null || tile.tileType != TileData.TileType.Build || tile.build == null)
            return null;
        return BuildUpgradePlugin.IsTarget(tile.build) ? tile.build : null;
    }

    /// <summary>
    /// Scaled by the shared craft factor, rounded up and at least 1: 5 at 0.5 gives 3, and 1 at 0.1
    /// still costs 1.
    /// </summary>
    public static int Cost(int quantity)
        => Mathf.Max(1, Mathf.CeilToInt(quantity * SCTCommon.CraftCosts.Factor));

    /// <summary>
    /// Without the salvage perk, everything is returned. With it, the configured percent plus the
    /// perk bonus, clamped to 0..1: 50 and a bonus of 0.25 give 0.75.
    /// </summary>
    public static float RefundRate
        => !SCTCommon.RefundBonus.SalvageActive
            ? 1f
            : Mathf.Clamp01(BuildUpgradePlugin.RefundPercent.Value / 100f + SCTCommon.RefundBonus.Total);

    public static UpgradeTier Next(Build build)
    {
        int level = UpgradeStore.LevelAt(build.Position);
        var tiers = BuildUpgradePlugin.Definition.Tiers;
        // Level n returns Tiers[n], the tier after the n already bought, and null at or past the
        // last tier.
        return level >= tiers.Length ? null : tiers[level];
    }

    public static List<(ResourceType, int)> Missing(UpgradeTier tier)
    {
        var player = Game.Instance.player;
        var missing = new List<(ResourceType, int)>();
        foreach (var (type, quantity) in tier.Costs)
        {
            // Only positive shortfalls are listed, so an empty list means every cost is
            // affordable.
            int lacking = Cost(quantity) - player.GetResourceQuantity(type);
            if (lacking > 0) missing.Add((type, lacking));
        }
        return missing;
    }

    public static bool TryUpgrade(Build build)
    {
        var tier = Next(build);
        // Checked again so a direct call cannot buy a missing or unaffordable tier.
        if (tier == null || Missing(tier).Count > 0) return false;
        var entry = UpgradeStore.GetOrAdd(build.Position);
        foreach (var (type, quantity) in tier.Costs)
        {
            int cost = Cost(quantity);
            Game.Instance.player.RemoveResource(type, cost);
            // The scaled amounts actually paid are recorded, so the refund follows what was spent
            // even if the cost factor changes later.
            entry.paid.Add((int)type);
            entry.paid.Add(cost);
        }
        entry.level++;
        // Write and Apply both read the store, so the level is raised before them.
        UpgradeStore.Write();
        BuildUpgradePlugin.Apply(build);
        AudioManager.Play("PLACE", AudioManager.MixerTarget.SFX, 0.5f, 1.3f);
        return true;
    }

    public static string Describe(Build build, out bool canUpgrade)
    {
        var def = BuildUpgradePlugin.Definition;
        int level = UpgradeStore.LevelAt(build.Position);
        // level - 1 indexes the tier already reached, whereas Next indexes the one to buy.
        string current = level == 0 ? SCTCommon.Lang.Pick("base", "basic") : def.Tiers[level - 1].Name;
        var next = Next(build);
        if (next == null)
        {
            canUpgrade = false;
            return SCTCommon.Lang.Pick(def.TargetName + " " + current + " (niveau max)",
                def.TargetName + " " + current + " (max level)") + RefundNote(level);
        }
        var missing = Missing(next);
        // The prompt fills its hold bar only when this is true.
        canUpgrade = missing.Count == 0;
        string costs = string.Join(" + ",
            Array.ConvertAll(next.Costs, c => $"{Cost(c.Item2)} {ResourceNames.Of(c.Item1)}"));
        string text = SCTCommon.Lang.Pick($"Améliorer ({current} → {next.Name}) : {costs}",
            $"Upgrade ({current} → {next.Name}): {costs}");
        if (!canUpgrade)
        {
            string lacking = string.Join(", ", missing.ConvertAll(m => $"{m.Item2} {ResourceNames.Short(m.Item1)}"));
            text += SCTCommon.Lang.Pick(
                $"  <color=#{SCTCommon.Palette.BadHex("ff8080")}>(manque {lacking})</color>",
                $"  <color=#{SCTCommon.Palette.BadHex("ff8080")}>({lacking} missing)</color>");
        }
        return text + RefundNote(level);
    }

    private static string RefundNote(int level)
    {
        // No note for an unupgraded building or without the salvage perk, since then everything is
        // returned.
        if (level <= 0 || !SCTCommon.RefundBonus.SalvageActive) return "";
        int percent = Mathf.RoundToInt(RefundRate * 100f);
        // Green only at 100 %, a warning color otherwise. A rate of 0.75 shows 75 %.
        string color = percent >= 100
            ? "#" + SCTCommon.Palette.GoodHex("80ff80")
            : "#" + SCTCommon.Palette.WarningHex("ffcc66");
        return SCTCommon.Lang.Pick($"  <color={color}>· retrait : {percent} % rendu</color>",
            $"  <color={color}>· pickup: {percent}% refunded</color>");
    }
}

/// <summary>Noms affichés des ressources.</summary>
internal static class ResourceNames
{
    public static string Of(ResourceType type)
    {
        switch (type)
        {
            case ResourceType.IronIngot: return SCTCommon.Lang.Pick("lingots de fer", "iron ingots");
            case ResourceType.CopperIngot: return SCTCommon.Lang.Pick("lingots de cuivre", "copper ingots");
            case ResourceType.RefinedQuartz: return SCTCommon.Lang.Pick("quartz raffinés", "refined quartz");
            case ResourceType.GoldIngot: return SCTCommon.Lang.Pick("lingots d'or", "gold ingots");
            case ResourceType.Stone: return SCTCommon.Lang.Pick("pierres", "stone");
            case ResourceType.Coal: return SCTCommon.Lang.Pick("charbon", "coal");
            // Unlisted resource types show their enum name.
            default: return type.ToString();
        }
    }

    public static string Short(ResourceType type)
    {
        switch (type)
        {
            case ResourceType.IronIngot: return SCTCommon.Lang.Pick("fer", "iron");
            case ResourceType.CopperIngot: return SCTCommon.Lang.Pick("cuivre", "copper");
            case ResourceType.RefinedQuartz: return SCTCommon.Lang.Pick("quartz", "quartz");
            case ResourceType.GoldIngot: return SCTCommon.Lang.Pick("or", "gold");
            // Other types fall back to the full name from Of.
            default: return Of(type);
        }
    }
}
