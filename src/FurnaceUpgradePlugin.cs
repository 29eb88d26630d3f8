/*
 * Defines the furnace's four upgrade tiers for the shared BuildUpgradePlugin base: each tier has
 * its tint, its ingot costs and its stat values. It also registers a Unity component with IL2CPP
 * and adds it, and that component hands every frame's Update, LateUpdate and OnGUI to UpgradeHold.
 */
using System;
using BepInEx;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CalbeVik;

/// <summary>Mod chargé par BepInEx : amélioration des fours en quatre paliers (Fer, Cuivre, Quartz, Or).</summary>
[BepInPlugin("calbevik.furnaceupgrade", "Furnace Upgrade", "1.0.0")]
public class FurnaceUpgradePlugin : BuildUpgradePlugin
{
    /// <summary>
    /// Each array has one value per tier, in the order of Tiers. The tests show how they apply:
    /// Speed and OutputRate divide the base task time and output interval (4 s at the Iron tier
    /// becomes 3.2 s), Consumption, EnergyReserve and Storage multiply the base values, and
    /// InputSlot is the slot size itself.
    /// </summary>
    internal override BuildUpgradeDefinition CreateDefinition() => new()
    {
        Target = BuildType.Furnace,
        TargetFr = "Four",
        TargetEn = "Furnace",
        Tiers = new[]
        {
            new UpgradeTier("Fer", "Iron", new Color(0.45f, 0.6f, 1f), (ResourceType.IronIngot, 10)),
            new UpgradeTier("Cuivre", "Copper", new Color(0.85f, 0.5f, 0.25f), (ResourceType.CopperIngot, 10), (ResourceType.IronIngot, 5)),
            new UpgradeTier("Quartz", "Quartz", new Color(0.95f, 0.95f, 1f), (ResourceType.RefinedQuartz, 8), (ResourceType.CopperIngot, 5)),
            new UpgradeTier("Or", "Gold", new Color(1f, 0.8f, 0.2f), (ResourceType.GoldIngot, 6), (ResourceType.RefinedQuartz, 4)),
        },
        Speed = new[] { 1.25f, 1.5f, 2f, 2.5f },
        Consumption = new[] { 1.1f, 1.2f, 1.35f, 1.5f },
        EnergyReserve = new[] { 1.5f, 2f, 2.5f, 3f },
        Storage = new[] { 1.5f, 2f, 3f, 4f },
        OutputRate = new[] { 1.25f, 1.5f, 2f, 2.5f },
        InputSlot = new[] { 12, 15, 20, 25 },
    };

    protected override void AddHost()
    {
        // Registration must come before AddComponent, because the stub's AddComponent throws for a
        // type that IL2CPP does not know.
        ClassInjector.RegisterTypeInIl2Cpp<UpgradeHost>();
        AddComponent<UpgradeHost>();
    }
}

/// <summary>Composant Unity qui relaie les mises à jour de chaque image à l'amélioration.</summary>
public class UpgradeHost : MonoBehaviour
{
    public UpgradeHost(IntPtr pointer) : base(pointer) { }

    private void Update() => UpgradeHold.Update();
    private void LateUpdate() => UpgradeHold.LateUpdate();
    private void OnGUI() => UpgradeHold.OnGUI();
}
