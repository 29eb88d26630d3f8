using System;
using UnityEngine;

namespace CalbeVik;

internal static partial class UpgradeGlow
{
    /// <summary>Matériau de lueur du palier, ou null au niveau 0 ou sans matériau de lueur dans le jeu.</summary>
    public static Material For(int level)
    {
        if (level <= 0 || _failed) return null;
        if (_materials == null)
        {
            // Made once: one copy of the game's glow material per tier.
            _source = Array.Find(Resources.FindObjectsOfTypeAll<Material>(), m => m != null && m.HasProperty(ColorProperty));
            if (_source == null)
            {
                _failed = true;
                BuildUpgradePlugin.Logger.LogWarning($"Aucun matériau « {ColorProperty} » : pas de lueur des paliers");
                return null;
            }
            var tiers = BuildUpgradePlugin.Definition.Tiers;
            _materials = new Material[tiers.Length];
            for (int i = 0; i < tiers.Length; i++)
                _materials[i] = new Material(_source) { name = $"SCT Upgrade Glow {i + 1}" };
            Recolor();
        }
        return _materials[level - 1];
    }

    /// <summary>Recolore les matériaux quand le mode de vision des couleurs a changé.</summary>
    public static void Maintain()
    {
        if (_materials != null && _vision != SCTCommon.Palette.Vision) Recolor();
    }

    private static void Recolor()
    {
        _vision = SCTCommon.Palette.Vision;
        var tiers = BuildUpgradePlugin.Definition.Tiers;
        for (int i = 0; i < _materials.Length; i++)
            _materials[i].SetColor(ColorProperty, SCTCommon.Palette.Tier(i + 1, tiers[i].Tint));
    }
}
