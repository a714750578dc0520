/*
 * Adapts the loadout core to the running game and to two optional plugins. BrutalV1Compatibility
 * swaps another plugin's movement postfix for a wrapper that skips it while a loadout dialog is
 * open. EquipmentIcons resolves and caches a sprite and tint per catalog entry. GameEquipment
 * implements IEquipmentRuntime over the game's singletons and hands grenade-mode work to
 * GrenadeLauncherCompatibility, which reaches that plugin by reflection. RememberSelection must
 * run before RestoreSelection, which reads only the fields it writes.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TerminalLoadouts.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace TerminalLoadouts;

internal static class BrutalV1Compatibility {
    internal const string PluginId = "com.modder.brutalv1";
    private static Action<NewMovement> original;
    private static MethodInfo update;
    private static HarmonyMethod originalPatch;
    private static string owner;
    internal static void Install(Harmony harmony) {
        // Does nothing when the plugin is absent; every failure is logged rather than thrown, and
        // failures before Unpatch leave the original postfix attached.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info)) return;
        try {
            Type type = info.Instance.GetType().Assembly.GetType("NewMovementUpdatePatch");
            MethodInfo method = type == null ? null : AccessTools.DeclaredMethod(type, "Postfix", new[] { typeof(NewMovement) });
            if (method == null || !method.IsStatic || method.ReturnType != typeof(void))
                throw new InvalidOperationException("Unsupported BrutalV1 movement patch signature.");
            update = AccessTools.DeclaredMethod(typeof(NewMovement), "Update");
            // SingleOrDefault throws if the same method is registered more than once, so only an
            // unambiguous single registration is replaced.
            Patch callback = Harmony.GetPatchInfo(update)?.Postfixes.SingleOrDefault(p => p.PatchMethod == method);
            if (callback == null) throw new InvalidOperationException("BrutalV1 movement callback is not registered.");
            // The delegate is built before unpatching so the wrapper can still call the original
            // body directly.
            original = (Action<NewMovement>)Delegate.CreateDelegate(typeof(Action<NewMovement>), method);
            originalPatch = new HarmonyMethod(method) {
                priority = callback.priority,
                before = callback.before,
                after = callback.after
            };
            owner = callback.owner;
            // Removing by patch method detaches the postfix whichever Harmony instance registered
            // it; the wrapper reuses its priority, before and after so ordering against other
            // postfixes is kept.
            harmony.Unpatch(update, method);
            try {
                harmony.Patch(update, postfix: new HarmonyMethod(typeof(BrutalV1Compatibility), nameof(MovementPostfix)) {
                    priority = callback.priority,
                    before = callback.before,
                    after = callback.after
                });
            } catch {
                // Reattaches the original before rethrowing, so a failed replacement never leaves
                // the movement callback missing.
                Restore();
                throw;
            }
            Plugin.Log.LogInfo("BrutalV1 movement guard enabled for loadout dialogs.");
        } catch (Exception e) {
            Plugin.Log.LogError("Could not guard BrutalV1 during loadout dialogs: " + e);
        }
    }
    /// <summary>
    /// Harmony binds __instance by name; while LoadoutDialog.IsOpen the original postfix is skipped
    /// for that frame.
    /// </summary>
    private static void MovementPostfix(NewMovement __instance) {
        if (!LoadoutDialog.IsOpen) original?.Invoke(__instance);
    }
    /// <summary>
    /// Re-registers under the recorded owner ID so owner-based unpatching still finds it; clearing
    /// originalPatch makes a second call a no-op.
    /// </summary>
    internal static void Restore() {
        if (originalPatch == null) return;
        new Harmony(owner).Patch(update, postfix: originalPatch);
        originalPatch = null;
    }
}

internal sealed class EquipmentIcons {
    private readonly ShopZone shop; private readonly Dictionary<int, Sprite> sprites = new(); private readonly HashSet<int> warned = new();
    internal EquipmentIcons(ShopZone shop) { this.shop = shop; }
    internal Sprite Get(int index, int selection) {
        // Example: index 4, selection 2 gives key 14. The `&& cached` test rejects sprites Unity
        // has since destroyed, so they are reloaded.
        int key = index * 3 + selection; if (sprites.TryGetValue(key, out var cached) && cached) return cached;
        try {
            Sprite icon = null;
            // Indexes below 15 come from the GunSetter table, whose 15 entries are each an array
            // of asset references addressed by selection.
            if (index < 15) {
                GunSetter setter = MonoSingleton<GunSetter>.Instance; if (!setter) return null;
                AssetReference[] refs = new[] { setter.revolverPierce, setter.revolverTwirl, setter.revolverRicochet, setter.shotgunGrenade, setter.shotgunPump, setter.shotgunRed, setter.nailMagnet, setter.nailOverheat, setter.nailRed, setter.railCannon, setter.railHarpoon, setter.railMalicious, setter.rocketBlue, setter.rocketGreen, setter.rocketRed }[index];
                // Selection is one-based here: 0, or a value past the array, yields a null icon.
                int variant = selection - 1; if (refs != null && variant >= 0 && variant < refs.Length) { GameObject asset = refs[variant].ToAsset(); WeaponIcon weapon = asset ? asset.GetComponent<WeaponIcon>() : null; if (weapon && weapon.weaponDescriptor) icon = weapon.weaponDescriptor.icon; }
            } else {
                // Other entries are matched by Catalog.Keys[index] against shop variations,
                // inactive ones included.
                VariationInfo item = shop.GetComponentsInChildren<VariationInfo>(true).FirstOrDefault(item => item.weaponName == Catalog.Keys[index]);
                if (item && item.icon) icon = item.icon.sprite;
            }
            // Only found sprites are cached, so a miss is retried on the next call; the catch logs
            // once per key via warned.
            if (icon) sprites[key] = icon;
            return icon;
        } catch (Exception e) { if (warned.Add(key)) Plugin.Log.LogWarning("Icon unavailable for " + Catalog.Keys[index] + ": " + e.Message); return null; }
    }
    internal static Color ColorFor(int index) {
        // Example: index 7 gives 7 % 3 = 1; index 16 gives 1 before the override below.
        int tier = index < 15 ? index % 3 : index - 15;
        // Indexes 1 and 2, and 16 and 17, swap tiers 1 and 2.
        if (index == 1) tier = 2; else if (index == 2) tier = 1;
        else if (index == 16) tier = 2; else if (index == 17) tier = 1;
        ColorBlindSettings settings = MonoSingleton<ColorBlindSettings>.Instance;
        // Falls back to white when the settings singleton or a colour for that tier is missing.
        return !settings || settings.variationColors == null || tier >= settings.variationColors.Length ? Color.white : settings.variationColors[tier];
    }
}

internal sealed class GameEquipment : IEquipmentRuntime {
    private readonly PrefsManager prefs; private readonly GunSetter setter; private readonly FistControl fists; private readonly GunControl guns;
    private string selectedName; private int selectedSlot; private bool wasActivated;
    private readonly GrenadeLauncherCompatibility grenades;
    /// <summary>
    /// Throws until all four singletons exist and there are at least five weapon slots; building
    /// GrenadeLauncherCompatibility can also throw.
    /// </summary>
    public GameEquipment() { prefs = MonoSingleton<PrefsManager>.Instance; setter = MonoSingleton<GunSetter>.Instance; fists = MonoSingleton<FistControl>.Instance; guns = MonoSingleton<GunControl>.Instance; if (!prefs || !setter || !fists || !guns || guns.slots.Count < 5) throw new InvalidOperationException("Player equipment is not ready yet."); grenades = new GrenadeLauncherCompatibility(); }
    public int GetInt(string key, int fallback) => prefs.GetInt(key, fallback);
    public string GetString(string key, string fallback) => prefs.GetString(key, fallback);
    public bool HasKey(string key) => prefs.HasKey(key);
    public void SetInt(string key, int value) => prefs.SetInt(key, value);
    public void SetString(string key, string value) => prefs.SetString(key, value);
    public void DeleteKey(string key) => prefs.DeleteKey(key);
    public int Gear(string id) => GameProgressSaver.CheckGear(id);
    /// <summary>
    /// Any forced loadout on guns or fists counts as restricted.
    /// </summary>
    public bool Restricted => setter.forcedLoadout != null || fists.forcedLoadout != null;
    public bool[] CaptureGrenadeModes() => grenades.Capture();
    public void SetGrenadeModes(bool[] modes) => grenades.Apply(modes);
    /// <summary>
    /// Stores the slot zero-based so it can index guns.slots directly.
    /// </summary>
    public void RememberSelection() { selectedName = guns.currentWeapon ? guns.currentWeapon.name : null; selectedSlot = guns.currentSlotIndex - 1; wasActivated = guns.activated; }
    public void ResetWeapons() => setter.ResetWeapons(false);
    public void ResetFists() => fists.ResetFists();
    public void RestoreSelection() {
        // Tries the remembered weapon name first, then the first live weapon in the remembered
        // slot, then any live weapon.
        GameObject target = guns.slots.SelectMany(s => s).FirstOrDefault(w => w && w.name == selectedName);
        if (!target && selectedSlot >= 0 && selectedSlot < guns.slots.Count) target = guns.slots[selectedSlot].FirstOrDefault(w => w);
        if (!target) target = guns.slots.SelectMany(s => s).FirstOrDefault(w => w);
        if (guns.currentWeapon) guns.currentWeapon.SetActive(false); guns.currentWeapon = null;
        // Every weapon is deactivated so only the chosen target ends up active.
        foreach (GameObject w in guns.slots.SelectMany(s => s)) if (w) w.SetActive(false);
        // SwitchWeapon takes a one-based slot, hence slot + 1; with no target at all, the state is
        // set to slot 1, variation 0 and noWeapons.
        if (target) { int slot = guns.slots.FindIndex(s => s.Contains(target)); guns.SwitchWeapon(slot + 1, guns.slots[slot].IndexOf(target), false, false, false); if (!wasActivated) guns.NoWeapon(); }
        else { guns.currentSlotIndex = 1; guns.currentVariationIndex = 0; guns.noWeapons = true; }
        // Restores the activated flag last, after SwitchWeapon and NoWeapon have run.
        guns.activated = wasActivated;
    }
}

internal sealed class GrenadeLauncherCompatibility {
    internal const string PluginId = "modder.ultrakill.grenadelauncher";
    private readonly BaseUnityPlugin instance; private readonly MethodInfo get, set;
    /// <summary>
    /// Counts the plugin as loaded only when its instance exists and is active and enabled.
    /// </summary>
    internal static bool IsLoaded => Chainloader.PluginInfos.TryGetValue(PluginId, out var info) && info.Instance && info.Instance.isActiveAndEnabled;
    internal GrenadeLauncherCompatibility() {
        // An absent or disabled plugin leaves instance null, so Capture returns null and Apply
        // throws.
        if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info) || !info.Instance || !info.Instance.isActiveAndEnabled) return;
        instance = info.Instance; Type type = instance.GetType();
        get = type.GetMethod("IsGrenadeModeEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
        set = type.GetMethod("SetGrenadeModeEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int), typeof(bool) }, null);
        // Both methods must match the expected signatures exactly before any call is attempted.
        if (get == null || get.ReturnType != typeof(bool) || set == null || set.ReturnType != typeof(void)) throw new InvalidOperationException("This Grenade Launcher version is unsupported. Loadouts were not changed; compatibility was verified with 2.0.2.");
    }
    /// <summary>
    /// Reads all three modes, indexes 0 to 2, through the plugin's getter.
    /// </summary>
    internal bool[] Capture() { if (!instance) return null; bool[] result = new bool[3]; for (int i = 0; i < result.Length; i++) result[i] = (bool)Invoke(get, i); return result; }
    /// <summary>
    /// After setting, every mode is read back, so a value the plugin silently rejected still raises
    /// an error.
    /// </summary>
    internal void Apply(bool[] modes) { if (!instance) throw new InvalidOperationException("Grenade Launcher is no longer available."); if (modes == null || modes.Length != 3) throw new ArgumentException("Expected three grenade modes."); for (int i = 0; i < modes.Length; i++) Invoke(set, i, modes[i]); for (int i = 0; i < modes.Length; i++) if ((bool)Invoke(get, i) != modes[i]) throw new InvalidOperationException("Grenade Launcher did not accept the saved selection."); }
    /// <summary>
    /// Unwraps reflection's TargetInvocationException so callers see the plugin's own message.
    /// </summary>
    private object Invoke(MethodInfo method, params object[] args) { try { return method.Invoke(instance, args); } catch (TargetInvocationException e) { throw new InvalidOperationException("Grenade Launcher selection failed: " + (e.InnerException ?? e).Message, e.InnerException ?? e); } }
}
