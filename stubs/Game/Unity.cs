// Stand-in for the Unity engine and TextMeshPro: the plain members the plugin and its tests use.
// Objects live in memory only; AddComponent runs Awake (deferred while the object is inactive),
// SendMessage plays the engine's part for Start and Update, and a destroyed Object equals null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    private bool destroyed;
    private string ownName = "";
    public virtual string name { get => ownName; set => ownName = value; }
    public static bool operator ==(Object a, Object b) {
      bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
      return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object value) => value != null;
    /// <summary>
    /// Destruction here is immediate, OnDestroy included, while Unity destroys at the end of the
    /// frame.
    /// </summary>
    public static void Destroy(Object target) {
      if (target is null || target.destroyed) return;
      target.destroyed = true;
      if (target is GameObject go) foreach (var component in go.components.ToArray()) Destroy(component);
      if (target is MonoBehaviour behaviour) behaviour.Send("OnDestroy");
    }
    public static void DontDestroyOnLoad(Object target) { }
    /// <summary>
    /// Only GameObjects are copied, and Awake is not run on the copied behaviours, unlike Unity.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent) where T : Object {
      if (!(original is GameObject source)) throw new NotSupportedException("Only GameObjects are copied.");
      var copy = new GameObject(source.name + "(Clone)") { active = source.active };
      copy.transform.parent = parent;
      copy.transform.position = source.transform.position;
      foreach (var component in source.components)
        if (!(component is Transform)) copy.Attach(component.CopyFor(copy));
      return (T)(Object)copy;
    }
  }

  public class GameObject : Object {
    internal readonly List<Component> components = new List<Component>();
    internal bool active = true;
    private readonly List<MonoBehaviour> sleeping = new List<MonoBehaviour>();
    public GameObject(string name) { this.name = name; Attach(new Transform()); }
    public Transform transform => (Transform)components[0];
    public void SetActive(bool value) {
      active = value;
      if (!value) return;
      foreach (var behaviour in sleeping.ToArray()) { sleeping.Remove(behaviour); behaviour.Send("Awake"); }
    }
    public T AddComponent<T>() where T : Component, new() {
      var component = new T();
      Attach(component);
      if (component is MonoBehaviour behaviour) { if (active) behaviour.Send("Awake"); else sleeping.Add(behaviour); }
      return component;
    }
    internal void Attach(Component component) { component.gameObject = this; components.Add(component); }
    public T GetComponent<T>() {
      foreach (var component in components) if (component is T found && (Object)component != null) return found;
      return default;
    }
    /// <summary>Calls the named method on every behaviour of this object, as the engine does for its messages.</summary>
    public void SendMessage(string method) {
      // A missing method is skipped silently, while Unity's SendMessage logs an error by default
      // when no receiver exists.
      foreach (var component in components.ToArray()) if (component is MonoBehaviour behaviour) behaviour.Send(method);
    }
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    /// <summary>A component is named after its GameObject.</summary>
    public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    internal virtual Component CopyFor(GameObject owner) => (Component)MemberwiseClone();
  }

  public class Transform : Component {
    /// <summary>
    /// Position is a plain stored value; unlike Unity, it does not follow the parent.
    /// </summary>
    public Vector3 position { get; set; }
    public Transform parent { get; set; }
  }

  public class RectTransform : Transform {
    public Vector2 sizeDelta { get; set; }
  }

  public class MonoBehaviour : Component {
    internal void Send(string method) {
      GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }
  }

  public class ScriptableObject : Object {
    public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public float sqrMagnitude => x * x + y * y + z * z;
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
  }

  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  }

  public enum TextureFormat { RGBA32 = 4 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum FilterMode { Point, Bilinear }

  public class Texture2D : Object {
    private Color[] pixels;
    public int width { get; private set; }
    public int height { get; private set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
    internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
    /// <summary>Nearest pixel to the given coordinates, which is enough for blank images.</summary>
    public Color GetPixelBilinear(float u, float v) {
      int x = Math.Min(width - 1, Math.Max(0, (int)(u * width))), y = Math.Min(height - 1, Math.Max(0, (int)(v * height)));
      return pixels[y * width + x];
    }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
  }

  public class Sprite : Object {
    public Texture2D texture { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, name = texture.name };
  }

  public static class ImageConversion {
    /// <summary>Reads the size from a PNG header; pixel data stays blank.</summary>
    public static bool LoadImage(Texture2D texture, byte[] data) {
      byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
      if (data == null || data.Length < 24) return false;
      for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
      texture.Resize(BigEndian(data, 16), BigEndian(data, 20));
      return true;
    }
    private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
  }

  /// <summary>
  /// In Unity this clock is read-only and advanced by the engine; here nothing advances it unless
  /// the caller sets it.
  /// </summary>
  public static class Time {
    /// <summary>The host loop advances this clock.</summary>
    public static float unscaledTime { get; set; }
  }

  public static class Mathf {
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
  }
}

namespace TMPro {
  using UnityEngine;
  public enum TextAlignmentOptions { Left = 513, Center = 514 }
  public class TMP_Text : MonoBehaviour {
    public string text { get; set; }
    /// <summary>
    /// A separate RectTransform not attached to the GameObject, while in Unity this is the
    /// GameObject's own transform.
    /// </summary>
    public RectTransform rectTransform { get; } = new RectTransform();
  }
  public class TextMeshProUGUI : TMP_Text { }
}
