// Stand-ins for the two plug-ins that the plug-in works with, under the ids it looks up, and the one
// HarmonyX member that Lib.Harmony lacks.
using BepInEx;
using HarmonyLib;

namespace HarmonyLib {
public static class HarmonyExtensions {
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
}

/// <summary>Grenade Launcher: three grenade modes for the rocket launcher's variants.</summary>
[BepInPlugin(Id, "Grenade Launcher", "2.0.2")]
public sealed class GrenadeLauncherPlugin : BaseUnityPlugin {
    public const string Id = "modder.ultrakill.grenadelauncher";
    readonly bool[] modes = new bool[3];
    public bool IsGrenadeModeEnabled(int mode) => modes[mode];
    public void SetGrenadeModeEnabled(int mode, bool enabled) => modes[mode] = enabled;
    private void Awake() => Logger.LogInfo("Grenade Launcher 2.0.2 loaded.");
}

/// <summary>BrutalV1: extra movement after every NewMovement.Update, counted in Moves.</summary>
[BepInPlugin(Id, "BrutalV1", "1.0.0")]
public sealed class BrutalV1Plugin : BaseUnityPlugin {
    public const string Id = "com.modder.brutalv1";
    private void Awake() {
        new Harmony(Id).Patch(AccessTools.DeclaredMethod(typeof(NewMovement), "Update"), postfix: new HarmonyMethod(typeof(NewMovementUpdatePatch), nameof(NewMovementUpdatePatch.Postfix)));
        Logger.LogInfo("BrutalV1 movement patch applied.");
    }
}

public static class NewMovementUpdatePatch {
    public static int Moves;
    public static void Postfix(NewMovement __instance) => Moves++;
}
