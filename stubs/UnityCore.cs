// Stand-in for Unity's object model (UnityEngine): objects, game objects, components, transforms, time,
// the frame loop (OnDestroy included) and plain rigid-body physics. Written for this project from what src/ calls, not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        private static int _ids;
        private readonly int _id = ++_ids;
        private int _cloneId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _cloneId != 0 ? _cloneId : _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Uses the short type name, where Unity writes the full one, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Assets are copied field by field; a type with arrays of its own copies them in OnCloned.
        protected internal virtual void OnCloned() { }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, true, Tuple.Create(position, rotation));

        private static T Clone<T>(T original, Transform parent, bool stays, Tuple<Vector3, Quaternion> at) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (T)original.MemberwiseClone();
                copy._cloneId = ++_ids;
                copy.name = original.name + "(Clone)";
                copy.OnCloned();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CloneTree(src, map);
            clone.name = src.name + "(Clone)";
            foreach (var pair in map) GameObject.CopyFields(pair.Key, pair.Value, map);
            Transform t = clone.transform;
            if (at != null) { t.localPosition = at.Item1; t.localRotation = at.Item2; }
            else if (parent == null) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            if (parent != null) t.SetParent(parent, stays);
            else Loop.Wake(clone);
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        public static void Destroy(Object obj) { if (obj != null) Loop.Doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj != null) obj.Kill(); }
        /// <summary>
        /// Does nothing here; Unity moves the object's root into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Kill() { destroyed = true; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the object: Unity's CreateInstance also sends Awake and OnEnable, and
        /// this stub sends neither.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        private bool _active = true;
        internal readonly List<Component> comps = new List<Component>();
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Loop.Attach(this, transform);
            foreach (Type c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }
        private GameObject(Transform t) { transform = t; }

        // The first active object of that name.
        public static GameObject Find(string name)
            => Loop.All.OfType<Transform>().Select(t => t.go).FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Only Awake is ever sent on activation; Unity also sends OnEnable when an object
            // becomes active and OnDisable when it goes inactive, and this stub sends neither.
            if (activeInHierarchy) Loop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Loop.Attach(this, c);
            if (activeInHierarchy) Loop.Wake(this);
            return c;
        }

        internal IEnumerable<Component> Live => comps.Where(c => !c.destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Live.OfType<T>());
            foreach (Transform c in go.transform.kids.ToArray()) Collect(c.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void Kill()
        {
            foreach (Transform c in transform.kids.ToArray()) c.gameObject.Kill();
            foreach (Component c in comps) { Loop.Destroyed(c); c.destroyed = true; }
            transform.SetParent(null, false);
            base.Kill();
            Loop.All.RemoveAll(c => ReferenceEquals(c.go, this));
        }

        // A copy of the hierarchy: objects, transforms and empty components of the same types, paired in map.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var t = (Transform)Activator.CreateInstance(src.transform.GetType(), true);
            var go = new GameObject(t) { name = src.name, layer = src.layer, _active = src._active };
            Loop.Attach(go, t);
            map[src] = go;
            map[src.transform] = t;
            foreach (Component c in src.Live)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                Loop.Attach(go, n);
                map[c] = n;
            }
            t.Copy(src.transform);
            foreach (Transform k in src.transform.kids) CloneTree(k.gameObject, map).transform.Adopt(t);
            return go;
        }

        // Copies what Unity would serialize, pointing references inside the copied hierarchy at the copy's own.
        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject) return;
            for (Type type = from.GetType(); type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly) continue;
                    bool own = type.Assembly == typeof(Object).Assembly;
                    if (!own && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (own && f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (Copy(f.GetValue(from), map, out object v)) f.SetValue(to, v);
                }
        }

        private static bool Copy(object v, Dictionary<Object, Object> map, out object r)
        {
            r = v;
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return true;
            if (v is Object o) { r = map.TryGetValue(o, out Object m) ? m : o; return true; }
            Type t = v.GetType();
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (Copy(a.GetValue(i), map, out object e)) n.SetValue(e, i);
                r = n;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var n = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) n.Add(Copy(e, map, out object c) ? c : null);
                r = n;
                return true;
            }
            if (!t.IsValueType && (t.Attributes & TypeAttributes.Serializable) == 0) return false;
            object copy = t.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(t);
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Copy(f.GetValue(v), map, out object e)) f.SetValue(copy, e);
            r = copy;
            return true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        internal override void Kill()
        {
            // Destroying a Transform here destroys its whole game object, whereas Unity refuses to
            // destroy a Transform component and logs an error instead.
            if (this is Transform) { go.Kill(); return; }
            Loop.Destroyed(this);
            base.Kill();
            go.comps.Remove(this);
            Loop.All.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> kids = new List<Transform>();
        private Vector3 _lp, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public Transform GetChild(int index) => kids[index];
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?.kids.Remove(this);
            _parent = p;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _ls = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (go.activeInHierarchy) Loop.Wake(go);
        }
        internal void Adopt(Transform p) { _parent = p; p.kids.Add(this); }
        internal void Copy(Transform t) { _lp = t._lp; _lr = t._lr; _ls = t._ls; }
        public void SetAsLastSibling() { if (_parent != null) { _parent.kids.Remove(this); _parent.kids.Add(this); } }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }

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

        public Matrix4x4 localToWorldMatrix
            => _parent == null ? Matrix4x4.TRS(_lp, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(_lp, _lr, _ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        // By name among the children, or by a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.kids.FirstOrDefault(k => k.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t._parent) if (t == p) return true; return false; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta;
    }

    public static class Time
    {
        public static float time, deltaTime, fixedDeltaTime = 0.02f;
        public static int frameCount;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public float mass = 1f, linearDamping, angularDamping = 0.05f;
        public bool useGravity = true, isKinematic;
        private Vector3 _com;
        private bool _comSet;
        private Vector3 _accel, _spin;

        /// <summary>
        /// An unset centre of mass reads as zero here, whereas Unity computes it from the body's
        /// colliders.
        /// </summary>
        public Vector3 centerOfMass { get => _comSet ? _com : Vector3.zero; set { _com = value; _comSet = true; } }

        // VelocityChange and Impulse change the velocity at once, Force and Acceleration over the next step.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else _accel += mode == ForceMode.Force ? force / mass : force;
        }
        /// <summary>
        /// Force and Impulse torque are divided by mass here, whereas Unity divides torque by the
        /// body's inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange) angularVelocity += torque;
            else if (mode == ForceMode.Impulse) angularVelocity += torque / mass;
            else _spin += mode == ForceMode.Force ? torque / mass : torque;
        }

        /// <summary>
        /// Only velocity, damping and gravity are integrated, and no collider is tested, so bodies
        /// pass through each other and through colliders, unlike under Unity's physics.
        /// </summary>
        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                linearVelocity += (_accel + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                linearVelocity *= Mathf.Clamp01(1f - linearDamping * dt);
                angularVelocity += _spin * dt;
                angularVelocity *= Mathf.Clamp01(1f - angularDamping * dt);
                transform.position += linearVelocity * dt;
                float turn = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
                if (turn > 0f) transform.rotation = Quaternion.AngleAxis(turn, angularVelocity) * transform.rotation;
            }
            _accel = _spin = Vector3.zero;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        // Whether a world point lies inside the box.
        public bool Holds(Vector3 worldPoint)
        {
            Vector3 p = transform.InverseTransformPoint(worldPoint) - center;
            return Mathf.Abs(p.x) <= size.x / 2f && Mathf.Abs(p.y) <= size.y / 2f && Mathf.Abs(p.z) <= size.z / 2f;
        }
    }

    // The stand-in's frame loop: the host calls Frame, which runs one frame of 1/50 s.
    public static class Loop
    {
        internal static readonly List<Component> All = new List<Component>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        public static event Action BeforeFixedUpdate;

        internal static void Attach(GameObject go, Component c)
        {
            c.go = go;
            go.comps.Add(c);
            All.Add(c);
        }

        // Awake, once, for every component of the hierarchy that is active in it.
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.comps.ToArray())
                if (!c.awoken && !c.destroyed) { c.awoken = true; Send(c, "Awake"); }
            foreach (Transform k in go.transform.kids.ToArray()) Wake(k.gameObject);
        }

        // OnDestroy, once, for a behaviour that woke, as it is destroyed.
        internal static void Destroyed(Component c)
        {
            if (c is MonoBehaviour && c.awoken && !c.destroyed) Send(c, "OnDestroy");
        }

        private static void Send(Component c, string message)
        {
            MethodInfo m;
            lock (Messages)
                if (!Messages.TryGetValue((c.GetType(), message), out m))
                {
                    for (Type t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    Messages[(c.GetType(), message)] = m;
                }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }

        private static void Broadcast(string message)
        {
            foreach (Component c in All.ToArray())
                if (c is MonoBehaviour b && !b.destroyed && b.awoken && b.isActiveAndEnabled) Send(b, message);
        }

        public static void Frame()
        {
            float dt = 0.02f;
            Time.deltaTime = dt;
            // Any value written to Time.fixedDeltaTime is overwritten every frame, whereas in
            // Unity it is a setting that keeps its value; FixedUpdate also runs exactly once per
            // frame here.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            BeforeFixedUpdate?.Invoke();
            Broadcast("FixedUpdate");
            foreach (Component c in All.ToArray())
                if (c is Rigidbody r && !r.destroyed && r.gameObject.activeInHierarchy) r.Step(dt);
            // No Start message is ever sent, unlike Unity, which calls Start once before a
            // behaviour's first Update.
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            Broadcast("OnGUI");
            // What OnDestroy destroys in turn goes in the same frame.
            while (Doomed.Count > 0)
            {
                Object[] now = Doomed.ToArray();
                Doomed.Clear();
                foreach (Object o in now) o.Kill();
            }
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            for (int i = 0, n = Mathf.RoundToInt(seconds * 50f); i < n; i++) Frame();
        }
    }
}
