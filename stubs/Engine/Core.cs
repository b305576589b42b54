// Stand-in for the engine's scene: objects, game objects, components, behaviours and transforms.
// A plain replacement written for the add-ons' calls, not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;

        public string name
        {
            get { return objectName ?? ((this as Component)?.gameObject?.name ?? ""); }
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed, yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public static implicit operator bool(Object o) { return o != null; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Deferred to the end of the frame, as in the engine.
        public static void Destroy(Object obj)
        {
            if (obj != null) Scene.pendingDestroy.Add(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in Scene.objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T t) return t;
                foreach (Component c in go.components)
                    if (c is T ct && !c.destroyed) return ct;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            return Scene.objects.Where(go => !go.destroyed && (includeInactive || go.activeInHierarchy)).SelectMany(go => go.components)
                .Where(c => c is T && !c.destroyed).Cast<T>().ToArray();
        }

        // A copy of the object and its components' fields.
        public static Object Instantiate(Object original)
        {
            // The copy keeps the original's parent and name, unlike Unity, where Instantiate
            // without a parent puts the clone at the root and adds (Clone) to its name.
            if (original is Component comp) return Scene.Copy(comp.gameObject, comp.gameObject.transform.parent).GetComponent(comp.GetType());
            if (original is GameObject go) return Scene.Copy(go, go.transform.parent);
            return (Object)original.MemberwiseClone();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Scene.objects.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) Scene.Awaken(b);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public T[] GetComponents<T>() { return components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray(); }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) Scene.ActiveChanged(this, !was);
        }

        public static GameObject Find(string name)
        {
            // The name must match exactly, unlike Unity, which also accepts a slash-separated
            // path.
            return Scene.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        }

        public static GameObject FindWithTag(string tag)
        {
            // A tag that is not defined gives null in this stub, unlike Unity, which throws.
            return Scene.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.tag == tag);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject?.transform; } }
        public T GetComponent<T>() { return gameObject == null ? default(T) : gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject != null && gameObject.activeInHierarchy && !destroyed)
                    Scene.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool isActiveAndEnabled { get { return isEnabled && awoken && !destroyed && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        internal double resumeAt;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<KeyValuePair<double, string>> invokes = new List<KeyValuePair<double, string>>();
        public bool useGUILayout { get; set; } = true;

        public void Invoke(string methodName, float time)
        {
            invokes.Add(new KeyValuePair<double, string>(Time.timeAsDouble + time, methodName));
        }

        // The routine runs to its first yield now, then on from frame to frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine();
            co.routines.Push(routine);
            coroutines.Add(co);
            Scene.Step(co);
            return co;
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// Position is stored as set, so moving a parent leaves its children in place. In Unity, a
        /// child's world position follows its parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }


        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 localEulerAngles
        {
            // This is the same as the world angles, whatever the parent, unlike Unity, where local
            // angles are relative to the parent.
            get { return eulerAngles; }
            set { eulerAngles = value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            // worldUp is ignored in this stub, unlike Unity, which uses it to orient the up axis.
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir);
        }
    }

    // The scene and its frame: the engine's player loop as far as the add-ons need it.
    public static class Scene
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), System.Reflection.MethodInfo> messages = new Dictionary<(Type, string), System.Reflection.MethodInfo>();

        // The game's simulation step of a frame, after Update; the renderer, after LateUpdate.
        public static event Action OnSimulationStep;
        public static event Action OnRender;

        public static T FindExact<T>() where T : Component
        {
            foreach (GameObject go in objects)
                foreach (Component c in go.components)
                    if (c.GetType() == typeof(T) && !c.destroyed) return (T)c;
            return null;
        }

        internal static IEnumerable<Behaviour> Behaviours()
        {
            foreach (GameObject go in objects.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b && b.isActiveAndEnabled) yield return b;
        }

        // A message is found by name, whatever its access, on the type or a base type.
        internal static System.Reflection.MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            System.Reflection.MethodInfo m = null;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        public static bool Send(Object target, string name)
        {
            var m = Message(target.GetType(), name);
            if (m == null) return false;
            object result = m.Invoke(target, null);
            if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            return true;
        }

        internal static void Awaken(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
            if (b.enabled && !b.destroyed) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components.ToArray())
                if (c is Behaviour b && b.enabled)
                {
                    if (!nowActive) { if (b.awoken) Send(b, "OnDisable"); }
                    else if (!b.awoken) Awaken(b);
                    else Send(b, "OnEnable");
                }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        internal static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy.tag = original.tag;
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.parent = parent;
            foreach (Component c in original.components.Where(c => !(c is Transform)).ToArray())
            {
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                        if (!typeof(System.Collections.ICollection).IsAssignableFrom(f.FieldType) || f.FieldType.IsArray) f.SetValue(n, f.GetValue(c));
                n.gameObject = copy;
                if (n is Behaviour nb) { nb.awoken = nb.started = false; }
                copy.components.Add(n);
                if (n is Behaviour b && copy.activeInHierarchy) Awaken(b);
            }
            foreach (Transform child in original.transform.children.ToArray()) Copy(child.gameObject, copy.transform);
            return copy;
        }

        internal static void Step(Coroutine co)
        {
            while (co.routines.Count > 0)
            {
                IEnumerator top = co.routines.Peek();
                if (!top.MoveNext()) { co.routines.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) co.resumeAt = Time.timeAsDouble + w.seconds;
                else if (y is IEnumerator nested) { co.routines.Push(nested); continue; }
                else co.resumeAt = Time.timeAsDouble;
                return;
            }
        }

        // One frame: pending Start, Update, the game's step, LateUpdate, due invokes and coroutine steps,
        // OnGUI once per GUI event, then the deferred destroys.
        public static void RunFrame(IList<Event> guiEvents)
        {
            Time.Advance();
            foreach (Behaviour b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in Behaviours()) if (b.started) Send(b, "Update");
            OnSimulationStep?.Invoke();
            foreach (Behaviour b in Behaviours()) if (b.started) Send(b, "LateUpdate");
            OnRender?.Invoke();
            foreach (Behaviour b in Behaviours())
            {
                if (!(b is MonoBehaviour mb)) continue;
                foreach (var due in mb.invokes.Where(i => i.Key <= Time.timeAsDouble + 1e-6).ToList())
                {
                    mb.invokes.Remove(due);
                    var m = mb.GetType().GetMethod(due.Value, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    m?.Invoke(mb, null);
                }
                foreach (Coroutine co in mb.coroutines.ToList())
                {
                    if (co.resumeAt <= Time.timeAsDouble + 1e-6) Step(co);
                    if (co.routines.Count == 0) mb.coroutines.Remove(co);
                }
            }
            foreach (Event e in guiEvents)
            {
                GUI.BeginEvent(e);
                foreach (Behaviour b in Behaviours()) if (b.started) { Event.current = e; GUI.color = Color.white; Send(b, "OnGUI"); }
            }
            Event.current = null;
            FlushDestroy();
        }

        public static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in list) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyNow(c);
                go.destroyed = true;
                go.transform.parent = null;
                objects.Remove(go);
                return;
            }
            if (o is Behaviour b && b.gameObject != null)
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                if (b.awoken) Send(b, "OnDestroy");
            }
            o.destroyed = true;
            if (o is Component comp && comp.gameObject != null && !(o is Transform)) comp.gameObject.components.Remove(comp);
        }

        // Drops every object: a new process's empty scene.
        public static void Clear()
        {
            foreach (GameObject go in objects.ToArray())
            {
                go.destroyed = true;
                foreach (Component c in go.components) c.destroyed = true;
            }
            objects.Clear();
            pendingDestroy.Clear();
            OnSimulationStep = null;
            OnRender = null;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        internal static double timeAsDouble;
        public static float time { get { return (float)timeAsDouble; } }
        public static int frameCount { get; private set; }
        /// <summary>
        /// Time advances by the set deltaTime, which defaults to 1/60, and timeScale has no effect.
        /// In Unity, time and deltaTime come from real frame time scaled by timeScale.
        /// </summary>
        internal static void Advance() { timeAsDouble += deltaTime; frameCount++; }
        public static void Reset() { timeAsDouble = 0; frameCount = 0; deltaTime = 1f / 60f; timeScale = 1f; }
    }

    public sealed class Screen
    {
        /// <summary>
        /// The size is fixed in this stub, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int pixelWidth { get { return Screen.width; } }
        public int pixelHeight { get { return Screen.height; } }
        public RenderTexture targetTexture { get; set; }

        public static Camera main
        {
            // This returns the tagged camera even when it is disabled, unlike Unity, which returns
            // the first enabled camera tagged MainCamera.
            get { GameObject go = GameObject.FindWithTag("MainCamera"); return go?.GetComponent<Camera>(); }
        }

        public static Camera current { get { return main; } }

        // Records into the target texture what was queued for this camera.
        public void Render()
        {
            // Without a target texture nothing happens, unlike Unity, which then renders to the
            // screen.
            if (targetTexture == null) return;
            targetTexture.rendered.Clear();
            if (Graphics.queued.TryGetValue(this, out var list)) { targetTexture.rendered.AddRange(list); list.Clear(); }
        }
    }
}
