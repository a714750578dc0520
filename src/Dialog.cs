/*
 * Builds and runs a modal overlay for renaming a loadout or choosing its slot color as hex. Create
 * sets up the canvas and disables each enabled EventSystem it finds in favor of its own. It also
 * pushes a game state that locks player and camera input. ShowRename or ShowColor then add their
 * controls and call Activate, which disables the enabled gameplay actions, shows the root and
 * frees the cursor. The static current field allows one dialog at a time. Close, OnDisable and
 * OnDestroy all go through Release, which undoes these steps once and restores the earlier
 * selection and cursor.
 */
namespace TerminalLoadouts;

using System;
using System.Collections;
using System.Collections.Generic;
using TerminalLoadouts.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

internal sealed class LoadoutDialog : MonoBehaviour {
    /// <summary>
    /// Set at the start of Create and cleared only by Release on the same instance. IsOpen reads
    /// it, and the Harmony prefixes in Plugin use IsOpen to pause the controller pointer and
    /// gamepad selection.
    /// </summary>
    private static LoadoutDialog? current;
    /// <summary>
    /// Key of the game state pushed in Create and popped in Release, so both must use the same
    /// value.
    /// </summary>
    private const string StateKey = "local.terminal-loadouts.dialog";
    /// <summary>
    /// EventSystems disabled by Create; Release re-enables the ones that still exist.
    /// </summary>
    private readonly List<EventSystem> suspendedSystems = new();
    /// <summary>
    /// The event system, selection and cursor state from before the dialog changed them, which
    /// Release restores.
    /// </summary>
    private EventSystem? previousSystem;
    private EventSystem? modalSystem;
    private GameObject? previousSelection;
    private CursorLockMode previousLock;
    private bool previousVisible;
    /// <summary>
    /// Set once by Close; it stops a repeated Close, a late Submit and the pending focus coroutine.
    /// </summary>
    private bool closed;
    private TMP_Text? template;
    private TMP_Text? notice;
    private TMP_InputField? input;
    private RectTransform? panel;
    private Action<string>? accept;
    /// <summary>
    /// True only for the color dialog; Submit then normalizes the field text to uppercase hex
    /// without a '#'.
    /// </summary>
    private bool colorMode;
    private Image? sample;
    private Slider[]? channels;
    private TMP_Text[]? channelLabels;
    private Button? save;
    /// <summary>
    /// Frame on which the dialog was created. Buttons, Submit and Update ignore input until two
    /// frames later, so the click or key that opened the dialog cannot also act on it. Example:
    /// opened on frame 100, input counts from frame 102.
    /// </summary>
    private int openedFrame;
    /// <summary>
    /// Records the gameplay actions that Activate disabled. It stays null until then, so Release
    /// re-enables only what was actually disabled.
    /// </summary>
    private ActionSuspension<InputAction>? gameplayInput;

    internal static bool IsOpen => current != null;

    private static LoadoutDialog Create(TMP_Text template, string title, int height, Action<string> accept) {
        // The guard checks the static slot, so a callback can open a new dialog only after Close
        // has cleared that slot.
        if (IsOpen) throw new InvalidOperationException("A loadout dialog is already open.");
        var root = new GameObject("TerminalLoadouts Dialog", typeof(RectTransform));
        // The root stays inactive until Activate, so Update, the modal EventSystem and the
        // backdrop do not run or show while the controls are built, or if building fails.
        root.SetActive(false);
        var dialog = root.AddComponent<LoadoutDialog>();
        try {
            // Claimed first, so if a later step fails, Close still passes the current == this
            // check in Release and undoes what was already done.
            current = dialog;
            dialog.template = template;
            dialog.accept = accept;
            dialog.openedFrame = Time.frameCount;
            dialog.previousSystem = EventSystem.current;
            dialog.previousSelection = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            dialog.previousLock = Cursor.lockState;
            dialog.previousVisible = Cursor.visible;

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay canvas above the terminal and other
            // screen-space UI.
            canvas.sortingOrder = 30000;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The layout coordinates below are in a 960x540 reference space; a match of .5 blends
            // width and height scaling.
            scaler.referenceResolution = new Vector2(960, 540);
            scaler.matchWidthOrHeight = .5f;
            root.AddComponent<GraphicRaycaster>();
            root.AddComponent<Image>().color = new Color(0, 0, 0, .85f);
            dialog.panel = TerminalUi.Rect("Dialog", root.transform, 0, 0, 540, height);
            dialog.panel.anchorMin = dialog.panel.anchorMax = dialog.panel.pivot = new Vector2(.5f, .5f);
            dialog.panel.gameObject.AddComponent<Image>().color = LoadoutTheme.Panel;
            dialog.Text(dialog.panel, title, 20, 12, 500, 35, 26).color = LoadoutTheme.Accent;

            // Disables each enabled EventSystem found, so that only the dialog's own system
            // handles navigation and clicks. That system is created after this loop and is
            // therefore not in the list.
            foreach (var system in FindObjectsOfType<EventSystem>())
                if (system.enabled) {
                    dialog.suspendedSystems.Add(system);
                    system.enabled = false;
                }
            var dialogInput = new GameObject("Dialog Input");
            dialogInput.transform.SetParent(root.transform, false);
            dialog.modalSystem = dialogInput.AddComponent<EventSystem>();
            // AssignDefaultActions gives the module the Input System's default UI actions,
            // separate from the gameplay action asset that Activate suspends.
            dialogInput.AddComponent<InputSystemUIInputModule>().AssignDefaultActions();
            // Locks player and camera input and unlocks the cursor while the state is on the
            // stack; Release pops it by StateKey.
            GameStateManager.Instance.RegisterState(new GameState(StateKey, root) {
                playerInputLock = LockMode.Lock, cameraInputLock = LockMode.Lock,
                cursorLock = LockMode.Unlock, priority = 100
            });
            return dialog;
        } catch {
            // Close runs Release, which undoes only the steps already taken, then destroys the
            // partly built root before the exception is rethrown.
            dialog.Close();
            throw;
        }
    }

    /// <summary>
    /// The field accepts up to 32 characters and Enter submits through onSubmit. The field takes
    /// focus only after the opening click is released.
    /// </summary>
    internal static LoadoutDialog ShowRename(TMP_Text template, string value, Action<string> accept) {
        var dialog = Create(template, "RENAME LOADOUT", 230, accept);
        try {
            dialog.Text(dialog.panel, "Up to 32 characters. Enter saves; Escape cancels.", 20, 52, 500, 25, 16);
            dialog.input = dialog.Field("Name", 20, 92, 500, 32, value);
            dialog.input.onSubmit.AddListener(_ => dialog.Submit());
            dialog.AddButtons(168);
            dialog.Activate(true);
            return dialog;
        } catch { dialog.Close(); throw; }
    }

    /// <summary>
    /// value is a hex string without '#'. The field's limit of seven counts the '#' in #RRGGBB.
    /// Swatches, sliders and the field all feed SetColor or ReadHex.
    /// </summary>
    internal static LoadoutDialog ShowColor(TMP_Text template, string value, Action<string> accept) {
        var dialog = Create(template, "LOADOUT SLOT COLOR", 430, accept);
        try {
            dialog.colorMode = true;
            dialog.Text(dialog.panel, "Choose a palette color, adjust RGB, or enter #RRGGBB.", 20, 50, 500, 25, 16);
            // Swatches fill a grid ten wide. Example: swatch 12 lands in column 2 and row 1, at x
            // = 20 + 2*50 = 120 and y = 82 + 43 = 125.
            for (int i = 0; i < Catalog.Palette.Length; i++) {
                var text = Catalog.Palette[i];
                ColorUtility.TryParseHtmlString("#" + text, out var color);
                var button = dialog.Button(dialog.panel, "", 20 + i % 10 * 50, 82 + i / 10 * 43, 42, 35, () => dialog.SetColor(text));
                var colors = button.colors;
                colors.normalColor = color;
                // On hover or selection the swatch shifts a quarter toward white; when pressed it
                // shifts a quarter toward black.
                colors.highlightedColor = colors.selectedColor = Color.Lerp(color, Color.white, .25f);
                colors.pressedColor = Color.Lerp(color, Color.black, .25f);
                button.colors = colors;
            }
            dialog.sample = TerminalUi.Rect("Preview", dialog.panel, 20, 181, 95, 114).gameObject.AddComponent<Image>();
            dialog.Text(dialog.panel, "PREVIEW", 20, 296, 95, 20, 12).alignment = TextAlignmentOptions.Center;
            dialog.channels = new Slider[3];
            dialog.channelLabels = new TMP_Text[3];
            string[] names = { "R", "G", "B" };
            for (int i = 0; i < names.Length; i++) {
                dialog.Text(dialog.panel, names[i], 135, 179 + i * 39, 20, 25, 18);
                dialog.channelLabels[i] = dialog.Text(dialog.panel, "", 477, 179 + i * 39, 42, 25, 16);
                dialog.channels[i] = dialog.Channel(160, 182 + i * 39);
                // Any slider move rebuilds the hex from all three channels.
                dialog.channels[i].onValueChanged.AddListener(_ => dialog.ReadChannels());
            }
            dialog.Text(dialog.panel, "HEX", 135, 306, 45, 35, 18);
            dialog.input = dialog.Field("Hex", 182, 304, 180, 7, "#" + value);
            dialog.input.onValueChanged.AddListener(dialog.ReadHex);
            dialog.notice = dialog.Text(dialog.panel, "", 20, 346, 500, 22, 14);
            dialog.AddButtons(380);
            // This first SetColor fills in the field, preview, sliders and labels, and sets
            // whether SAVE is enabled for the starting value.
            dialog.SetColor(value);
            // Color mode selects SAVE instead of the text field, so it does not wait for the mouse
            // release.
            dialog.Activate(false);
            return dialog;
        } catch { dialog.Close(); throw; }
    }

    /// <summary>
    /// Throws when the InputManager or its source is missing; both Show methods catch this and
    /// close the dialog.
    /// </summary>
    private void Activate(bool focusText) {
        var input = MonoSingleton<InputManager>.Instance;
        if (!input || input.InputSource == null)
            throw new InvalidOperationException("Gameplay input is not ready for a dialog.");
        var source = input.InputSource;
        // Disables and records the asset's actions that are currently enabled. On release, each
        // one is re-enabled only if the InputManager still exists and holds the same source, so a
        // source swapped in meanwhile is left alone.
        gameplayInput = ActionSuspension<InputAction>.Suspend(source.Actions.asset, action => action.enabled,
            action => action.Disable(), action => {
                if (input && input.InputSource == source) action.Enable();
            });
        gameObject.SetActive(true);
        // Points Unity UI at the modal system and frees the cursor; Release restores the saved
        // values.
        EventSystem.current = modalSystem;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (focusText) StartCoroutine(FocusAfterOpeningClick());
        else modalSystem!.SetSelectedGameObject(save!.gameObject);
    }

    private IEnumerator FocusAfterOpeningClick() {
        // The terminal's mouse-up happens as this dialog appears. Selecting
        // now lets the shop's renderer process that same button/drag release
        // and leave the dialog input without focus. Wait for the continued
        // release state before focusing the intended field.
        yield return null;
        while (Mouse.current != null && Mouse.current.leftButton.isPressed) yield return null;
        // One more frame after the release, so that the release is fully handled before selection.
        yield return null;
        // The dialog may have closed, or the field may have been destroyed, during the wait.
        if (closed || !input) yield break;
        modalSystem!.SetSelectedGameObject(input.gameObject);
        input.Select();
        input.ActivateInputField();
    }

    /// <summary>
    /// Builds a single-line input field from a tinted background, a clipped viewport and a text
    /// child. Rich text is off, so typed tags appear literally; limit caps the number of
    /// characters.
    /// </summary>
    private TMP_InputField Field(string name, float x, float y, float width, int limit, string value) {
        var root = TerminalUi.Rect(name, panel!, x, y, width, 40);
        var image = root.gameObject.AddComponent<Image>();
        image.color = new Color(.10f, .19f, .21f);
        var area = TerminalUi.Rect("Viewport", root, 8, 3, width - 16, 34);
        area.gameObject.AddComponent<RectMask2D>();
        var text = Text(area, "", 0, 0, width - 16, 34, 22);
        text.enableWordWrapping = false;
        var field = root.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = area;
        field.textComponent = text;
        field.targetGraphic = image;
        field.characterLimit = limit;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.richText = false;
        field.customCaretColor = true;
        field.caretColor = LoadoutTheme.Accent;
        field.caretWidth = 2;
        field.text = value;
        return field;
    }

    /// <summary>
    /// Labels copy the template's font and material so they match the terminal. raycastTarget is
    /// off so that text never catches clicks meant for the buttons under it.
    /// </summary>
    private TMP_Text Text(Transform parent, string value, float x, float y, float width, float height, int size) {
        var root = TerminalUi.Rect("Text", parent, x, y, width, height);
        var text = root.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = template!.font;
        text.fontSharedMaterial = template.fontSharedMaterial;
        text.fontSize = size;
        text.text = value;
        text.color = Color.white;
        text.richText = false;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.CaplineLeft;
        return text;
    }

    /// <summary>
    /// The click listener drops clicks during the first two frames after opening. An empty value,
    /// as with the palette swatches, adds no label.
    /// </summary>
    private Button Button(Transform parent, string value, float x, float y, float width, float height, Action action) {
        var root = TerminalUi.Rect(value, parent, x, y, width, height);
        var image = root.gameObject.AddComponent<Image>();
        var button = root.gameObject.AddComponent<Button>();
        LoadoutTheme.Style(button, image);
        button.onClick.AddListener(() => { if (Time.frameCount > openedFrame + 1) action(); });
        if (value.Length > 0) Text(root, value, 4, 0, width - 8, height, 21).alignment = TextAlignmentOptions.Center;
        return button;
    }

    private void AddButtons(int y) {
        // save is kept so that ReadHex can disable it while the hex is invalid and Activate can
        // select it.
        save = Button(panel!, "SAVE", 20, y, 240, 35, Submit);
        Button(panel!, "CANCEL", 280, y, 240, 35, Close);
    }

    /// <summary>
    /// One slider per RGB channel, running from 0 to 255 in whole steps.
    /// </summary>
    private Slider Channel(float x, float y) {
        var root = TerminalUi.Rect("Channel", panel!, x, y, 300, 24);
        root.gameObject.AddComponent<Image>().color = new Color(.12f, .22f, .24f);
        var handle = TerminalUi.Rect("Handle", root, 0, 0, 14, 24);
        var image = handle.gameObject.AddComponent<Image>();
        image.color = LoadoutTheme.Accent;
        var slider = root.gameObject.AddComponent<Slider>();
        slider.handleRect = handle;
        slider.targetGraphic = image;
        slider.minValue = 0;
        slider.maxValue = 255;
        slider.wholeNumbers = true;
        return slider;
    }

    /// <summary>
    /// Example: sliders at 40, 217 and 232 give 28D9E8, which SetColor writes back to the field,
    /// preview and labels.
    /// </summary>
    private void ReadChannels() {
        SetColor(ColorUtility.ToHtmlStringRGB(new Color(channels![0].value / 255, channels[1].value / 255, channels[2].value / 255)));
    }

    /// <summary>
    /// Runs on each field edit and trims spaces and a leading '#'. Invalid text disables SAVE and
    /// shows the format hint, while the preview and sliders keep the last valid color.
    /// </summary>
    private void ReadHex(string raw) {
        var value = raw.Trim().TrimStart('#');
        var valid = Catalog.ValidColor(value);
        save!.interactable = valid;
        notice!.text = valid ? "Color changes are saved only when you press SAVE." : "Use six hex digits, for example #28D9E8.";
        if (valid) UpdateColor(value);
    }

    private void SetColor(string hex) {
        // Written without notify so that onValueChanged does not run ReadHex a second time.
        input!.SetTextWithoutNotify("#" + hex);
        ReadHex(hex);
    }

    private void UpdateColor(string hex) {
        ColorUtility.TryParseHtmlString("#" + hex, out var color);
        sample!.color = color;
        float[] values = { color.r, color.g, color.b };
        for (int i = 0; i < 3; i++) {
            // Converts the float channel back to 0–255; for example, 0.851 * 255 rounds to 217.
            var rounded = Mathf.RoundToInt(values[i] * 255);
            // Without notify, so ReadChannels does not fire and loop back into SetColor.
            channels![i].SetValueWithoutNotify(rounded);
            channelLabels![i].text = rounded.ToString();
        }
    }

    /// <summary>
    /// Escape, the gamepad east button, or the options menu pausing each cancel the dialog, after
    /// the same two-frame grace period the buttons use.
    /// </summary>
    private void Update() {
        if (Time.frameCount <= openedFrame + 1) return;
        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Close();
        else if (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame) Close();
        else if (MonoSingleton<OptionsManager>.Instance && MonoSingleton<OptionsManager>.Instance.paused) Close();
    }

    private void Submit() {
        if (closed || Time.frameCount <= openedFrame + 1) return;
        // Color values are normalized, so " #28d9e8 " becomes 28D9E8; names are passed on as
        // typed.
        var value = colorMode ? input!.text.Trim().TrimStart('#').ToUpperInvariant() : input!.text;
        if (colorMode && !Catalog.ValidColor(value)) { ReadHex(input.text); return; }
        // The callback is captured and run after Close, so input, cursor and game state are
        // already restored and IsOpen is false. This lets the callback open another dialog.
        var callback = accept!;
        Close();
        callback(value);
    }

    /// <summary>
    /// Repeat calls return at once. Deactivating fires OnDisable, whose Release call returns early
    /// because current is already cleared.
    /// </summary>
    internal void Close() {
        if (closed) return;
        closed = true;
        Release();
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Undoes Create and Activate: gameplay input, modal system, disabled systems, selection, game
    /// state and cursor. The current check limits this to one run per dialog. A failing input
    /// restore is logged so that the remaining steps still run.
    /// </summary>
    private void Release() {
        if (current != this) return;
        current = null;
        try { gameplayInput?.Release(); } catch (Exception exception) { Plugin.Log.LogError(exception); }
        gameplayInput = null;
        if (modalSystem) modalSystem.gameObject.SetActive(false);
        foreach (var system in suspendedSystems)
            if (system) system.enabled = true;
        // The selection is restored only if the previous system is active and enabled again.
        if (previousSystem && previousSystem.isActiveAndEnabled) {
            EventSystem.current = previousSystem;
            previousSystem.SetSelectedGameObject(previousSelection);
        }
        if (GameStateManager.Instance) GameStateManager.Instance.PopState(StateKey);
        // While the options menu is paused, the cursor is left as it is.
        if (!MonoSingleton<OptionsManager>.Instance || !MonoSingleton<OptionsManager>.Instance.paused) {
            Cursor.lockState = previousLock;
            Cursor.visible = previousVisible;
        }
    }

    /// <summary>
    /// Covers cases where the object is disabled or destroyed without Close.
    /// </summary>
    private void OnDisable() => Release();
    private void OnDestroy() => Release();
}

/// <summary>
/// Colors and button styling shared by the loadout UI.
/// </summary>
internal static class LoadoutTheme {
    internal static readonly Color Accent = new(.2f, .95f, 1);
    internal static readonly Color Panel = new(.015f, .080f, .095f);

    /// <summary>
    /// Tints a slot button from its color: normal at .6 of the tint when selected and .38
    /// otherwise, .7 on hover or selection, .25 when pressed. It expects an Outline on the button
    /// object, which Style adds.
    /// </summary>
    internal static void SlotColor(Button button, Color tint, bool selected) {
        var colors = button.colors;
        colors.normalColor = Shade(tint, selected ? .6f : .38f);
        colors.highlightedColor = colors.selectedColor = Shade(tint, .7f);
        colors.pressedColor = Shade(tint, .25f);
        button.colors = colors;
        // One outline width, not an extra block around the button.
        button.GetComponent<Outline>().effectColor = selected ? Color.white : tint;
    }

    /// <summary>
    /// Scales RGB and makes the color opaque; for example, (1, .5, 0) at .6 gives (.6, .3, 0, 1).
    /// </summary>
    private static Color Shade(Color tint, float factor) => new(tint.r * factor, tint.g * factor, tint.b * factor, 1);

    /// <summary>
    /// Replaces the sprite with a plain white rectangle so that the ColorBlock tints alone set the
    /// button's color, then adds a thin offset outline. Each call adds another Outline.
    /// </summary>
    internal static void Style(Button button, Image image) {
        image.sprite = null;
        image.color = Color.white;
        button.targetGraphic = image;
        button.transition = Selectable.Transition.ColorTint;
        button.colors = new ColorBlock {
            normalColor = new(.035f, .43f, .49f),
            highlightedColor = new(.06f, .62f, .69f),
            selectedColor = new(.06f, .62f, .69f),
            pressedColor = new(.02f, .27f, .32f),
            disabledColor = new(.025f, .20f, .23f),
            colorMultiplier = 1,
            fadeDuration = .08f
        };
        var outline = image.gameObject.AddComponent<Outline>();
        outline.effectColor = new(.12f, .80f, .85f, .7f);
        outline.effectDistance = new(.7f, -.7f);
    }
}
