// Stand-in for the Unity engine (UnityEngine): objects, components, coroutines and a frame loop that
// the stand-in world drives. Nothing is drawn; sounds and shaders are plain records of what was asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

/// <summary>Runs the frames: one call to Frame is one frame of the game.</summary>
public static class Engine
{
    internal static readonly List<GameObject> Objects = [];
    internal static readonly List<Component> Live = [];
    internal static readonly List<Coroutine> Coroutines = [];
    internal static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static void Frame()
    {
        // Only the object's own activeSelf is checked here, not its parents'; Unity runs Update
        // only for behaviours that are active in the hierarchy.
        foreach (Component component in Live.ToArray())
            if (component is MonoBehaviour { destroyed: false, enabled: true } behaviour && behaviour.gameObject.activeSelf)
                Call(behaviour, "Update");
        foreach (Coroutine coroutine in Coroutines.ToArray()) if (Coroutines.Contains(coroutine)) coroutine.Step();
    }

    public static void DestroyAll()
    {
        foreach (GameObject gameObject in Objects.ToArray()) Object.Destroy(gameObject);
        Coroutines.Clear();
    }

    // The engine calls Awake, Update and OnDestroy by name, whatever their access.
    internal static void Call(object target, string name)
    {
        try { target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null); }
        catch (TargetInvocationException error) { Console.WriteLine("[Exception] " + error.InnerException); }
    }
}

public class Object
{
    internal bool destroyed;
    public string name { get; set; } = "";

    /// <summary>
    /// Destruction happens at once in this stub; Unity defers Object.Destroy until the end of the
    /// current frame.
    /// </summary>
    public static void Destroy(Object? target)
    {
        if (target is not null && !target.destroyed) target.Destroyed();
    }

    private protected virtual void Destroyed() => destroyed = true;

    public static T? FindObjectOfType<T>() where T : Object => Engine.Live.OfType<T>().FirstOrDefault();

    private static bool Alive(Object? value) => value is not null && !value.destroyed;
    public static bool operator ==(Object? a, Object? b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? value) => Alive(value);
    public override bool Equals(object? other) => other is Object value && this == value;
    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = [];
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        Engine.Objects.Add(this);
        transform = AddComponent<Transform>();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        component.name = name;
        components.Add(component);
        Engine.Live.Add(component);
        // Awake runs at once here, even on an inactive object, and OnEnable and Start are never
        // called; Unity defers Awake until the object is active and calls Start before the first
        // Update.
        Engine.Call(component, "Awake");
        return component;
    }

    public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public void SetActive(bool value) => activeSelf = value;

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject primitive = new(type.ToString());
        primitive.AddComponent<Collider>();
        primitive.AddComponent<Renderer>();
        return primitive;
    }

    private protected override void Destroyed()
    {
        base.Destroyed();
        Engine.Objects.Remove(this);
        transform.SetParent(null, false);
        foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (Component component in components.ToArray()) Destroy(component);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;

    private protected override void Destroyed()
    {
        base.Destroyed();
        gameObject.components.Remove(this);
        Engine.Live.Remove(this);
        Engine.Call(this, "OnDestroy");
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = [];
    public Transform? parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;
    /// <summary>
    /// This adds the parents' offsets only; Unity also applies each parent's rotation and scale.
    /// </summary>
    public Vector3 position => parent is null ? localPosition : parent.position + localPosition;

    /// <summary>
    /// worldPositionStays is ignored here, so the local position is kept; Unity, given true,
    /// changes the local position to keep the world position.
    /// </summary>
    public void SetParent(Transform? value, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = value;
        value?.children.Add(this);
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    /// <summary>Runs the routine to its first yield now, then a step a frame.</summary>
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        Coroutine coroutine = new(this, routine);
        Engine.Coroutines.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }

    public void StopCoroutine(Coroutine coroutine) => Engine.Coroutines.Remove(coroutine);
}

public sealed class Coroutine
{
    private readonly MonoBehaviour owner;
    private readonly IEnumerator routine;
    private float resumeAt;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        this.owner = owner;
        this.routine = routine;
    }

    internal void Step()
    {
        if (Time.realtimeSinceStartup < resumeAt) return;
        // A coroutine ends with its behaviour.
        if (owner.destroyed || !routine.MoveNext()) { Engine.Coroutines.Remove(this); return; }
        // WaitForSeconds counts real time here, and any other yielded value, a nested coroutine
        // included, waits one frame; Unity's WaitForSeconds uses scaled game time, and a yielded
        // coroutine is waited on until it finishes.
        resumeAt = routine.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.seconds : 0;
    }
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float seconds = seconds;
}

public static class Time
{
    public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Distance(Vector3 a, Vector3 b)
    {
        Vector3 d = a - b;
        return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
    }
    public override readonly string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
}

public struct Color(float r, float g, float b, float a = 1)
{
    public float r = r, g = g, b = b, a = a;
    public static Color cyan => new(0, 1, 1);
}

public static class Mathf
{
    public const float PI = MathF.PI;
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Sin(float f) => MathF.Sin(f);
}

public sealed class AudioClip : Object
{
    private float[] data = [];
    public int samples { get; private set; }
    public int frequency { get; private set; }
    public float length => samples / (float)frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };

    public bool SetData(float[] values, int offsetSamples)
    {
        Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
        return true;
    }
}

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioSource : Behaviour
{
    public AudioClip? clip { get; set; }
    public float volume { get; set; } = 1;
    public float time { get; set; }
    public float spatialBlend { get; set; }
    public float minDistance { get; set; } = 1;
    public float maxDistance { get; set; } = 500;
    public bool playOnAwake { get; set; } = true;
    public AudioRolloffMode rolloffMode { get; set; }
    public bool isPlaying { get; private set; }

    public void Play()
    {
        // isPlaying stays true until Stop in this stub; in Unity it turns false once a non-looping
        // clip ends.
        isPlaying = clip is not null;
        if (clip is not null) Console.WriteLine($"[Sound] {clip.name} from {time:0.00} s at volume {volume:0.00}");
    }

    public void Stop() => isPlaying = false;
}

/// <summary>The stand-in renders like the game, through HDRP, so only its unlit shader exists.</summary>
public sealed class Shader : Object
{
    private static readonly Dictionary<string, string[]> Known = new() { ["HDRP/Unlit"] = ["_UnlitColor", "_UnlitColorMap"] };
    internal string[] properties = [];

    public static Shader? Find(string name) => Known.TryGetValue(name, out string[]? properties) ? new Shader { name = name, properties = properties } : null;
}

public sealed class Material(Shader shader) : Object
{
    private readonly Dictionary<string, Color> colors = [];
    public Shader shader { get; } = shader;
    public bool HasProperty(string name) => shader.properties.Contains(name);
    public void SetColor(string name, Color value) => colors[name] = value;
}

public class Renderer : Component
{
    public Material? sharedMaterial { get; set; }
}

public sealed class TrailRenderer : Renderer
{
    public float time { get; set; }
    public float startWidth { get; set; }
    public float endWidth { get; set; }
    public float minVertexDistance { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
}

public sealed class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
