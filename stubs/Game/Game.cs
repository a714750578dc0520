// Stand-in for the game's own types that the plug-in uses: the shop terminal, the player's
// equipment, prefs, input, game states and the pointer helpers. Plain working behaviour only; the
// methods that Harmony patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T> {
    public static T Instance { get; private set; }
    private void Awake() => Instance = (T)this;
}

public static class AssetReferenceExtensions {
    public static GameObject ToAsset(this AssetReference reference) => reference.Asset;
}

public class FirstRoomPrefab : MonoBehaviour { }
public class ShopCategory : MonoBehaviour { }
public class ShopZone : MonoBehaviour {
    public bool forcedOff;
    public bool turnedOn { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() => turnedOn = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void TurnOn() { if (!forcedOff) turnedOn = true; }
}
public class ShopButton : MonoBehaviour {
    public GameObject[] toActivate = Array.Empty<GameObject>(), toDeactivate = Array.Empty<GameObject>();
    public GameObject clickSound, failSound;
    public bool deactivated;
    public event Action PointerClickSuccess;
    /// <summary>The terminal pointer's click: a deactivated button only plays its fail sound.</summary>
    public void OnPointerClick() {
        if (deactivated) return;
        foreach (var panel in toActivate) if (panel) panel.SetActive(true);
        foreach (var panel in toDeactivate) if (panel) panel.SetActive(false);
        PointerClickSuccess?.Invoke();
    }
}
public class ShopButtonListController : MonoBehaviour {
    public int resets { get; private set; }
    public void ResetButtons() => resets++;
}
public class VariationInfo : MonoBehaviour {
    public string weaponName;
    public Image icon;
    public int equipped { get; private set; }
    public void UpdateMoney() => equipped = GunSetter.Equipped(Array.IndexOf(GunSetter.Keys, weaponName));
}
public class WeaponOrderController : MonoBehaviour {
    public int resets { get; private set; }
    public void ResetValues() => resets++;
}
public class WeaponDescriptor : UnityEngine.Object { public Sprite icon; }
public class WeaponIcon : MonoBehaviour { public WeaponDescriptor weaponDescriptor; }
public class ForcedLoadout { }

public class PrefsManager : MonoSingleton<PrefsManager> {
    public readonly SortedDictionary<string, object> values = new();
    public int GetInt(string key, int fallback = 0) => values.TryGetValue(key, out var value) && value is int number ? number : fallback;
    public string GetString(string key, string fallback = null) => values.TryGetValue(key, out var value) && value is string text ? text : fallback;
    public bool HasKey(string key) => values.ContainsKey(key);
    public void SetInt(string key, int value) => values[key] = value;
    public void SetString(string key, string value) => values[key] = value;
    public void DeleteKey(string key) => values.Remove(key);
}

public static class GameProgressSaver {
    static readonly Dictionary<string, int> gear = new();
    public static int CheckGear(string gear) => GameProgressSaver.gear.GetValueOrDefault(gear);
    public static void SetGear(string gear, int value) => GameProgressSaver.gear[gear] = value;
}

/// <summary>Builds the player's weapons from the prefs: "weapon.KEY" 0 off, 1 on, 2 alternate; "weapon.TYPE.order" the cycle order.</summary>
public class GunSetter : MonoSingleton<GunSetter> {
    public static readonly string[] Keys = { "rev0", "rev2", "rev1", "sho0", "sho1", "sho2", "nai0", "nai1", "nai2", "rai0", "rai1", "rai2", "rock0", "rock1", "rock2", "arm0", "arm1", "arm2", "arm3" };
    public static readonly string[] Types = { "rev", "sho", "nai", "rai", "rock" };
    public AssetReference[] revolverPierce = new AssetReference[2], revolverTwirl = new AssetReference[2], revolverRicochet = new AssetReference[2],
        shotgunGrenade = new AssetReference[2], shotgunPump = new AssetReference[2], shotgunRed = new AssetReference[2],
        nailMagnet = new AssetReference[2], nailOverheat = new AssetReference[2], nailRed = new AssetReference[2],
        railCannon = new AssetReference[2], railHarpoon = new AssetReference[2], railMalicious = new AssetReference[2],
        rocketBlue = new AssetReference[2], rocketGreen = new AssetReference[2], rocketRed = new AssetReference[2];
    public ForcedLoadout forcedLoadout;
    public AssetReference[][] References => new[] { revolverPierce, revolverTwirl, revolverRicochet, shotgunGrenade, shotgunPump, shotgunRed, nailMagnet, nailOverheat, nailRed, railCannon, railHarpoon, railMalicious, rocketBlue, rocketGreen, rocketRed };
    /// <summary>The value in use for an equipment index: its pref (rev0 and arm0 on by default), 0 while its gear is locked.</summary>
    public static int Equipped(int index) =>
        GameProgressSaver.CheckGear(Keys[index]) == 0 ? 0 : MonoSingleton<PrefsManager>.Instance.GetInt("weapon." + Keys[index], index is 0 or 15 ? 1 : 0);
    public void ResetWeapons(bool firstTime) {
        var guns = MonoSingleton<GunControl>.Instance;
        foreach (var weapon in guns.slots.SelectMany(s => s)) Destroy(weapon);
        for (int type = 0; type < Types.Length; type++) {
            guns.slots[type].Clear();
            foreach (char position in MonoSingleton<PrefsManager>.Instance.GetString("weapon." + Types[type] + ".order", "012")) {
                int index = type * 3 + position - '0', value = Equipped(index);
                if (value < 1 || value > References[index].Length) continue;
                var weapon = new GameObject(References[index][value - 1].ToAsset().name);
                weapon.SetActive(false);
                weapon.transform.SetParent(guns.transform);
                guns.slots[type].Add(weapon);
            }
        }
    }
}

public class FistControl : MonoSingleton<FistControl> {
    public ForcedLoadout forcedLoadout;
    public string[] arms = Array.Empty<string>();
    public void ResetFists() => arms = Enumerable.Range(15, 4).Where(index => GunSetter.Equipped(index) > 0).Select(index => GunSetter.Keys[index]).ToArray();
}

public class GunControl : MonoSingleton<GunControl> {
    public List<List<GameObject>> slots = Enumerable.Range(0, 5).Select(_ => new List<GameObject>()).ToList();
    public GameObject currentWeapon;
    public int currentSlotIndex, currentVariationIndex;
    public bool activated = true, noWeapons;
    /// <summary>Takes a one-based slot and a variation within it.</summary>
    public void SwitchWeapon(int targetSlotIndex, int targetVariationIndex, bool useRetainedVariation, bool cycleSlot, bool cycleVariation) {
        if (currentWeapon) currentWeapon.SetActive(false);
        currentWeapon = slots[targetSlotIndex - 1][targetVariationIndex];
        currentSlotIndex = targetSlotIndex;
        currentVariationIndex = targetVariationIndex;
        noWeapons = false;
        activated = true;
        currentWeapon.SetActive(true);
    }
    public void NoWeapon() { if (currentWeapon) currentWeapon.SetActive(false); activated = false; }
}

public class ColorBlindSettings : MonoSingleton<ColorBlindSettings> { public Color[] variationColors; }
public class OptionsManager : MonoSingleton<OptionsManager> { public bool paused; }

public class PlayerInput { public InputActions Actions { get; } = new(); }
public class InputActions { public InputActionAsset asset; }
public class InputManager : MonoSingleton<InputManager> { public PlayerInput InputSource; }

public enum LockMode { None, Lock, Unlock }
public class GameState {
    public GameState(string key, GameObject trackedObject) { this.key = key; this.trackedObject = trackedObject; }
    public string key;
    public GameObject trackedObject;
    public LockMode playerInputLock, cameraInputLock, cursorLock;
    public int priority;
}
public class GameStateManager : MonoSingleton<GameStateManager> {
    public readonly List<GameState> states = new();
    public void RegisterState(GameState state) => states.Add(state);
    public void PopState(string key) => states.RemoveAll(state => state.key == key);
}

public class NewMovement : MonoSingleton<NewMovement> {
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() => frames++;
    public int frames { get; private set; }
}
public class GamepadObjectSelector : MonoBehaviour {
    public int updates { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() => updates++;
}
public class ControllerPointer : MonoBehaviour {
    public int updates { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() => updates++;
}
