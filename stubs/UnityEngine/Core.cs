// Stand-in for the Unity engine (not Unity's code): the object model, the component lifecycle, coroutines and the
// frame loop that the project's scripts run on. Only the members the scripts call; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";
        // a component's name is its object's
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : objectName;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else objectName = value; }
        }

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives only the name; Unity's ToString also appends the type in parentheses, so logged
        /// objects read differently here.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object o)
        {
            if (o) Engine.pendingDestroy.Add(o);
        }
        // After t seconds of scaled time.
        public static void Destroy(Object o, float t)
        {
            if (o) Engine.timedDestroy.Add((Time.time + t, o));
        }
        public static void DestroyImmediate(Object o)
        {
            if (o) o.DestroyNow();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored: results come in root-list and hierarchy order, while Unity sorts by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            Engine.AllObjects().Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => typeof(T) == typeof(GameObject) ? new Object[] { g } : g.components.Where(c => !c.destroyed).ToArray()).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, (Transform)null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is Material material) return new Material(material) as T;
            if (original is Mesh mesh)
                return new Mesh { name = mesh.name, vertices = mesh.vertices, triangles = mesh.triangles, normals = (Vector3[])mesh.normals.Clone(),
                    uv = (Vector2[])mesh.uv.Clone(), colors = (Color[])mesh.colors.Clone(), indexFormat = mesh.indexFormat } as T;
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = GameObject.CloneTree(source, null);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.AwakeTree();
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // The copy is built and awoken as a root and only then reparented, so its Awake and
            // OnEnable see no parent. Unity creates the clone under the parent before those run.
            // The same holds for the overload below.
            T copy = Instantiate(original);
            GameObject go = copy as GameObject ?? (copy as Component).gameObject;
            go.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            Transform t = copy as Transform ?? (copy as GameObject)?.transform ?? (copy as Component).transform;
            t.SetParent(parent, true);
            return copy;
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = GameObject.CloneTree(source, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        internal virtual void DestroyNow() { destroyed = true; }

    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;

        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Matches by name only; Unity treats a name containing '/' as a path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        /// <summary>
        /// An undefined tag just finds nothing here, in this method and the next; Unity throws for
        /// a tag that is not defined.
        /// </summary>
        public static GameObject FindWithTag(string t) => Engine.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == t);
        public static GameObject[] FindGameObjectsWithTag(string t) => Engine.AllObjects().Where(g => g.activeInHierarchy && g.tag == t).ToArray();

        // A primitive with its mesh, renderer and collider, as the engine makes it.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            // Capsule and Cylinder get a MeshCollider here, whereas Unity gives both a
            // CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
        internal bool activeSelf_ = true;
        internal bool keepOnLoad;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public bool isStatic;


        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.roots.Add(this);
        }

        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            bool was = activeInHierarchy;
            activeSelf_ = value;
            if (!was && activeInHierarchy) AwakeTree();
            else if (was && !activeInHierarchy) DisableTree();
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { r.m_Type0, r.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            if (!Engine.loading && activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public Component[] GetComponents() => components.Where(c => !c.destroyed).ToArray();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (Transform child in go.transform.children.ToList()) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject g in child.gameObject.Tree()) yield return g;
        }

        internal void AwakeTree()
        {
            foreach (GameObject g in Tree().ToList())
                if (g.activeInHierarchy)
                    foreach (Component c in g.components.ToList()) c.Wake();
        }

        void DisableTree()
        {
            foreach (GameObject g in Tree().ToList())
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToList()) b.Disable();
        }

        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            var copy = new GameObject(source.name + (parent == null ? "(Clone)" : ""));
            copy.activeSelf_ = source.activeSelf_;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies every field as it stands, including unserialized private
                // ones and references to lists or other objects. Unity copies only serialized
                // fields and remaps references inside the cloned hierarchy to the clones, so a
                // copied script here still points at the original's objects.
                var clone = (Component)c.Clone();
                clone.awoken = false;
                clone.destroyed = false;
                copy.Attach(clone);
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, copy.transform);
            return copy;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToList()) c.DestroyNow();
            transform.SetParent(null, false);
            Engine.roots.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken;
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal object Clone() => MemberwiseClone();
        internal virtual void Wake() { awoken = true; }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b)
            {
                b.Disable();
                if (b.awoken) Engine.Guard(() => b.Call("OnDestroy"));
            }
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it calls neither OnEnable nor OnDisable and only makes the frame
        /// loop skip the behaviour. In Unity, setting enabled sends those messages.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started, enabledCalled;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }

        internal override void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Guard(() => Call("Awake"));
            }
            if (!enabledCalled && enabled && !destroyed)
            {
                enabledCalled = true;
                Engine.Guard(() => Call("OnEnable"));
            }
        }

        internal void Disable()
        {
            coroutines.Clear();
            if (!enabledCalled) return;
            enabledCalled = false;
            Engine.Guard(() => Call("OnDisable"));
        }

        /// <summary>
        /// Starts even when the object is inactive; Unity refuses and logs an error in that case.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            coroutines.Add(c);
            c.Step(this);
            return c;
        }

        // Calls the method by its name after the delay; a missing one is only logged, as Unity does.
        public void Invoke(string methodName, float time) => StartCoroutine(Invoking(methodName, time));
        IEnumerator Invoking(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            if (GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
            else Call(methodName);
        }

        public void StopCoroutine(IEnumerator routine) => StopCoroutine(coroutines.FirstOrDefault(c => c.routine == routine));
        /// <summary>
        /// This also cancels calls pending from Invoke, since they run as coroutines here; in
        /// Unity, StopAllCoroutines leaves Invoke calls alone.
        /// </summary>
        public void StopAllCoroutines() { foreach (Coroutine c in coroutines.ToList()) StopCoroutine(c); }

        public void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get => parent_; set => SetParent(value, true); }
        Transform parent_;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform root => parent == null ? this : parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 size = Vector3.Scale(AxisLengths(parent), localScale);
            if (parent != null) parent.children.Remove(this);
            else Engine.roots.Remove(gameObject);
            parent_ = p;
            if (p != null) p.children.Add(this);
            else if (!gameObject.destroyed) Engine.roots.Add(gameObject);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 unit = AxisLengths(p);
                localScale = new Vector3(size.x / unit.x, size.y / unit.y, size.z / unit.z);
            }
        }

        // The world lengths of this transform's own unit axes under a parent (its world scale stays when reparented).
        Vector3 AxisLengths(Transform p)
        {
            if (p == null) return Vector3.one;
            Matrix4x4 m = p.localToWorldMatrix;
            Vector3 Len(Vector3 a) => m.MultiplyPoint3x4(localRotation * a) - m.MultiplyPoint3x4(Vector3.zero);
            return new Vector3(Len(Vector3.right).magnitude, Len(Vector3.up).magnitude, Len(Vector3.forward).magnitude);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 s = parent.lossyScale;
                Vector3 l = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Matrix4x4 localToWorldMatrix => parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale)
            : parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.InverseTRS();
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public int GetSiblingIndex() => parent == null ? Engine.roots.IndexOf(gameObject) : parent.children.IndexOf(this);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) == null) return null;
            return t;
        }

        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space space) => position += space == Space.World ? d : rotation * d;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(Vector3 euler, Space space)
        {
            if (space == Space.Self) Rotate(euler);
            else rotation = Quaternion.Euler(euler) * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Vector3 target)
        {
            Vector3 d = target - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == p) return true;
            return false;
        }

        public void DetachChildren()
        {
            foreach (Transform c in children.ToList()) c.SetParent(null, true);
        }

        public void LookAt(Transform target)
        {
            Vector3 d = target.position - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d);
        }
    }

    public enum Space { World, Self }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Stays at this fixed value and does not follow sizeDelta or the anchors, unlike Unity's
        /// computed rect.
        /// </summary>
        public Rect rect = new Rect(0, 0, 100, 100);
        public Vector2 sizeDelta;

        // Bottom-left, top-left, top-right, bottom-right of the rectangle (centred pivot) in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector2 h = sizeDelta * 0.5f;
            corners[0] = TransformPoint(new Vector3(-h.x, -h.y, 0));
            corners[1] = TransformPoint(new Vector3(-h.x, h.y, 0));
            corners[2] = TransformPoint(new Vector3(h.x, h.y, 0));
            corners[3] = TransformPoint(new Vector3(h.x, -h.y, 0));
        }
    }

    public class Canvas : Behaviour { }

    // Editor-only drawing (OnDrawGizmos runs in the Unity editor, not in a player).
    public static class Gizmos
    {
        public static Color color;
        /// <summary>
        /// Draws nothing here.
        /// </summary>
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object waiting;

        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); this.routine = routine; }

        bool Ready()
        {
            switch (waiting)
            {
                case null: return true;
                case WaitForSeconds w: return Time.time >= w.until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.until;
                case Coroutine c: return c.done;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        // Runs the routine until its next yield that must wait; Engine calls it once a frame.
        internal void Step(MonoBehaviour owner)
        {
            if (done || !Ready()) return;
            waiting = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(owner); return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) w.until = Time.time + w.seconds;
                if (y is WaitForSecondsRealtime r) r.until = Time.realtimeSinceStartup + r.seconds;
                waiting = y;
                return;
            }
            Finish(owner);
        }

        void Finish(MonoBehaviour owner)
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    // The engine's part: the objects of the scene and the frame loop, driven by the host (the Player, the tests).
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<(float at, Object o)> timedDestroy = new List<(float, Object)>();
        internal static bool loading;
        public static bool quitting { get; internal set; }

        internal static IEnumerable<GameObject> AllObjects() => roots.ToList().SelectMany(r => r.Tree());
        public static IEnumerable<GameObject> RootObjects => roots.ToList();

        internal static IEnumerable<MonoBehaviour> Behaviours() =>
            AllObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList())
                .Where(b => b.enabled && !b.destroyed && b.awoken)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0);

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // One frame: Start, Update, coroutines, LateUpdate, then the destroys and a scene load asked for during it.
        public static void Frame()
        {
            Time.Advance();
            foreach (MonoBehaviour b in Behaviours().ToList())
                if (!b.started && !b.destroyed) { b.started = true; Guard(() => b.Call("Start")); }
            MouseDown();
            foreach (MonoBehaviour b in Behaviours().ToList())
                if (b.started && !b.destroyed) Guard(() => b.Call("Update"));
            // Only enabled behaviours step their coroutines, so disabling a script pauses them.
            // Unity keeps a disabled script's coroutines running until its object is deactivated
            // or destroyed.
            foreach (MonoBehaviour b in Behaviours().ToList())
                foreach (Coroutine c in b.coroutines.ToList()) c.Step(b);
            foreach (MonoBehaviour b in Behaviours().ToList())
                if (b.started && !b.destroyed) Guard(() => b.Call("LateUpdate"));
            EndOfFrame();
        }

        // A click on a collider tells the scripts of its object (OnMouseDown), before the frame's Updates.
        static void MouseDown()
        {
            if (!Input.GetMouseButtonDown(0) || Camera.main == null) return;
            if (!Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out RaycastHit hit)) return;
            foreach (MonoBehaviour b in hit.collider.gameObject.components.OfType<MonoBehaviour>().ToList())
                if (b.enabled && !b.destroyed) Guard(() => b.Call("OnMouseDown"));
        }

        internal static void EndOfFrame()
        {
            foreach (var d in timedDestroy.Where(d => Time.time >= d.at).ToList()) { timedDestroy.Remove(d); Object.Destroy(d.o); }
            foreach (Object o in pendingDestroy.ToList()) o.DestroyNow();
            pendingDestroy.Clear();
            Input.EndFrame();
            SceneManagement.SceneManager.LoadPending();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !quitting; i++) Frame();
        }

        // Runs frames until the condition holds (a request answered, a wait over), at most the given count.
        public static bool FramesUntil(Func<bool> condition, int maxFrames = 2000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Frame();
                if (Time.frameCount % 10 == 0) System.Threading.Thread.Sleep(1);
            }
            return condition();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour b in Behaviours().ToList()) Guard(() => b.Call("OnApplicationQuit"));
            quitting = true;
        }

        // Clears the scene, as a scene load does (objects marked DontDestroyOnLoad stay).
        public static void Clear(bool all = false)
        {
            foreach (GameObject g in roots.ToList())
                if (all || !g.keepOnLoad) g.DestroyNow();
            pendingDestroy.Clear();
            timedDestroy.Clear();
            if (all) { quitting = false; Input.Reset(); }
        }

        // Builds objects as a scene does: their Awake/OnEnable run after the builder has set every reference.
        public static void Build(Action builder)
        {
            loading = true;
            try { builder(); }
            finally { loading = false; }
            foreach (GameObject g in roots.ToList()) g.AwakeTree();
        }
    }
}
