// Stand-in for the Unity engine's core (UnityEngine): objects, the hierarchy, cloning and the frame loop, plain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) => this.order = order; }

    public class Object
    {
        internal bool destroyed, keep;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b) => (object)a == b || (!Alive(a) && !Alive(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (o) Engine.pending.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) => Engine.Kill(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var t = o is GameObject g ? g.transform : o is Component c ? c.transform : null;
            while (t && t.parent) t = t.parent;
            (t ? t.gameObject : o).keep = true;
        }
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, position, rotation);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var c = t.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        protected internal virtual void OnAdded() { }
    }

    public class Behaviour : Component
    {
        internal bool en = true;
        public virtual bool enabled
        {
            get => en;
            set
            {
                if (en == value) return;
                en = value;
                if (this is MonoBehaviour mb && go.activeInHierarchy && mb.awoken) Engine.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => en && go && go.activeInHierarchy;
    }

    public class Coroutine { }
    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float s; public WaitForSeconds(float seconds) => s = seconds; }
    public class WaitForFixedUpdate : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal class Routine { public IEnumerator e; public object wait; public float until; public int frame, fixedFrame; }
        internal readonly List<Routine> routines = new();
        public Coroutine StartCoroutine(IEnumerator e)
        {
            var r = new Routine { e = e };
            if (Engine.Advance(this, r)) routines.Add(r);
            return new Coroutine();
        }
        // Dropped without running their finally blocks, as Unity does.
        public void StopAllCoroutines() => routines.Clear();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new();
        internal bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = (Transform)Raw(typeof(Transform)); Engine.objects.Add(this); }
        internal Component Raw(Type t) { var c = (Component)Activator.CreateInstance(t, true); c.go = this; comps.Add(c); return c; }
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.go.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (active == v) return;
            bool was = activeInHierarchy;
            active = v;
            Engine.Changed(this, was);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = Raw(t);
            c.OnAdded();
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }
        public bool CompareTag(string t) => tag == t;
        public T GetComponent<T>() { foreach (var c in comps) if (c && c is T t) return t; return default; }
        public T[] GetComponents<T>() => comps.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                foreach (var c in g.comps) if (c && c is T t) l.Add(t);
                foreach (var k in g.transform.kids.ToArray()) Walk(k.go);
            }
            Walk(this);
            return l.ToArray();
        }
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform p;
        [NonSerialized] internal List<Transform> kids = new();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        public Transform parent { get => p; set => SetParent(value); }
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p ? p.TransformPoint(lp) : lp; set => lp = p ? p.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => p ? p.rotation * lr : lr; set => lr = p ? Quaternion.Inverse(p.rotation) * value : value; }
        public Vector3 lossyScale => p ? Vector3.Scale(p.lossyScale, ls) : ls;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 v) { var l = lp + lr * Vector3.Scale(ls, v); return p ? p.TransformPoint(l) : l; }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var l = Quaternion.Inverse(lr) * ((p ? p.InverseTransformPoint(w) : w) - lp);
            return new Vector3(l.x / ls.x, l.y / ls.y, l.z / ls.z);
        }
        public bool IsChildOf(Transform t) { for (var x = this; x; x = x.p) if (x == t) return true; return false; }
        public void SetParent(Transform np) => SetParent(np, true);
        public void SetParent(Transform np, bool worldPositionStays)
        {
            bool was = go.activeInHierarchy;
            var pos = position; var rot = rotation;
            if (p) p.kids.Remove(this);
            p = np;
            if (np) np.kids.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            Engine.Changed(go, was);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object m) { var s = m?.ToString(); Console.WriteLine(s); Logged?.Invoke(s); }
        /// <summary>
        /// Warnings and errors come out here as plain log lines with no log type kept, unlike
        /// Unity, which records each message's type.
        /// </summary>
        public static void LogWarning(object m) => Log(m);
        public static void LogError(object m) => Log(m);
        /// <summary>
        /// Only the exception's type and message are logged here, without the stack trace that
        /// Unity prints.
        /// </summary>
        public static void LogException(Exception e) => Log($"{e.GetType().FullName}: {e.Message}");
    }

    // IMGUI, as far as the mod's own screen text goes: what was drawn in the last frame is kept.
    public static class GUI
    {
        static List<string> drawing;
        // The text drawn in the last frame, for the start and the tests.
        public static IReadOnlyList<string> Shown { get; private set; } = new List<string>();
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Only the text is recorded, and the rectangle and GUI.color are ignored and nothing is
        /// drawn, whereas Unity draws the label.
        /// </summary>
        public static void Label(Rect r, string text) => drawing?.Add(text);
        internal static void Begin() => drawing = new List<string>();
        internal static void End() { Shown = drawing; drawing = null; }
    }

    /// <summary>
    /// This stub fixes the size at 1920 by 1080 whatever the window, unlike Unity, which reports
    /// the current screen size.
    /// </summary>
    public static class Screen { public static int width => 1920; public static int height => 1080; }

    // The stand-in's own frame loop: Step runs one frame, Run many, Reset unloads the scene.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<(Object o, float at)> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> found = new();

        public static List<T> All<T>() where T : Component
        {
            var l = new List<T>();
            foreach (var g in objects.ToArray())
                if (g && g.activeInHierarchy) foreach (var c in g.comps) if (c && c is T t) l.Add(t);
            return l;
        }

        public static void Run(float seconds, float dt = 0.02f) { for (float end = Time.time + seconds - dt * 0.5f; Time.time < end;) Step(dt); }

        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt; Time.time += dt; Time.frameCount++;
            var bs = All<MonoBehaviour>().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var b in bs) if (b && !b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
            Each(bs, "Update");
            Routines(false);
            // FixedUpdate is never sent in this stub, and physics advances exactly once per frame
            // by the frame's own dt, after Update and the yield-null and WaitForSeconds
            // coroutines. Unity instead steps physics at its fixed timestep, zero or more times,
            // before Update.
            Physics.Simulate(dt);
            Routines(true);
            Each(bs, "LateUpdate");
            GUI.Begin();
            // OnGUI is sent once per frame here, while Unity sends it once for every GUI event,
            // layout and repaint included.
            Each(bs, "OnGUI");
            GUI.End();
            foreach (var d in pending.ToArray())
                if (d.at <= Time.time) { pending.Remove(d); Kill(d.o); }
        }

        // Unloads the scene: everything but DontDestroyOnLoad objects goes.
        public static void Reset()
        {
            foreach (var g in objects.ToArray()) if (g && !g.transform.parent && !g.keep) Kill(g);
            pending.RemoveAll(d => !d.o);
        }

        static void Each(List<MonoBehaviour> bs, string msg) { foreach (var b in bs) if (b && b.isActiveAndEnabled) Call(b, msg); }

        static void Routines(bool fixedPhase)
        {
            foreach (var b in All<MonoBehaviour>())
                foreach (var r in b.routines.ToArray())
                {
                    bool due = fixedPhase
                        ? r.wait is WaitForFixedUpdate && r.fixedFrame != Time.frameCount
                        : r.wait is WaitForSeconds ? Time.time >= r.until : r.wait is not WaitForFixedUpdate && r.frame != Time.frameCount;
                    if (!due || !b.routines.Contains(r)) continue;
                    if (fixedPhase) r.fixedFrame = Time.frameCount;
                    if (!Advance(b, r)) b.routines.Remove(r);
                }
        }

        // Runs a coroutine to its next yield; false once it has ended or thrown (the throw is logged).
        internal static bool Advance(MonoBehaviour b, MonoBehaviour.Routine r)
        {
            r.frame = Time.frameCount;
            try { if (!r.e.MoveNext()) return false; }
            catch (Exception e) { Debug.LogException(e); return false; }
            r.wait = r.e.Current;
            if (r.wait is WaitForSeconds w) r.until = Time.time + w.s;
            return true;
        }

        internal static void Call(MonoBehaviour b, string msg)
        {
            var key = (b.GetType(), msg);
            if (!found.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || !mb) return;
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (mb && mb.en && mb.go.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void Changed(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (now && !was) Activate(g);
            if (was && !now) Deactivate(g, true);
        }

        static void Activate(GameObject g)
        {
            if (!g.active) return;
            foreach (var c in g.comps.ToArray()) Wake(c);
            foreach (var k in g.transform.kids.ToArray()) Activate(k.go);
        }

        static void Deactivate(GameObject g, bool root)
        {
            if (!root && !g.active) return;
            foreach (var c in g.comps.ToArray())
                if (c is MonoBehaviour mb && mb) { mb.routines.Clear(); if (mb.awoken && mb.en) Call(mb, "OnDisable"); }
            foreach (var k in g.transform.kids.ToArray()) Deactivate(k.go, false);
        }

        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                bool act = g.activeInHierarchy;
                foreach (var k in g.transform.kids.ToArray()) Kill(k.go);
                foreach (var c in g.comps.ToArray()) End(c, act);
                if (g.transform.p) g.transform.p.kids.Remove(g.transform);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                End(c, c.go.activeInHierarchy);
                c.go.comps.Remove(c);
            }
            o.destroyed = true;
        }

        static void End(Component c, bool act)
        {
            if (c is MonoBehaviour mb)
            {
                mb.routines.Clear();
                if (act && mb.en && mb.awoken) Call(mb, "OnDisable");
                if (mb.awoken) Call(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        // Instantiate: a new instance of every component, its serialised fields copied, references inside the
        // clone pointed at the clones, and Awake/OnEnable once the clone is active.
        internal static Object Clone(Object o, Transform parent, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            if (o is ScriptableObject so)
            {
                var s = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                Copy(so, s, map);
                s.name = so.name + "(Clone)";
                return s;
            }
            var src = o is GameObject g0 ? g0 : ((Component)o).go;
            var root = Build(src, parent, map);
            foreach (var kv in map) if (kv.Key is Component c) Copy(c, kv.Value, map);
            root.name = src.name + "(Clone)";
            if (pos.HasValue) root.transform.position = pos.Value;
            if (rot.HasValue) root.transform.rotation = rot.Value;
            if (root.activeInHierarchy) Activate(root);
            return map[o];
        }

        static GameObject Build(GameObject s, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(s.name) { layer = s.layer, tag = s.tag, active = s.active };
            map[s] = g; map[s.transform] = g.transform;
            g.transform.p = parent;
            if (parent) parent.kids.Add(g.transform);
            foreach (var c in s.comps) if (c && c is not Transform) map[c] = g.Raw(c.GetType());
            foreach (var k in s.transform.kids) Build(k.go, g.transform, map);
            return g;
        }

        static void Copy(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).en = fb.en;
            bool builtIn = from is not MonoBehaviour && from is not ScriptableObject && from.GetType().Namespace?.StartsWith("UnityEngine") == true;
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!builtIn && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serialisable(f.FieldType))) continue;
                    f.SetValue(to, Map(f.GetValue(from), map));
                }
        }

        static bool Serialisable(Type t) =>
            t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray || typeof(Events.UnityEvent).IsAssignableFrom(t)
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            || (t.IsSerializable && t.Namespace?.StartsWith("System") != true);

        static object Map(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object u: return map.TryGetValue(u, out var c) ? c : u;
                case Events.UnityEvent e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var n = (Array)a.Clone();
                    for (int i = 0; i < n.Length; i++) n.SetValue(Map(a.GetValue(i), map), i);
                    return n;
                case IList l when v.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(Map(x, map));
                    return nl;
                // Instances of [Serializable] classes, including such elements inside arrays and
                // lists, stay shared with the original here, whereas Unity's Instantiate gives the
                // clone its own copies.
                default: return v;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}
