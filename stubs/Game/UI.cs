// Stand-in for the engine's UI packages: UnityEngine.UI, .Events, .EventSystems, TextMeshPro (TMPro),
// the Input System (UnityEngine.InputSystem, .UI) and Addressables. Only what the plug-in and the
// stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events {
public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public class UnityEvent {
    readonly List<UnityAction> listeners = new();
    public void AddListener(UnityAction call) => listeners.Add(call);
    public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
}
public class UnityEvent<T0> {
    readonly List<UnityAction<T0>> listeners = new();
    public void AddListener(UnityAction<T0> call) => listeners.Add(call);
    public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
}
}

namespace UnityEngine.EventSystems {
public class EventSystem : MonoBehaviour {
    public static EventSystem current { get; set; }
    public GameObject currentSelectedGameObject { get; private set; }
    public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
}
}

namespace UnityEngine.UI {
public class Graphic : MonoBehaviour {
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}
public class Image : Graphic {
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
}
public class Outline : MonoBehaviour {
    public Color effectColor { get; set; }
    public Vector2 effectDistance { get; set; }
}
public class RectMask2D : MonoBehaviour { }
public class GraphicRaycaster : MonoBehaviour { }
public class CanvasScaler : MonoBehaviour {
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; }
    public float matchWidthOrHeight { get; set; }
}
public struct ColorBlock {
    public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    public float colorMultiplier, fadeDuration;
}
public struct Navigation {
    public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
    public Mode mode;
}
public class Selectable : MonoBehaviour {
    public enum Transition { None, ColorTint }
    public bool interactable { get; set; } = true;
    public ColorBlock colors { get; set; }
    public Transition transition { get; set; }
    public Graphic targetGraphic { get; set; }
    public Navigation navigation { get; set; }
    public void Select() { if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject); }
}
public class Button : Selectable { public UnityEvent onClick { get; } = new(); }
public class Slider : Selectable {
    float current;
    public RectTransform handleRect { get; set; }
    public float minValue { get; set; }
    public float maxValue { get; set; } = 1;
    public bool wholeNumbers { get; set; }
    public UnityEvent<float> onValueChanged { get; } = new();
    /// <summary>Kept within min and max, and rounded when whole numbers are set.</summary>
    public float value { get => current; set { var old = current; SetValueWithoutNotify(value); if (current != old) onValueChanged.Invoke(current); } }
    public void SetValueWithoutNotify(float input) {
        var clamped = Math.Clamp(input, minValue, maxValue);
        current = wholeNumbers ? MathF.Round(clamped) : clamped;
    }
}
}

namespace TMPro {
using UnityEngine;
using UnityEngine.UI;
public class TMP_FontAsset : Object { }
public enum TextAlignmentOptions { TopLeft, Center, CaplineLeft }
public enum TextOverflowModes { Overflow, Ellipsis }
public class TMP_Text : Graphic {
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public float fontSize { get; set; } = 36;
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; }
    public TextOverflowModes overflowMode { get; set; }
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public bool enableWordWrapping { get; set; } = true;
}
public class TextMeshProUGUI : TMP_Text { }
public class TMP_InputField : Selectable {
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    string current = "";
    public RectTransform textViewport { get; set; }
    public TMP_Text textComponent { get; set; }
    public int characterLimit { get; set; }
    public LineType lineType { get; set; }
    public bool richText { get; set; }
    public bool customCaretColor { get; set; }
    public Color caretColor { get; set; }
    public int caretWidth { get; set; }
    public bool isFocused { get; private set; }
    public UnityEvent<string> onSubmit { get; } = new();
    public UnityEvent<string> onValueChanged { get; } = new();
    /// <summary>Keeps the character limit and raises onValueChanged when the text changes.</summary>
    public string text { get => current; set { var old = current; SetTextWithoutNotify(value); if (current != old) onValueChanged.Invoke(current); } }
    public void SetTextWithoutNotify(string input) {
        input ??= "";
        current = characterLimit > 0 && input.Length > characterLimit ? input[..characterLimit] : input;
    }
    public void ActivateInputField() => isFocused = true;
}
}

namespace UnityEngine.InputSystem {
public class InputAction {
    public InputAction(string name) { this.name = name; }
    public string name { get; }
    public bool enabled { get; private set; }
    public void Enable() => enabled = true;
    public void Disable() => enabled = false;
}
public class InputActionAsset : IEnumerable<InputAction> {
    readonly InputAction[] actions;
    public InputActionAsset(params InputAction[] actions) { this.actions = actions; }
    public IEnumerator<InputAction> GetEnumerator() => ((IEnumerable<InputAction>)actions).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
/// <summary>Press marks the button as pressed during the next frame only.</summary>
public class ButtonControl {
    int frame = -1;
    public void Press() => frame = Time.frameCount + 1;
    public bool wasPressedThisFrame => frame == Time.frameCount;
    /// <summary>
    /// isPressed is true only in the frame after Press, exactly like wasPressedThisFrame; in the
    /// Input System isPressed stays true for as long as the control is held down.
    /// </summary>
    public bool isPressed => frame == Time.frameCount;
}
/// <summary>
/// Keyboard.current, Gamepad.current and Mouse.current are never null in this stub, whereas the
/// Input System gives null for each when no such device is connected.
/// </summary>
public class Keyboard { public static Keyboard current { get; } = new(); public ButtonControl escapeKey { get; } = new(); }
public class Gamepad { public static Gamepad current { get; } = new(); public ButtonControl buttonEast { get; } = new(); }
public class Mouse { public static Mouse current { get; } = new(); public ButtonControl leftButton { get; } = new(); }
}

namespace UnityEngine.InputSystem.UI {
public class InputSystemUIInputModule : MonoBehaviour {
    public bool actionsAssigned { get; private set; }
    /// <summary>
    /// AssignDefaultActions only records that it was called; the Input System module creates and
    /// assigns its default UI actions.
    /// </summary>
    public void AssignDefaultActions() => actionsAssigned = true;
}
}

namespace UnityEngine.AddressableAssets {
/// <summary>Refers to a loaded asset; the game reads it through its ToAsset extension.</summary>
public class AssetReference {
    /// <summary>
    /// Holds the loaded object directly, unlike Addressables, whose AssetReference names an asset
    /// that has to be loaded before use.
    /// </summary>
    public AssetReference(GameObject asset) { Asset = asset; }
    public GameObject Asset { get; }
}
}
