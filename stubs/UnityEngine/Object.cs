// Stand-in for the Unity engine's object model (not the engine): objects, components, the
// hierarchy, Instantiate/Destroy and the frame loop that the engine would run (Loop.Frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Removes the object at once, so OnDestroy runs inside this call; Unity delays destruction
    /// until after the current Update loop.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) { return o != null && !o.destroyed; }

        public static void Destroy(Object o)
        {
            if (!o) return;
            var go = o as GameObject;
            if (go != null) go.DestroyAll();
            else ((Component)o).gameObject.RemoveComponent((Component)o);
        }

        /// <summary>
        /// Empty here, unlike Unity, which keeps the object alive through scene loads; Loop.Reset
        /// destroys it with the rest.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            // Takes only the first component of type T on each active GameObject, where Unity
            // returns every matching component.
            return GameObject.all.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<T>()).Where(c => c != null).ToArray();
        }

        /// <summary>Copies a GameObject (or a component's GameObject) with its children and components;
        /// references into the copied hierarchy point at the copies. The copy is active.</summary>
        public static Object Instantiate(Object original)
        {
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = source.CopyTree(null, map);
            copy.name = source.name + "(Clone)";
            // Every instance field, private or not, is carried over by MemberwiseClone and
            // remapped; Unity copies only serialized fields.
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, Remap(f.GetValue(c), map));
            // The clone is always made active, whereas Unity gives it the original's active state.
            copy.activeSelf = true;
            copy.Activate();
            return original is GameObject ? copy : map[original];
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            var o = value as Object;
            if (o != null && map.ContainsKey(o)) return map[o];
            // Only generic lists get remapped copies; arrays stay shared with the original, while
            // a Unity clone gets its own remapped arrays.
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        internal Object Clone() { return (Object)MemberwiseClone(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { gameObject.SendMessage(method, value, options); }
        public void SendMessage(string method, SendMessageOptions options) { gameObject.SendMessage(method, null, options); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            Loop.coroutines.Add(c);
            c.Step();
            return c;
        }

        internal object Message(string method, params object[] args)
        {
            var m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(x => x.Name == method && x.GetParameters().Length <= args.Length)
                .OrderByDescending(x => x.GetParameters().Length).FirstOrDefault();
            if (m == null) return null;
            try { return m.Invoke(this, args.Take(m.GetParameters().Length).ToArray()) ?? this; }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;

        /// <summary>
        /// Only WaitForSeconds and WWW hold the coroutine back; any other yield, a nested Coroutine
        /// included, resumes it next frame, where Unity waits for a yielded coroutine to finish.
        /// </summary>
        internal void Step()
        {
            var wait = routine.Current;
            if (wait is WaitForSeconds && Time.timeSinceLevelLoad < ((WaitForSeconds)wait).until) return;
            if (wait is WWW && !((WWW)wait).isDone) return;
            done = !routine.MoveNext();
            if (routine.Current is WaitForSeconds) ((WaitForSeconds)routine.Current).until = Time.timeSinceLevelLoad + ((WaitForSeconds)routine.Current).seconds;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }
        public int layer;
        public bool activeSelf { get; internal set; }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            activeSelf = true;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
        }

        internal bool activeInHierarchy { get { return activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public static GameObject Find(string name) { return all.FirstOrDefault(g => g.name == name && g.activeInHierarchy); }

        public T AddComponent<T>() where T : Component, new() { return (T)Add(new T()); }

        Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Wake(c as MonoBehaviour);
            return c;
        }

        static void Wake(MonoBehaviour b)
        {
            if (b == null) return;
            if (!b.awoken) { b.awoken = true; b.Message("Awake"); }
            if (b.enabled) b.Message("OnEnable");
        }

        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }
        internal IEnumerable<MonoBehaviour> behaviours { get { return components.OfType<MonoBehaviour>().ToList(); } }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var before = Tree().Where(g => g.activeInHierarchy).ToList();
            activeSelf = value;
            if (value) Activate();
            else foreach (var b in before.SelectMany(g => g.behaviours)) if (b.enabled) b.Message("OnDisable");
        }

        internal void Activate()
        {
            foreach (var g in Tree().Where(g => g.activeInHierarchy)) foreach (var b in g.behaviours) Wake(b);
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (var g in child.gameObject.Tree()) yield return g;
        }

        /// <summary>
        /// Reaches behaviours on inactive objects too, unlike Unity, which sends no messages to
        /// inactive objects.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            var args = value == null ? new object[0] : new[] { value };
            bool received = false;
            foreach (var b in behaviours) received |= b.Message(method, args) != null;
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.Log("SendMessage " + method + " has no receiver!");
        }

        internal void RemoveComponent(Component c)
        {
            var b = c as MonoBehaviour;
            // Only OnDestroy is sent; Unity calls OnDisable first on an enabled behaviour of an
            // active object.
            if (b != null && b.awoken) b.Message("OnDestroy");
            components.Remove(c);
            c.destroyed = true;
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyAll();
            foreach (var c in components.ToList()) if (c != transform) RemoveComponent(c);
            transform.parent = null;
            destroyed = transform.destroyed = true;
            all.Remove(this);
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var c in components.Where(c => c != transform))
            {
                var cc = (Component)c.Clone();
                var b = cc as MonoBehaviour;
                if (b != null) b.awoken = b.started = false;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children) child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }
    }

    /// <summary>Position and rotation relative to the parent; children follow their parent.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return _parent; }
            set
            {
                var p = position; var r = rotation;
                if (_parent != null) _parent.children.Remove(this);
                _parent = value;
                if (_parent != null) _parent.children.Add(this);
                position = p; rotation = r;
            }
        }

        /// <summary>
        /// Transforms here have no scale, so world position ignores it, unlike Unity, where the
        /// parents' scale applies too.
        /// </summary>
        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition; }
            set { localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }

        public IEnumerator GetEnumerator() { return children.GetEnumerator(); }
    }

    /// <summary>What the engine's player loop does, one call a frame.</summary>
    public static class Loop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Start before a behaviour's first Update, Update on enabled behaviours of active
        /// objects, then the coroutines resume.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.timeSinceLevelLoad += dt;
            foreach (var b in GameObject.all.ToList().SelectMany(g => g.behaviours))
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started) { b.started = true; b.Message("Start"); }
                b.Message("Update");
            }
            foreach (var c in coroutines.ToList())
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else c.Step();
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Ends the running scene: every object destroyed, the level clock back at zero.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.all.Where(g => g.transform.parent == null).ToList()) g.DestroyAll();
            coroutines.Clear();
            Time.timeSinceLevelLoad = 0;
        }
    }
}
