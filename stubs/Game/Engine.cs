// Stand-in for the Unity engine's core (UnityEngine): objects with the engine's null rules, game
// objects, transforms, behaviours run as the engine runs them, and the frame loop. Only what the
// plug-in and the stand-in game use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
    internal bool destroyed;
    public virtual string name { get; set; } = "";
    internal virtual bool Alive => !destroyed;
    static bool Live(Object o) => o is not null && o.Alive;
    // A destroyed object compares equal to null and converts to false.
    public static implicit operator bool(Object o) => Live(o);
    public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Live(a) && !Live(b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object other) => other is null ? !Live(this) : other is Object o && this == o;
    public override int GetHashCode() => base.GetHashCode();
    /// <summary>
    /// Destruction happens at once, so the object compares equal to null on the next line. Unity
    /// defers destruction to the end of the frame and refuses to destroy a Transform, which this
    /// removes like any other component.
    /// </summary>
    public static void Destroy(Object obj) {
        if (obj is GameObject gameObject) gameObject.DestroyTree();
        else if (obj is Component component && component.Alive) component.gameObject.Remove(component);
    }
    /// <summary>Components on active game objects only.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        Resources.FindObjectsOfTypeAll<T>().Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray();
}

public static class Resources {
    public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
        GameObject.all.ToArray().SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
}

public struct Scene { public string name; }

public sealed class GameObject : Object {
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    bool active = true;
    internal bool dying;
    /// <summary>
    /// Unity names a GameObject created without a name New Game Object; here the name stays empty.
    /// </summary>
    public GameObject(string name = "", params Type[] components) {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        this.components.Add(transform);
        all.Add(this);
        foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }
    public Transform transform { get; }
    public int layer { get; set; }
    public Scene scene => new() { name = Engine.SceneName };
    public bool activeSelf => active;
    public bool activeInHierarchy => active && !dying && Alive && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (active == value) return; active = value; Sync(); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
        var component = (Component)Activator.CreateInstance(type, true);
        component.gameObject = this;
        components.Add(component);
        component.Sync();
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>
    /// Components on inactive parents are found too, while Unity's GetComponentInParent skips
    /// inactive game objects by default.
    /// </summary>
    public T GetComponentInParent<T>() {
        for (var t = transform; t is not null; t = t.parent) { var found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
        return default;
    }
    IEnumerable<GameObject> Tree() => transform.children.ToArray().SelectMany(c => c.gameObject.Tree()).Prepend(this);
    /// <summary>Delivers Awake, OnEnable and OnDisable to every behaviour below whose activity changed.</summary>
    internal void Sync() { foreach (var g in Tree()) foreach (var c in g.components.ToArray()) c.Sync(); }
    internal void Remove(Component component) {
        component.dying = true;
        component.Sync();
        component.Destroyed();
        component.destroyed = true;
        components.Remove(component);
    }
    /// <summary>OnDisable, then OnDestroy, then the objects compare equal to null.</summary>
    internal void DestroyTree() {
        if (dying || !Alive) return;
        var tree = Tree().ToList();
        foreach (var g in tree) g.dying = true;
        foreach (var g in tree) g.Sync();
        foreach (var c in tree.SelectMany(g => g.components).ToArray()) c.Destroyed();
        foreach (var g in tree) { g.destroyed = true; all.Remove(g); }
        transform.parent?.children.Remove(transform);
    }
}

public class Component : Object {
    internal bool dying;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    internal override bool Alive => !destroyed && gameObject.Alive;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    internal virtual void Sync() { }
    internal virtual void Destroyed() { }
}

public class Transform : Component {
    internal readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public void SetParent(Transform parent, bool worldPositionStays = true) {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
        gameObject.Sync();
    }
    public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index) {
        if (parent is null) return;
        parent.children.Remove(this);
        parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
    }
    public bool IsChildOf(Transform other) { for (var t = this; t is not null; t = t.parent) if (t == other) return true; return false; }
}

public sealed class RectTransform : Transform {
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 sizeDelta { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 offsetMin { get; set; }
    public Vector2 offsetMax { get; set; }
}

public class Behaviour : Component {
    bool on = true;
    public bool enabled { get => on; set { on = value; Sync(); } }
    public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
}

public class Coroutine { }

public class MonoBehaviour : Behaviour {
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    readonly List<(IEnumerator routine, int frame)> coroutines = new();
    bool awoken, live, started;
    internal override void Sync() {
        bool active = !dying && gameObject.activeInHierarchy;
        if (active && !awoken) { awoken = true; Send("Awake"); }
        // Read again after Awake, which may have changed the object's activity.
        bool wanted = enabled && !dying && gameObject.activeInHierarchy;
        // The branch after this drops every coroutine even when only enabled was cleared. Unity
        // keeps a disabled behaviour's coroutines running and stops them only when its game object
        // is deactivated or the behaviour is destroyed.
        if (wanted && !live) { live = true; Send("OnEnable"); }
        else if (!wanted && live) { live = false; coroutines.Clear(); Send("OnDisable"); }
    }
    internal override void Destroyed() { if (awoken) Send("OnDestroy"); }
    /// <summary>Start before the first Update, then Update every frame while active and enabled.</summary>
    internal void Tick() {
        if (!live) return;
        if (!started) { started = true; Send("Start"); }
        if (live) Send("Update");
    }
    /// <summary>Resumes each coroutine once a frame, from the frame after it yielded.</summary>
    internal void Resume() {
        // Yielded values are ignored, so a coroutine that yields something like WaitForSeconds
        // still resumes on the next frame.
        foreach (var entry in coroutines.ToArray())
            if (live && entry.frame < Time.frameCount && coroutines.Remove(entry) && entry.routine.MoveNext()) coroutines.Add((entry.routine, Time.frameCount));
    }
    /// <summary>
    /// A coroutine starts even on an inactive object, where Unity logs an error and runs nothing.
    /// </summary>
    public Coroutine StartCoroutine(IEnumerator routine) {
        if (routine.MoveNext()) coroutines.Add((routine, Time.frameCount));
        return new Coroutine();
    }
    void Send(string message) {
        var key = (GetType(), message);
        if (!messages.TryGetValue(key, out var method)) {
            for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[key] = method;
        }
        // As in the engine, an exception in a message is logged and the frame goes on.
        try { method?.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + e.InnerException); }
    }
}

/// <summary>The stand-in's frame loop.</summary>
public static class Engine {
    public const float FrameSeconds = .1f;
    public static string SceneName = "Level 0-1";
    /// <summary>
    /// Only Start, Update and coroutines run; LateUpdate and FixedUpdate are never sent, and time
    /// advances by FrameSeconds rather than by real elapsed time.
    /// </summary>
    public static void RunFrame() {
        Time.frameCount++;
        Time.unscaledTime += FrameSeconds;
        var behaviours = GameObject.all.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
        foreach (var behaviour in behaviours) if (behaviour.Alive) behaviour.Tick();
        foreach (var behaviour in behaviours) if (behaviour.Alive) behaviour.Resume();
    }
}

public static class Time {
    public static int frameCount { get; internal set; }
    public static float unscaledTime { get; internal set; }
}

public enum CursorLockMode { None, Locked, Confined }
public static class Cursor {
    /// <summary>
    /// The cursor starts locked here, while Unity's starts unlocked.
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
}

public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color black => new(0, 0, 0);
    public static Color gray => new(.5f, .5f, .5f);
    public static Color Lerp(Color from, Color to, float t) {
        t = Math.Clamp(t, 0, 1);
        return new(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
    }
}

public static class Mathf { public static int RoundToInt(float f) => (int)Math.Round(f); }

public static class ColorUtility {
    /// <summary>Reads #RRGGBB; on failure the colour is left at its default.</summary>
    public static bool TryParseHtmlString(string text, out Color color) {
        color = default;
        // Only #RRGGBB is read; Unity also accepts #RGB, #RGBA, #RRGGBBAA and colour names.
        if (text is not { Length: 7 } || text[0] != '#' || !int.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, null, out var rgb)) return false;
        color = new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        return true;
    }
    public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
    static int Byte(float channel) => Mathf.RoundToInt(Math.Clamp(channel, 0, 1) * 255);
}

public class Sprite : Object { }
public class Material : Object { }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
public sealed class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
}
