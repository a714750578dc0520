// The stand-in game: builds the start room as the game does, has the stand-in loader load the
// plug-in, and runs the commands that a player types. The start program and the tests share it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public sealed class StandInGame : IDisposable {
    public const string Commands = "show, click TEXT, type TEXT, enter, escape, east, pause, resume, pref KEY VALUE, prefs, gear KEY 0|1, forced on|off, quit";
    static readonly string[] Categories = { "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET LAUNCHER", "ARMS" };
    public ShopZone Shop { get; private set; }
    public EventSystem Events { get; private set; }
    public bool Running { get; private set; } = true;

    /// <summary>
    /// Loads the plug-in's classes and the given stand-in plug-ins, builds the start room, then runs
    /// the first frame (ShopZone.Start) and turns the terminal on.
    /// </summary>
    public static StandInGame Start(string configPath, params Type[] plugins) {
        Paths.ConfigPath = configPath;
        Chainloader.Load(typeof(TerminalLoadouts.Plugin).Assembly.GetTypes().Concat(plugins));
        var game = new StandInGame();
        game.Build();
        Engine.RunFrame();
        game.Shop.TurnOn();
        game.Frames(2);
        return game;
    }

    void Build() {
        var room = new GameObject("FirstRoom");
        room.AddComponent<FirstRoomPrefab>();
        Shop = BuildTerminal(room.transform);
        foreach (var key in GunSetter.Keys) GameProgressSaver.SetGear(key, 1);
        var managers = new GameObject("Managers");
        var prefs = managers.AddComponent<PrefsManager>();
        foreach (var key in new[] { "rev0", "rev1", "sho0", "nai0", "rai0", "rock0", "rock1", "arm0", "arm1" }) prefs.SetInt("weapon." + key, 1);
        var setter = managers.AddComponent<GunSetter>();
        var prefabs = new GameObject("Weapon Prefabs");
        prefabs.SetActive(false);
        for (int index = 0; index < 15; index++)
            for (int variant = 0; variant < 2; variant++) {
                var name = GunSetter.Keys[index] + (variant == 1 ? " alt" : "");
                var prefab = new GameObject(name);
                prefab.transform.SetParent(prefabs.transform);
                prefab.AddComponent<WeaponIcon>().weaponDescriptor = new WeaponDescriptor { icon = new Sprite { name = name } };
                setter.References[index][variant] = new AssetReference(prefab);
            }
        managers.AddComponent<ColorBlindSettings>().variationColors = new[] { new Color(.2f, .55f, 1), new Color(.25f, .9f, .3f), new Color(1, .2f, .2f), new Color(1, .85f, .2f) };
        managers.AddComponent<InputManager>().InputSource = new PlayerInput();
        var actions = new[] { "Move", "Look", "Jump", "Dodge", "Fire1", "Fire2", "Hook" }.Select(name => new InputAction(name)).ToArray();
        foreach (var action in actions.Take(6)) action.Enable();
        InputManager.Instance.InputSource.Actions.asset = new InputActionAsset(actions);
        managers.AddComponent<OptionsManager>();
        managers.AddComponent<GameStateManager>();
        var player = new GameObject("Player");
        player.AddComponent<NewMovement>();
        var fists = player.AddComponent<FistControl>();
        var guns = player.AddComponent<GunControl>();
        setter.ResetWeapons(true);
        fists.ResetFists();
        guns.SwitchWeapon(1, 0, false, false, false);
        Events = new GameObject("EventSystem").AddComponent<EventSystem>();
        EventSystem.current = Events;
        new GameObject("Pointer").AddComponent<ControllerPointer>();
        new GameObject("Gamepad Selector").AddComponent<GamepadObjectSelector>();
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>
    /// A shop terminal: its Weapons panel holds the category list (ARMS last) three levels above
    /// each category button, and one panel per category that its button shows.
    /// </summary>
    public static ShopZone BuildTerminal(Transform parent) {
        var shop = Make("Shop", parent).AddComponent<ShopZone>();
        var weapons = Make("Weapons", Make("Canvas", shop.transform).transform);
        var list = Make("Buttons", Make("Menu", weapons.transform).transform).AddComponent<ShopButtonListController>();
        var panels = Categories.Select(category => Make(category + " PANEL", weapons.transform)).ToArray();
        var buttons = new List<ShopButton>();
        for (int i = 0; i < Categories.Length; i++) {
            var button = Make(i == 5 ? "ArmButton" : Categories[i] + " Button", list.transform);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(0, -35 * i);
            button.AddComponent<ShopCategory>();
            Make("Text", button.transform).AddComponent<TextMeshProUGUI>().text = Categories[i];
            var shopButton = button.AddComponent<ShopButton>();
            shopButton.toActivate = new[] { panels[i] };
            shopButton.toDeactivate = panels.Where((_, other) => other != i).ToArray();
            buttons.Add(shopButton);
            panels[i].SetActive(i == 0);
        }
        for (int index = 0; index < GunSetter.Keys.Length; index++) {
            var info = Make(GunSetter.Keys[index], panels[index < 15 ? index / 3 : 5].transform).AddComponent<VariationInfo>();
            info.weaponName = GunSetter.Keys[index];
            info.icon = Make("Icon", info.transform).AddComponent<Image>();
            info.icon.sprite = new Sprite { name = GunSetter.Keys[index] };
        }
        for (int type = 0; type < 5; type++) Make("Order", panels[type].transform).AddComponent<WeaponOrderController>();
        return shop;
    }

    static GameObject Make(string name, Transform parent) {
        var made = new GameObject(name, typeof(RectTransform));
        made.transform.SetParent(parent, false);
        return made;
    }

    public void Frames(int count) { for (int i = 0; i < count; i++) Engine.RunFrame(); }

    /// <summary>Runs one typed command, then a few frames; returns what it prints.</summary>
    public string Run(string line) {
        var words = line.Trim().Split(' ', 2);
        var argument = words.Length > 1 ? words[1] : "";
        var prefs = PrefsManager.Instance;
        string output = "";
        switch (words[0]) {
            case "show": output = Show(); break;
            case "click": output = Click(argument); break;
            case "type":
                // The whole argument is set in one assignment, so onValueChanged fires at most
                // once, whereas typing into a TMP_InputField raises it per character; because the
                // line is trimmed before the split, a "type" followed only by spaces sets an empty
                // string.
                var field = Selected()?.GetComponent<TMP_InputField>();
                if (field) field.text = argument; else output = "No input field is selected.";
                break;
            case "enter": Enter(); break;
            // Press makes the key read as down only in the next frame, the first of the four that
            // Run then steps, while in the Input System a held key stays down until it is
            // released.
            case "escape": Keyboard.current.escapeKey.Press(); break;
            case "east": Gamepad.current.buttonEast.Press(); break;
            case "pause": OptionsManager.Instance.paused = true; break;
            case "resume": OptionsManager.Instance.paused = false; break;
            case "pref":
                var pair = argument.Split(' ', 2);
                // Order prefs are strings of variant positions; every other pref is a number.
                if (pair[0].EndsWith(".order")) prefs.SetString(pair[0], pair[1]); else prefs.SetInt(pair[0], int.Parse(pair[1]));
                break;
            case "prefs": output = string.Join("\n", prefs.values.Select(p => p.Key + " = " + p.Value)); break;
            case "gear": var gear = argument.Split(' '); GameProgressSaver.SetGear(gear[0], int.Parse(gear[1])); break;
            case "forced": GunSetter.Instance.forcedLoadout = FistControl.Instance.forcedLoadout = argument == "on" ? new ForcedLoadout() : null; break;
            case "quit": Dispose(); return "";
            default: return "Commands: " + Commands;
        }
        Frames(4);
        return output;
    }

    /// <summary>The terminal first, then any overlay canvas such as a dialog.</summary>
    IEnumerable<GameObject> Screens() => Resources.FindObjectsOfTypeAll<Canvas>()
        .Where(c => c.gameObject.activeInHierarchy && !c.transform.IsChildOf(Shop.transform)).Select(c => c.gameObject).Prepend(Shop.gameObject);

    static GameObject Selected() => EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;

    /// <summary>Clicks the active button or input field named TEXT or labelled with it, preferring an exact match and an open dialog.</summary>
    string Click(string text) {
        var targets = Screens().Reverse().SelectMany(root => root.GetComponentsInChildren<Transform>()).Select(t => t.gameObject)
            .Where(g => g.GetComponent<Selectable>() || g.GetComponent<ShopButton>()).ToList();
        bool Has(GameObject g, Func<string, bool> match) => match(g.name) || match(g.GetComponentInChildren<TMP_Text>()?.text ?? "");
        var target = targets.FirstOrDefault(g => Has(g, s => s.Equals(text, StringComparison.OrdinalIgnoreCase)))
            ?? targets.FirstOrDefault(g => Has(g, s => s.Contains(text, StringComparison.OrdinalIgnoreCase)));
        if (!target) return "Nothing to click: " + text;
        var field = target.GetComponent<TMP_InputField>();
        if (field) { field.Select(); field.ActivateInputField(); return ""; }
        // The mouse button stays down for the next frame, as a real click's release comes later.
        Mouse.current.leftButton.Press();
        var button = target.GetComponent<Button>();
        // onClick is invoked directly, not through the pointer down, up and click events that a
        // Unity EventSystem raises after a raycast, so an overlapping object cannot block the
        // click, and OnPointerClick gets no event data.
        if (button && button.interactable) button.onClick.Invoke();
        var shopButton = target.GetComponent<ShopButton>();
        if (shopButton) shopButton.OnPointerClick();
        return "";
    }

    void Enter() {
        var selected = Selected();
        if (!selected) return;
        var field = selected.GetComponent<TMP_InputField>();
        var button = selected.GetComponent<Button>();
        // Enter raises onSubmit or onClick itself; in Unity a TMP_InputField raises onSubmit on
        // its own when Enter is typed, and a selected Button receives the submit key through the
        // EventSystem's submit event.
        if (field) field.onSubmit.Invoke(field.text);
        else if (button && button.interactable) button.onClick.Invoke();
    }

    /// <summary>The active screen as text, then the game state that the plug-in touches.</summary>
    public string Show() {
        var text = new StringBuilder();
        foreach (var root in Screens()) Render(root.transform, 0, text);
        var actions = InputManager.Instance.InputSource.Actions.asset.ToList();
        text.AppendLine($"cursor: {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}");
        text.AppendLine($"gameplay actions enabled: {actions.Count(a => a.enabled)} of {actions.Count}");
        text.AppendLine($"game event system: {(Events.enabled ? "enabled" : "disabled")}{(EventSystem.current == Events ? ", current" : "")}");
        text.AppendLine("game states: " + string.Join(", ", GameStateManager.Instance.states.Select(s => s.key)));
        var guns = GunControl.Instance;
        text.AppendLine($"weapon: {(guns.currentWeapon ? guns.currentWeapon.name : "none")} (slot {guns.currentSlotIndex}){(guns.activated ? "" : ", holstered")}; arms: {string.Join(" ", FistControl.Instance.arms)}");
        if (Chainloader.PluginInfos.TryGetValue(GrenadeLauncherPlugin.Id, out var launcher) && launcher.Instance is GrenadeLauncherPlugin modes)
            text.AppendLine("grenade modes: " + string.Join(" ", Enumerable.Range(0, 3).Select(i => modes.IsGrenadeModeEnabled(i) ? "on" : "off")));
        var pointer = Resources.FindObjectsOfTypeAll<ControllerPointer>().First();
        var selector = Resources.FindObjectsOfTypeAll<GamepadObjectSelector>().First();
        text.Append($"updates: pointer {pointer.updates}, gamepad selector {selector.updates}, BrutalV1 movement {NewMovementUpdatePatch.Moves}");
        return text.ToString();
    }

    static void Render(Transform transform, int depth, StringBuilder text) {
        var g = transform.gameObject;
        if (!g.activeSelf) return;
        var selectable = g.GetComponent<Selectable>();
        var shopButton = g.GetComponent<ShopButton>();
        var field = g.GetComponent<TMP_InputField>();
        var label = g.GetComponent<TMP_Text>();
        var image = g.GetComponent<Image>();
        string line = null;
        if (field) line = $"<{g.name}: {field.text}>";
        else if (selectable is Button || shopButton) {
            var caption = g.GetComponentInChildren<TMP_Text>()?.text ?? "";
            bool off = selectable ? !selectable.interactable : shopButton.deactivated;
            // Slot rows carry their slot colour in the outline; palette buttons in their own colour.
            var outline = g.GetComponent<Outline>();
            var color = caption == "" ? " #" + ColorUtility.ToHtmlStringRGB(selectable.colors.normalColor) : g.name == "Slot" && outline ? " #" + ColorUtility.ToHtmlStringRGB(outline.effectColor) : "";
            line = $"[{caption}]{color}{(off ? " (off)" : "")}";
        }
        else if (selectable is Slider slider) line = $"<{g.name}: {slider.value}>";
        else if (label && label.text != "") line = label.text;
        else if (image && (image.sprite || g.name == "Preview")) line = $"{{{(image.sprite ? image.sprite.name : g.name)}}} #{ColorUtility.ToHtmlStringRGB(image.color)}";
        if (line != null) text.AppendLine(new string(' ', depth * 2) + line);
        if (field || selectable is Button || shopButton) return;
        for (int i = 0; i < transform.childCount; i++) Render(transform.GetChild(i), depth + (line != null ? 1 : 0), text);
    }

    /// <summary>Destroys the loader object and with it every plug-in, as the loader does at exit.</summary>
    public void Unload() => UnityEngine.Object.Destroy(Chainloader.ManagerObject);

    /// <summary>Unloads, then clears the scene and every Harmony patch so the next start is clean.</summary>
    public void Dispose() {
        Unload();
        foreach (var root in Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent is null)) UnityEngine.Object.Destroy(root.gameObject);
        EventSystem.current = null;
        new Harmony("stand-in.game").UnpatchAll();
        Running = false;
    }
}
