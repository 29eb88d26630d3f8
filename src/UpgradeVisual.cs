/*
 * Shows a building's tier through a glow material and a larger light. UpgradeGlow.Apply sets the
 * tier material. When there is none, it restores the game's default material, but only if the
 * renderer still carries one of the tier materials. UpgradeLightPatch runs after each
 * FlickerLights call. It finds the Build owning the emitter and caches it, then multiplies the
 * light transforms by the configured factor for that level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace CalbeVik;

/// <summary>
/// Lueur d'un bâtiment amélioré : un matériau par palier, coloré via « _SineGlowColor ».
/// </summary>
internal static partial class UpgradeGlow
{
    private const string ColorProperty = "_SineGlowColor";
    private static Material[] _materials;
    private static Material _source;
    private static SCTCommon.ColorVision _vision;
    private static bool _failed;

    /// <summary>Vrai si le matériau est l'un des matériaux de palier créés.</summary>
    public static bool IsOurs(Material material)
    {
        if (material == null || _materials == null) return false;
        foreach (var m in _materials)
            if (m != null && m.Pointer == material.Pointer) return true;
        return false;
    }

    /// <summary>Pose le matériau du palier (ou celui d'origine) sur le rendu du bâtiment.</summary>
    public static void Apply(SpriteRenderer renderer, int level)
    {
        var vm = VisualManager.Instance;
        var material = BuildUpgradePlugin.GlowEnabled.Value ? For(level) : null;
        if (material != null)
        {
            renderer.sharedMaterial = material;
            return;
        }
        // A renderer using any other material is left untouched.
        if (IsOurs(renderer.sharedMaterial) && vm != null && vm.defaultMaterial != null)
            renderer.sharedMaterial = vm.defaultMaterial;
    }
}

/// <summary>Rayon de lumière d'un bâtiment amélioré selon son palier.</summary>
[HarmonyPatch(typeof(LightEmitter), "FlickerLights")]
internal static class UpgradeLightPatch
{
    private static readonly Dictionary<IntPtr, Build> Owners = new();
    private static readonly List<IntPtr> Scaled = new(8);
    private static float[] _factors = Array.Empty<float>();
    private static string _parsedFrom;

    static void Postfix(LightEmitter __instance)
    {
        if (!BuildUpgradePlugin.Active) return;
        // A cached null owner is looked up again on every call.
        if (!Owners.TryGetValue(__instance.Pointer, out var build) || build == null)
        {
            build = __instance.GetComponentInParent<Build>();
            Owners[__instance.Pointer] = build;
        }
        if (build == null || !BuildUpgradePlugin.IsTarget(build)) return;
        int level = UpgradeStore.LevelAt(build.Position);
        if (level <= 0) return;
        float factor = LightFactor(level);
        // A factor of 1, or one not above 0, leaves the light unchanged.
        if (factor <= 0f || Mathf.Approximately(factor, 1f)) return;
        Scaled.Clear();
        Scale(__instance.lightRenderer, factor);
        Scale(__instance.smallLightRenderer, factor);
        Scale(__instance.smallMask, factor);
        Scale(__instance.bigMask, factor);
        Scale(__instance.shadowMask, factor);
        Scale(__instance.backgroundMask, factor);
    }

    private static float LightFactor(int level)
    {
        // Parsed again only when the setting's text changes. Unparsable parts are skipped, so
        // "1.5, x, 3" gives 1.5 and 3.
        string text = BuildUpgradePlugin.LightFactors.Value ?? "";
        if (text != _parsedFrom)
        {
            _parsedFrom = text;
            var factors = new List<float>();
            foreach (var part in text.Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    factors.Add(value);
            _factors = factors.ToArray();
        }
        // Levels past the list reuse its last factor: with five factors, level 7 uses the fifth.
        // An empty list means 1.
        return _factors.Length != 0 ? _factors[Mathf.Clamp(level, 1, _factors.Length) - 1] : 1f;
    }

    private static void Scale(Component component, float factor)
    {
        if (component == null) return;
        var transform = component.transform;
        // Scaled is cleared per call, so a transform shared by several of these components is
        // multiplied only once per call.
        if (Scaled.Contains(transform.Pointer)) return;
        Scaled.Add(transform.Pointer);
        transform.localScale *= factor;
    }
}
