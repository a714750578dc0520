/*
 * Loads saved presets, patches the game and attaches the loadout UI to terminals. Awake opens the
 * store under the config folder, logs any load notice, applies all Harmony patches in the assembly
 * and installs the BrutalV1 compatibility hook. Shop patches try attaching after Start and again
 * after TurnOn. Two prefixes skip the controller pointer and gamepad selector updates while a
 * LoadoutDialog is open. OnDestroy removes attached UIs and undoes the patches and the
 * compatibility hook.
 */
namespace TerminalLoadouts;

using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TerminalLoadouts.Core;
using UnityEngine;

[BepInPlugin(Id, "Terminal Loadouts", "1.1.4")]
[BepInDependency(GrenadeLauncherCompatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency(BrutalV1Compatibility.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "local.terminal-loadouts";
    /// <summary>
    /// Set in Awake; null! means other code may use these only after the plugin has loaded.
    /// </summary>
    internal static PresetStore Store = null!;
    internal static ManualLogSource Log = null!;
    private Harmony? harmony;

    private void Awake() {
        Log = Logger;
        Store = new PresetStore(Path.Combine(Paths.ConfigPath, "TerminalLoadouts", "loadouts.json"));
        if (Store.Notice != null) Logger.LogWarning(Store.Notice + " " + Store.ErrorDetail);
        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(Plugin).Assembly);
        BrutalV1Compatibility.Install(harmony);
        Logger.LogInfo("Terminal Loadouts 1.1.4 ready. LOADOUTS appears below ARMS in start-room terminals.");
    }

    private void OnDestroy() {
        foreach (var ui in Resources.FindObjectsOfTypeAll<TerminalUi>()) if (ui) ui.Remove();
        harmony?.UnpatchSelf();
        BrutalV1Compatibility.Restore();
    }

    private static void Attach(ShopZone? shop) {
        // Only shops inside a first-room prefab that have no TerminalMarker are attached. Failures
        // are logged, and the game's own terminal stays usable.
        if (!shop || !shop.GetComponentInParent<FirstRoomPrefab>() || shop.GetComponent<TerminalMarker>()) return;
        try { TerminalUi.Attach(shop); }
        catch (Exception exception) { Log.LogError("Could not attach loadout UI; the vanilla terminal was left available. " + exception); }
    }

    [HarmonyPatch(typeof(ShopZone), "Start")] private static class AttachPatch { private static void Postfix(ShopZone __instance) => Attach(__instance); }
    /// <summary>
    /// A second attempt after TurnOn; the marker check in Attach skips shops that already have a
    /// marker.
    /// </summary>
    [HarmonyPatch(typeof(ShopZone), "TurnOn")] private static class RetryAttachPatch { private static void Postfix(ShopZone __instance) => Attach(__instance); }
    [HarmonyPatch] private static class ModalPointerPatch {
        /// <summary>
        /// Finds ControllerPointer by name in the game assembly. A Prefix that returns false skips
        /// the original Update while a dialog is open.
        /// </summary>
        private static MethodBase? TargetMethod() => AccessTools.Method(typeof(ShopZone).Assembly.GetType("ControllerPointer"), "Update");
        private static bool Prefix() => !LoadoutDialog.IsOpen;
    }
    [HarmonyPatch(typeof(GamepadObjectSelector), "Update")] private static class ModalSelectionPatch {
        private static bool Prefix() => !LoadoutDialog.IsOpen;
    }
}

internal sealed class TerminalMarker : MonoBehaviour { }
