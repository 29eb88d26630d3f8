using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace CalbeVik;

/// <summary>
/// Indication dédiée à l'amélioration : une ligne ajoutée à celle du cadre « Construction » du joueur,
/// dans le style du jeu (touche clavier, barre de maintien ; image manette masquée).
/// </summary>
internal static class UpgradePrompt
{
    private static GameObject _row;
    private static TMP_Text _label, _key;
    private static Image _fill, _gamepad;
    private static bool _failed;

    public static bool Ready => _row != null;
    public static string KeyName
    {
        get
        {
            // Falls back to the enum name when no keyboard is present or the lookup throws.
            try { return Keyboard.current[BuildUpgradePlugin.HoldKey.Value].displayName; }
            catch (System.Exception) { return BuildUpgradePlugin.HoldKey.Value.ToString(); }
        }
    }

    private static void Create(BuildInteractionPrompt prompt)
    {
        // Builds on the game's delete row. Without it, _failed stops any retry and OnGUI takes
        // over.
        var source = prompt.deleteRow;
        if (source == null) { _failed = true; return; }
        var row = Object.Instantiate(source.gameObject, source.transform.parent);
        row.name = "SCT Upgrade Row";
        // Placed directly below the row it was cloned from.
        row.transform.SetSiblingIndex(source.transform.GetSiblingIndex() + 1);
        var clone = row.GetComponent<ActionPromptRow>();
        _key = clone.keyboardText;
        _fill = clone.holdFill;
        _gamepad = clone.gamepadImage;
        // Le clone garde son propre texte ; seul le composant de libellé du jeu est retiré.
        _label = clone.label != null ? clone.label.GetComponent<TMP_Text>() : null;
        // With the game's label component and the row script destroyed, only Refresh updates this
        // row's texts.
        if (clone.label != null) Object.Destroy(clone.label);
        Object.Destroy(clone);
        // Without a label or key text the clone is discarded, so Ready stays false and the
        // fallback is used.
        if (_label == null || _key == null) { Object.Destroy(row); _failed = true; return; }
        _row = row;
    }

    /// <summary>M.A.J. de la ligne, appelée en fin d'update du cadre du jeu (rafraîchi à chaque image).</summary>
    public static void Refresh(BuildInteractionPrompt prompt)
    {
        // Creation is tried at most once; after a failure _failed stays set.
        if (_row == null && !_failed)
        {
            try { Create(prompt); }
            catch (System.Exception e)
            {
                _failed = true;
                BuildUpgradePlugin.Logger.LogWarning($"Ligne d'amélioration non ajoutée à l'indication du jeu ({e.Message}) : affichage de secours");
            }
        }
        if (_row == null) return;
        var build = prompt.panel != null && prompt.panel.activeSelf && UpgradeHold.CanInteract()
            ? UpgradeShop.Target() : null;
        _row.SetActive(build != null);
        if (build == null) return;
        _label.text = UpgradeShop.Describe(build, out bool canUpgrade);
        bool maxed = UpgradeShop.Next(build) == null;
        // A dash replaces the key at max level, since holding it does nothing.
        _key.text = maxed ? "—" : KeyName;
        if (_gamepad != null) _gamepad.gameObject.SetActive(false);
        // The bar shows hold progress only when the next tier is affordable, matching when Update
        // accumulates it.
        if (_fill != null) _fill.fillAmount = canUpgrade ? UpgradeHold.Progress : 0f;
    }
}

[HarmonyPatch(typeof(BuildInteractionPrompt), nameof(BuildInteractionPrompt.LateUpdate))]
internal static class UpgradePromptPatch
{
    static void Postfix(BuildInteractionPrompt __instance)
        => SCTCommon.Safe.Run("Indication d'amélioration", () => UpgradePrompt.Refresh(__instance));
}
