// Stand-in for the game engine's object model, time, input and screen: just what the mod and the
// stand-in game call, with the engine's life cycle (Awake on AddComponent, Update every frame,
// OnGUI per event, OnDestroy on Destroy).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute { }
}

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static void Destroy(Object _obj)
        {
            if (_obj == null || _obj.destroyed)
                return;
            _obj.destroyed = true;
            if (_obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray())
                    Destroy(c);
            }
            else if (_obj is MonoBehaviour mb)
            {
                Engine.Behaviours.Remove(mb);
                Engine.Invoke(mb, "OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object _obj) { if (_obj is GameObject go) go.keepOnLoad = true; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 eulerAngles;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject?.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        public readonly Transform transform;

        public GameObject(string _name)
        {
            name = _name;
            transform = new Transform { name = _name };
            transform.gameObject = this;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { name = name, gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Behaviours.Add(mb);
                Engine.Invoke(mb, "Awake");
            }
            return c;
        }
    }

    public class Camera : Behaviour { }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float unscaledTime;
        public static float unscaledDeltaTime;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static class Application
    {
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandInEngine");
    }

    // Keys and buttons pressed for the coming frame are queued, and read as "down this frame"
    // during it.
    public static class Input
    {
        private static readonly HashSet<KeyCode> DownNow = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly bool[] Mouse = new bool[3];
        public static Vector3 mousePosition;

        public static bool GetKeyDown(KeyCode _key) => DownNow.Contains(_key);
        public static bool GetKey(KeyCode _key) => Held.Contains(_key) || DownNow.Contains(_key);
        public static bool GetMouseButton(int _button) => _button >= 0 && _button < 3 && Mouse[_button];

        internal static void BeginFrame(List<Event> _events)
        {
            DownNow.Clear();
            foreach (Event e in _events)
            {
                if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                    DownNow.Add(e.keyCode);
                if (e.type == EventType.MouseDown)
                    DownNow.Add(KeyCode.Mouse0 + e.button);
            }
        }

        internal static void Apply(Event _e)
        {
            if (_e.type == EventType.MouseDown && _e.button < 3) Mouse[_e.button] = true;
            if (_e.type == EventType.MouseUp && _e.button < 3) Mouse[_e.button] = false;
            if (_e.isMouse) mousePosition = new Vector3(_e.mousePosition.x, Screen.height - _e.mousePosition.y, 0f);
        }

        public static void HoldKey(KeyCode _key, bool _held)
        {
            if (_held) Held.Add(_key); else Held.Remove(_key);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    // Keeps the pixels set on it; Apply counts uploads.
    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int _width, int _height, TextureFormat _format = TextureFormat.RGBA32, bool _mipChain = false)
        {
            width = _width;
            height = _height;
            _pixels = new Color32[_width * _height];
        }

        public void SetPixels32(Color32[] _colors) => Array.Copy(_colors, _pixels, Math.Min(_colors.Length, _pixels.Length));
        public void SetPixel(int _x, int _y, Color _color) => _pixels[_y * width + _x] = _color;
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public Color32 GetPixel32(int _x, int _y) => _pixels[_y * width + _x];
        public void Apply(bool _updateMipmaps = true) { }
    }

    // The frame loop: every Update, then OnGUI for each queued input event and for Repaint.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Event> Queued = new List<Event>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<MonoBehaviour, GuiHandler> Handlers = new Dictionary<MonoBehaviour, GuiHandler>();
        private static readonly object QueueLock = new object();

        internal static void Invoke(MonoBehaviour _mb, string _method)
        {
            MethodInfo m = Find(_mb.GetType(), _method);
            if (m == null)
                return;
            try { m.Invoke(_mb, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine("Exception in " + _mb.GetType().Name + "." + _method + ": " + ex.InnerException); }
        }

        private static MethodInfo Find(Type _type, string _method)
        {
            if (!Methods.TryGetValue((_type, _method), out MethodInfo m))
            {
                for (Type t = _type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(_method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(_type, _method)] = m;
            }
            return m;
        }

        // Input events for the next frame, from any thread.
        public static void QueueEvent(Event _e)
        {
            lock (QueueLock)
                Queued.Add(_e);
        }

        public static void RunFrame(float _deltaSeconds)
        {
            List<Event> events;
            lock (QueueLock)
            {
                events = new List<Event>(Queued);
                Queued.Clear();
            }
            Time.deltaTime = Time.unscaledDeltaTime = _deltaSeconds;
            Time.time += _deltaSeconds;
            Time.unscaledTime += _deltaSeconds;
            Input.BeginFrame(events);

            foreach (MonoBehaviour mb in Behaviours.ToArray())
                if (!mb.destroyed && mb.enabled)
                    Invoke(mb, "Update");
            FrameHooks?.Invoke();

            var handlers = new List<GuiHandler>();
            foreach (MonoBehaviour mb in Behaviours)
            {
                MethodInfo m = Find(mb.GetType(), "OnGUI");
                if (m == null || !mb.enabled)
                    continue;
                if (!Handlers.TryGetValue(mb, out GuiHandler h))
                {
                    MonoBehaviour owner = mb;
                    h = new GuiHandler { Owner = mb, Name = mb.GetType().Name, OnGUI = () => Invoke(owner, "OnGUI") };
                    Handlers[mb] = h;
                }
                handlers.Add(h);
            }
            foreach (Event e in events)
            {
                Input.Apply(e);
                GuiSystem.RunEvent(e, handlers);
            }
            GuiSystem.RunEvent(new Event { type = EventType.Repaint, mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) }, handlers);
        }

        // Game systems that run once a frame after the behaviours (chunk display, networking).
        public static event Action FrameHooks;
    }
}
