// Stand-in for the Unity engine (UnityEngine.dll): Object, GameObject, components, Transform,
// RectTransform, behaviours, their attributes and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Inside a frame the object goes at the end of it; outside one, at once.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (Engine.InFrame)
            {
                if (!Engine.PendingDestroy.Contains(obj)) Engine.PendingDestroy.Add(obj);
            }
            else obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        // Nothing here unloads scenes.
        public static void DontDestroyOnLoad(Object obj) { }

        internal void DestroyNow()
        {
            if (destroyed) return;
            GameObject go = this as GameObject;
            Component c = this as Component;
            if (go != null) go.TearDown();
            else if (c != null) c.TearDown();
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject not destroyed, in creation order.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        // The GameObject a component being created belongs to.
        [ThreadStatic] internal static GameObject Constructing;

        internal readonly List<Component> components = new List<Component>();
        private Transform tf;
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            tf = (Transform)Create(typeof(Transform));
            components.Add(tf);
            Live.Add(this);
        }

        // A RectTransform in the list replaces the Transform.
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return tf; } }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return active && (tf.parent == null || tf.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also sends OnEnable or OnDisable to the
        /// object's enabled behaviours when it is activated or deactivated.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            // Required components come first, as the engine adds them.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            }
            Component c = Create(type);
            components.Add(c);
            return c;
        }

        private Component Create(Type type)
        {
            GameObject prev = Constructing;
            Constructing = this;
            try
            {
                Component c = (Component)Activator.CreateInstance(type, true);
                c.go = this;
                return c;
            }
            finally { Constructing = prev; }
        }

        // Swaps the Transform for a subclass of it, keeping place, parent and children.
        private Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(tf)) return tf;
            Transform old = tf;
            Transform nt = (Transform)Create(type);
            nt.TakeOver(old);
            components[components.IndexOf(old)] = nt;
            tf = nt;
            old.destroyed = true;
            return nt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in components)
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        // This object first, then its children depth first.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
                if (c is T t) result.Add(t);
            for (int i = 0; i < go.tf.childCount; i++)
                Collect(go.tf.GetChild(i).gameObject, includeInactive, result);
        }

        // OnDestroy on its behaviours, then the children go, then it leaves its parent.
        internal void TearDown()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) Engine.CallOnDestroy(mb);
            for (int i = tf.childCount - 1; i >= 0; i--)
                tf.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in components) c.destroyed = true;
            tf.Detach();
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        private static long created;
        // Creation order, for the frame loop.
        internal readonly long serial = ++created;
        internal GameObject go = GameObject.Constructing;

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }

        // A component's name is its GameObject's.
        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { go.GetComponentsInChildren(includeInactive, result); }

        internal void TearDown()
        {
            if (this is MonoBehaviour mb) Engine.CallOnDestroy(mb);
            if (go != null) go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain stored flag in this stub, so setting it calls nothing; in Unity, changing
        /// enabled on a MonoBehaviour calls its OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Only one required type can be given here, unlike Unity, whose RequireComponent also has
        /// constructors taking two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    // Local position, rotation and scale under a parent. World values go through the parents'
    // matrices, so a negative scale mirrors everything below it.
    public class Transform : Component
    {
        private Transform parentT;
        private readonly List<Transform> children = new List<Transform>();
        private Quaternion localRot = Quaternion.identity;

        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get { return localRot; } set { localRot = value.Normalized(); } }

        /// <summary>
        /// Read-only in this stub, so the parent changes only through SetParent; Unity's parent
        /// property also has a setter.
        /// </summary>
        public Transform parent { get { return parentT; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p == parentT) return;
            Matrix4x4 world = localToWorldMatrix;
            Quaternion worldRot = rotation;
            Detach();
            parentT = p;
            if (p != null) p.children.Add(this);
            if (!worldPositionStays) return;
            // New local values that keep the world ones (scale as near as a local scale can).
            Matrix4x4 local = p == null ? world : p.worldToLocalMatrix * world;
            Quaternion rot = p == null ? worldRot : Quaternion.Inverse(p.rotation) * worldRot;
            localPosition = local.GetColumn(3);
            localRotation = rot;
            localScale = ScaleOf(local, rot);
        }

        internal void Detach()
        {
            if (parentT != null) parentT.children.Remove(this);
            parentT = null;
        }

        // Takes another transform's place in the hierarchy (a component swap).
        internal void TakeOver(Transform old)
        {
            Vector3 lp = old.localPosition;
            parentT = old.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform c in children) c.parentT = this;
            old.children.Clear();
            old.parentT = null;
            localPosition = lp;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(localPosition, localRot, localScale);
                return parentT == null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.localToWorldMatrix.MultiplyPoint3x4(localPosition); }
            set { localPosition = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        // Rotations only; scale does not enter them.
        public Quaternion rotation
        {
            get { return parentT == null ? localRot : parentT.rotation * localRot; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        /// <summary>
        /// Read-only in this stub; Unity's localEulerAngles can also be set.
        /// </summary>
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } }

        // The world matrix with the world rotation taken out, read along its diagonal.
        public Vector3 lossyScale { get { return ScaleOf(localToWorldMatrix, rotation); } }

        private static Vector3 ScaleOf(Matrix4x4 m, Quaternion rot)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            return new Vector3((inv * (Vector3)m.GetColumn(0)).x, (inv * (Vector3)m.GetColumn(1)).y,
                (inv * (Vector3)m.GetColumn(2)).z);
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }
    }

    // A UI transform. Its pivot sits at anchoredPosition from the anchor reference point (the
    // pivot's place between the anchors in the parent's rect); localPosition follows from that.
    public class RectTransform : Transform
    {
        private float z;

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private Rect ParentRect
        {
            get { RectTransform p = parent as RectTransform; return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f); }
        }

        // A root carrying an overlay Canvas is the screen: its pivot sits at the screen centre,
        // so the world positions under it are screen pixels from the bottom-left corner.
        private bool IsScreen
        {
            get
            {
                if (parent != null) return false;
                Canvas c = GetComponent<Canvas>();
                return c != null && c.renderMode == RenderMode.ScreenSpaceOverlay;
            }
        }

        public Rect rect
        {
            get
            {
                if (IsScreen) return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height);
                Rect pr = ParentRect;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * pr.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * pr.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        private Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(pr.x + ax * pr.width, pr.y + ay * pr.height);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreen) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                Vector2 a = AnchorPoint;
                return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, z);
            }
            set
            {
                // The screen root stays where the screen is.
                if (IsScreen) return;
                Vector2 a = AnchorPoint;
                anchoredPosition = new Vector2(value.x - a.x, value.y - a.y);
                z = value.z;
            }
        }
    }

    public static class Debug
    {
        // Stand-in only: every line logged, in order.
        public static readonly List<string> Lines = new List<string>();

        public static void Log(object message) { Write(Text(message)); }
        /// <summary>
        /// The WARN: and ERROR: prefixes mark the level inside the plain text line; Unity keeps the
        /// level as the log type and leaves the message itself unchanged.
        /// </summary>
        public static void LogWarning(object message) { Write("WARN: " + Text(message)); }
        public static void LogError(object message) { Write("ERROR: " + Text(message)); }

        private static string Text(object message) { return message != null ? message.ToString() : "Null"; }

        private static void Write(string line)
        {
            Console.Out.WriteLine(line);
            Lines.Add(line);
        }
    }
}
