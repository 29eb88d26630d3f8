/*
 * Turns holding the configured key while standing on a target building into a single upgrade.
 * Update adds to Progress each frame, but only while interaction is allowed, a target exists and
 * the next tier is affordable. At 1 it calls UpgradeShop.TryUpgrade, then waits for the key to be
 * released. Progress is shared with the on-screen hints. OnGUI draws a fallback text line only
 * while the game's own prompt row is not ready.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using UnityEngine;

namespace CalbeVik;

/// <summary>Maintien de la touche devant un bâtiment ciblé : amélioration à l'expiration.</summary>
internal static class UpgradeHold
{
    /// <summary>
    /// Hold fraction from 0 to 1, read by both prompts to fill the bar or show a percentage.
    /// </summary>
    internal static float Progress;
    private static bool _waitRelease;
    private static GUIStyle _style;

    internal static bool CanInteract()
    {
        var game = Game.Instance;
        return BuildUpgradePlugin.Active
            && game != null && !game.paused && !game._runEnded && !game.IsUIOpen() && !game.HideGameplayUI
            && BuildManager.Instance != null
            && BuildManager.Instance.currentBuildPrefab == BuildType.None;
    }

    public static void Update()
    {
        var keyboard = Keyboard.current;
        var build = CanInteract() ? UpgradeShop.Target() : null;
        bool pressed = keyboard != null && keyboard[BuildUpgradePlugin.HoldKey.Value].isPressed;
        // Releasing the key or leaving the building resets both the progress and the release
        // latch.
        if (build == null || !pressed)
        {
            Progress = 0f;
            _waitRelease = false;
            return;
        }
        if (_waitRelease) return; // amélioration faite ; la touche doit d'abord être relâchée
        var tier = UpgradeShop.Next(build);
        if (tier == null || UpgradeShop.Missing(tier).Count > 0) { Progress = 0f; return; }
        // The duration is floored at 0.1 s so a zero setting cannot divide by zero. At 0.6 s and
        // 60 fps, each frame adds about 0.028.
        Progress += Time.deltaTime / Mathf.Max(0.1f, BuildUpgradePlugin.HoldSeconds.Value);
        if (Progress < 1f) return;
        Progress = 0f;
        _waitRelease = true;
        SCTCommon.Safe.Run("Amélioration du bâtiment", () => UpgradeShop.TryUpgrade(build));
    }

    /// <summary>Entretien de la lueur des paliers en fin d'image.</summary>
    public static void LateUpdate()
        => SCTCommon.Safe.Run("Lueur des paliers", UpgradeGlow.Maintain);

    /// <summary>Ligne d'indication de secours, en bas de l'écran.</summary>
    public static void OnGUI()
    {
        if (UpgradePrompt.Ready || !CanInteract()) return;
        var build = UpgradeShop.Target();
        if (build == null) return;
        _style ??= SCTCommon.SctGui.BoxStyle(14, TextAnchor.MiddleCenter);
        string text = $"[{UpgradePrompt.KeyName}] {UpgradeShop.Describe(build, out _)}"
            + (Progress > 0f ? $"  {Mathf.RoundToInt(Progress * 100f)} %" : "");
        GUI.Box(new Rect((Screen.width - 460) / 2f, Screen.height - 120, 460f, 30f), text, _style);
    }
}
