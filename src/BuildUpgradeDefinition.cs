using System;
using System.Numerics;
using UnityEngine;

namespace CalbeVik;

/// <summary>
/// Définition propre à chaque mod : type de bâtiment visé, ses noms, ses paliers et les facteurs
/// de performance par palier.
/// </summary>
public class BuildUpgradeDefinition
{
    public BuildType Target;
    public string TargetFr, TargetEn;
    public UpgradeTier[] Tiers;
    public float[] Speed, Consumption, EnergyReserve, Storage, OutputRate;
    public int[] InputSlot;

    public string TargetName => SCTCommon.Lang.Pick(TargetFr, TargetEn);

    /// <summary>Valeur d'une table au palier donné ; 1 (valeur du jeu) au niveau 0 ou sans table.</summary>
    public static T At<T>(T[] table, int level) where T : INumber<T>
        // Tier n reads index n-1; levels past the table's end reuse its last entry.
        => table == null || level <= 0 ? T.One : table[Math.Min(level, table.Length) - 1];
}

/// <summary>Un palier : nom, teinte et coûts en ressources.</summary>
public class UpgradeTier
{
    private readonly string _nameFr, _nameEn;
    public readonly Color Tint;
    public readonly (ResourceType, int)[] Costs;

    public UpgradeTier(string nameFr, string nameEn, Color tint, params (ResourceType, int)[] costs)
    {
        _nameFr = nameFr;
        _nameEn = nameEn;
        Tint = tint;
        Costs = costs;
    }

    public string Name => SCTCommon.Lang.Pick(_nameFr, _nameEn);
}
