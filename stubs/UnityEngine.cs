// Stand-in for the Unity engine (not rebuilt): only the members the plug-in, the game stand-in and the
// host example call. Objects, a GameObject hierarchy with MonoBehaviour messages found by name, one
// frame-loop call (EngineLoop.Frame), vector maths, meshes, materials, textures, box-collider raycasts,
// and a GUI that records what is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => o == null ? !Alive(this) : ReferenceEquals(this, o);
        public override int GetHashCode() => _id;

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)EngineLoop.Clone(original, null, position, rotation);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.Delayed.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// Marks the root of the hierarchy, so a call on a child keeps the whole tree; Unity only
        /// keeps root objects (or components on them) and warns for others instead of keeping them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.transform.root.gameObject.keepOnLoad = true;
            else if (target is Component c) c.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// Only components on active game objects are searched, so a type that is not a component,
        /// such as GameObject, Material or Mesh, always gives an empty array here, unlike Unity,
        /// which also returns such loaded objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        private bool _active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.Objects.Add(this);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal void SetActiveRaw(bool value) => _active = value;

        public void SetActive(bool value)
        {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        // Sends the activation messages to every object below whose own flag is on.
        internal void Propagate(bool nowActive)
        {
            if (!_active) return;
            foreach (var c in components.ToArray()) c.ActiveChanged(nowActive);
            foreach (var child in transform.children.ToArray()) child.gameObject.Propagate(nowActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) c.ActiveChanged(true);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.OfType<T>());
                foreach (var child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && !o)) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void ActiveChanged(bool nowActive) { if (nowActive) awoken = true; }
        internal virtual void Removed() { }
        internal virtual void Instantiated() { awoken = false; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && gameObject.activeInHierarchy) EnabledChanged(value);
            }
        }
        internal virtual void EnabledChanged(bool value) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        // Messages are private parameterless instance methods found by name, as the engine finds them.
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Unity] Exception in {type.Name}.{message}: {e.InnerException}"); }
        }

        internal override void ActiveChanged(bool nowActive)
        {
            if (nowActive)
            {
                if (!awoken) { awoken = true; Send("Awake"); }
                if (enabled && !destroyed) Send("OnEnable");
            }
            else if (awoken && enabled) Send("OnDisable");
        }
        internal override void EnabledChanged(bool value) => Send(value ? "OnEnable" : "OnDisable");
        internal override void Removed()
        {
            if (!awoken) return;
            if (enabled && gameObject.activeInHierarchy) Send("OnDisable");
            Send("OnDestroy");
        }
        internal override void Instantiated() { base.Instantiated(); started = false; }
    }

    public class Transform : Component, IEnumerable
    {
        private Vector3 _lp, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                _ls = p == null ? ws : Vector3.Divide(ws, p.lossyScale);
            }
            if (was != gameObject.activeInHierarchy) gameObject.Propagate(!was);
        }
        internal void SetParentRaw(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _lr * Vector3.Scale(_ls, p) + _lp;
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            return Vector3.Divide(Quaternion.Inverse(_lr) * (p - _lp), _ls);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    // The one frame-loop call the host makes, and the bookkeeping behind objects and their messages.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<(Object obj, float at)> Delayed = new List<(Object, float)>();

        public static void Frame(float deltaTime)
        {
            // Scaled and unscaled delta get the same value, as if Time.timeScale were always 1;
            // this stub has no timeScale.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            var behaviours = Live().ToList();
            foreach (var mb in behaviours)
                if (!mb.started && Runs(mb)) { mb.started = true; mb.Send("Start"); }
            foreach (var mb in behaviours)
                if (Runs(mb)) mb.Send("Update");

            // OnGUI runs once per frame, with a Repaint event only; Unity calls it at least twice
            // per frame (Layout, then Repaint) and again for each input event.
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            foreach (var mb in Live().ToList())
                if (mb.started && Runs(mb)) mb.Send("OnGUI");

            foreach (var d in Delayed.Where(d => d.at <= Time.time).ToList())
            {
                Delayed.Remove(d);
                DestroyNow(d.obj);
            }
        }

        private static IEnumerable<MonoBehaviour> Live() =>
            Objects.ToList().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>().ToList());
        private static bool Runs(MonoBehaviour mb) => mb && mb.enabled && mb.gameObject.activeInHierarchy;

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) go.Propagate(false);
                DestroyTree(go);
                go.transform.SetParentRaw(null);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform is silently ignored here; Unity refuses it too, but logs
                // an error.
                if (c is Transform) return;
                c.Removed();
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
                c.destroyed = true;
            }
            go.destroyed = true;
            Objects.Remove(go);
        }

        // Loading a scene destroys every root object not kept by DontDestroyOnLoad.
        internal static void UnloadScene()
        {
            foreach (var go in Objects.ToList())
                if (go && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
        }

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!(original is GameObject source))
            {
                // A component passed here is copied alone: the copy keeps the original's
                // gameObject and joins no component list, unlike Unity, which clones the whole
                // game object and returns the matching component. Reference-type fields, such as a
                // material's property dictionary, stay shared with the original.
                var copy = original.CloneRaw();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CopyTree(source, map);
            // References inside the copied hierarchy point at the copies, as in the engine.
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            root.name = source.name + "(Clone)";
            root.transform.SetParentRaw(parent);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy)
            {
                root.SetActiveRaw(false);
                root.SetActive(true);
            }
            return root;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.SetActiveRaw(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private unserialized ones included, whereas
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // initial values.
                var cc = (Component)c.CloneRaw();
                cc.gameObject = copy;
                cc.Instantiated();
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
            return copy;
        }

        /// <summary>
        /// References are redirected in every non-readonly field, not only serialized ones as in
        /// Unity. Only single objects and arrays are handled, so a List of objects still points at
        /// the originals, where Unity would remap a serialized list.
        /// </summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsInitOnly) continue;
                    var value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                    else if (value is Object[] array && array.Any(e => e != null && map.ContainsKey(e)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] != null && map.TryGetValue(copy[i], out var m)) copy[i] = m;
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v.x == x && v.y == y && v.z == z;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);
        public string ToString(string format) => ToString(format, CultureInfo.InvariantCulture);
        public string ToString(string format, IFormatProvider provider)
        {
            format = string.IsNullOrEmpty(format) ? "F2" : format;
            return $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)})";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            double h = degrees * Mathf.Deg2Rad * 0.5;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }
        // The engine's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var f = forward.normalized;
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(up, f).normalized;
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Vector3.forward, f).normalized;
            var u = Vector3.Cross(f, r);
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22, s;
            if (trace > 0f)
            {
                s = Mathf.Sqrt(trace + 1f) * 2f;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            if (m00 > m11 && m00 > m22)
            {
                s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override bool Equals(object o) => o is Color c && c.r == r && c.g == g && c.b == b && c.a == a;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : Rng.Next(min, max);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Encapsulate(Vector3 p)
        {
            var lo = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
            var hi = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored, so every call replaces uv; in Unity, channel 1 and up fill uv2
        /// and onwards.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// The submesh is ignored and the whole triangle list replaced; Unity keeps one triangle
        /// list per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateNormals()
        {
            normals = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var n = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                normals[a] += n; normals[b] += n; normals[c] += n;
            }
            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
        }
        public void RecalculateBounds()
        {
            bounds = vertices.Length > 0 ? new Bounds(vertices[0], Vector3.zero) : default;
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props;
        // A material of a shader with these properties, all unset.
        public Material(string name, params string[] properties)
        {
            this.name = name;
            _props = properties.ToDictionary(p => p, p => (object)null);
        }
        public Material(Material source)
        {
            name = source.name;
            _props = new Dictionary<string, object>(source._props);
        }
        public bool HasProperty(string property) => _props.ContainsKey(property);
        public void SetTexture(string property, Texture t) => _props[property] = t;
        public void SetColor(string property, Color c) => _props[property] = c;
        public void SetFloat(string property, float f) => _props[property] = f;
        public Texture GetTexture(string property) => _props.TryGetValue(property, out var v) ? v as Texture : null;
        public Color GetColor(string property) => _props.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m._props) _props[kv.Key] = kv.Value;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private static Texture2D _white, _black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// format and mipChain are ignored: pixels are plain Color values starting as clear black,
        /// and no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture => _white ?? (_white = Filled("white", Color.white));
        public static Texture2D blackTexture => _black ?? (_black = Filled("black", Color.black));
        private static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }

        /// <summary>
        /// An array of the wrong length is partly applied or cut short here; Unity rejects a pixel
        /// count that differs from width times height.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        /// <summary>
        /// Coordinates outside the texture are neither clamped nor wrapped as in Unity; they index
        /// the flat array directly, so they read from another row or throw.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        /// <summary>
        /// Empty: pixels live only in this array, where Unity would upload them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, volume = 1f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only records whether a clip is set; isPlaying never turns false again, unlike Unity,
        /// where it does once the clip ends or playback is stopped.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        // The game stand-in fills what Load finds.
        public static void Add(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class PhysicsMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }

    public static class Physics
    {
        // Rays meet the enabled box colliders of active objects on the masked layers.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var dir = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var t = box.transform;
                var o = t.InverseTransformPoint(origin) - box.center;
                var d = t.InverseTransformPoint(origin + dir) - box.center - o;
                var half = box.size * 0.5f;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                var normal = Vector3.zero;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                    float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float ha = axis == 0 ? half.x : axis == 1 ? half.y : half.z;
                    if (Math.Abs(da) < 1e-9f) { miss = oa < -ha || oa > ha; continue; }
                    float t1 = (-ha - oa) / da, t2 = (ha - oa) / da;
                    float sign = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                    if (t1 > enter)
                    {
                        enter = t1;
                        normal = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
                    }
                    exit = Math.Min(exit, t2);
                }
                if (miss || enter > exit || enter < 0f || enter > best) continue;
                best = enter;
                any = true;
                hitInfo = new RaycastHit { point = origin + dir * enter, normal = (t.rotation * normal).normalized, distance = enter, collider = box };
            }
            return any;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first enabled camera on an active object and ignores tags; Unity's main is the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; richText = other.richText; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        // What this frame drew: a label's text, or null for a texture.
        public static readonly List<(Rect rect, string text)> Drawn = new List<(Rect, string)>();
        /// <summary>
        /// Nothing is drawn and the image is dropped, only the rectangle is recorded; Label
        /// likewise ignores its style.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add((position, null));
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text));
    }

    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static string activeScene { get; private set; } = "";
        /// <summary>
        /// Unloads at once and loads no objects; in Unity the load completes in the next frame, so
        /// the old objects live until then.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            EngineLoop.UnloadScene();
            activeScene = sceneName;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        // Set by the host, which plays the keyboard.
        public bool isPressed { get; set; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// Never null here; in the Input System it is null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : (_keys[key] = new KeyControl());
    }
}
