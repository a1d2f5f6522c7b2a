// Stand-in for Unity: objects, components, game objects and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public struct EntityId : IEquatable<EntityId>
    {
        ulong m_Value;
        internal EntityId(ulong value) { m_Value = value; }
        public static ulong ToULong(EntityId id) { return id.m_Value; }
        public static bool operator ==(EntityId a, EntityId b) { return a.m_Value == b.m_Value; }
        public static bool operator !=(EntityId a, EntityId b) { return a.m_Value != b.m_Value; }
        public bool Equals(EntityId o) { return m_Value == o.m_Value; }
        public override bool Equals(object o) { return o is EntityId e && Equals(e); }
        public override int GetHashCode() { return m_Value.GetHashCode(); }
        public override string ToString() { return m_Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }


    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public partial class Object
    {
        static int s_NextId;
        static readonly List<Object> s_All = new List<Object>();
        static int s_DeadCount;
        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed, m_PendingDestroy, m_DontDestroyOnLoad;

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_All.Add(this);
        }

        public string name { get { return GetNameInternal(); } set { SetNameInternal(value); } }
        internal virtual string GetNameInternal() { return m_Name; }
        internal virtual void SetNameInternal(string value) { m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_InstanceID; }
        public EntityId GetEntityId() { return new EntityId((ulong)m_InstanceID); }

        internal static bool IsAlive(Object o) { return (object)o != null && !o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = !IsAlive(x), yn = !IsAlive(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object o) { return IsAlive(o); }
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive(this);
        }
        public override int GetHashCode() { return m_InstanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        // Marks the object gone and drops it from the object list.
        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            if (++s_DeadCount > 256 && s_DeadCount > s_All.Count / 2) { s_All.RemoveAll(o => o.m_Destroyed); s_DeadCount = 0; }
        }

        // Frees what the object holds when it is destroyed (components and game objects run their messages).
        internal virtual void DestroyNow() { MarkDestroyed(); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            StandInPlayer.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so any live object is destroyed at once.
        /// Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Any game object or component in a hierarchy is accepted here, and the flag goes on
            // the root of its hierarchy. The scene property then reports that root's tree as the
            // dontDestroyOnLoad scene. Unity instead warns and does nothing unless the target is a
            // root GameObject or a component on one.
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        internal static IEnumerable<Object> AllObjects()
        {
            for (int i = 0; i < s_All.Count; i++) if (!s_All[i].m_Destroyed) yield return s_All[i];
        }

        // Copy for Instantiate of objects that are not game objects or components.
        internal virtual Object CloneObject()
        {
            // This memberwise copy shares list and class-typed fields with the original. Unity's
            // Instantiate copies the serialized data, so the clone gets its own copies of those
            // values.
            var c = (Object)MemberwiseClone();
            c.m_InstanceID = ++s_NextId;
            c.m_Destroyed = c.m_PendingDestroy = c.m_DontDestroyOnLoad = false;
            s_All.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)InstantiateInternal(original, parent, worldPositionStays);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The copy is activated inside Instantiate, so its Awake and OnEnable run before the
            // position and rotation below are applied. In Unity they already see the given pose.
            var c = (T)Instantiate((Object)original);
            var t = (c as GameObject)?.transform ?? (c as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return c;
        }
        public static Object Instantiate(Object original) { return InstantiateInternal(original, null, false); }

        static Object InstantiateInternal(Object original, Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Object result;
            if (original is GameObject go) result = GameObject.CloneTree(go, parent, worldPositionStays);
            else if (original is Component comp) result = GameObject.CloneTree(comp.gameObject, parent, worldPositionStays).GetComponentAtIndex(comp.gameObject.IndexOfComponent(comp));
            else result = original.CloneObject();
            result.name = original.name + "(Clone)";
            return result;
        }

        static bool MatchesActive(GameObject go, bool includeInactive) { return includeInactive || go.activeInHierarchy; }

        static List<T> CollectObjects<T>(Type type, bool includeInactive, bool all) where T : class
        {
            var list = new List<T>();
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in GameObject.AllGameObjects()) if (MatchesActive(go, includeInactive)) { list.Add(go as T); if (!all) return list; }
            }
            else if (typeof(Component).IsAssignableFrom(type))
            {
                foreach (var go in GameObject.AllGameObjects())
                {
                    if (!MatchesActive(go, includeInactive)) continue;
                    foreach (var c in go.ComponentList) if (type.IsInstanceOfType(c)) { list.Add(c as T); if (!all) return list; }
                }
            }
            else
            {
                foreach (var o in AllObjects()) if (type.IsInstanceOfType(o)) { list.Add(o as T); if (!all) return list; }
            }
            return list;
        }
        static void SortObjects<T>(List<T> list, FindObjectsSortMode mode) where T : Object
        {
            if (mode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var l = CollectObjects<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true); SortObjects(l, sortMode); return l.ToArray();
        }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            var l = CollectObjects<Object>(type, false, true); SortObjects(l, sortMode); return l.ToArray();
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return CollectObjects<T>(typeof(T), false, true).ToArray(); }
        public static T FindAnyObjectByType<T>() where T : Object { var l = CollectObjects<T>(typeof(T), false, false); return l.Count > 0 ? l[0] : null; }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { var l = CollectObjects<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false); return l.Count > 0 ? l[0] : null; }
        public static T FindFirstObjectByType<T>() where T : Object
        {
            var l = CollectObjects<T>(typeof(T), false, true); SortObjects(l, FindObjectsSortMode.InstanceID); return l.Count > 0 ? l[0] : null;
        }
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            var l = CollectObjects<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, true); SortObjects(l, FindObjectsSortMode.InstanceID); return l.Count > 0 ? l[0] : null;
        }
        internal static T[] FindAll<T>() where T : Object { return CollectObjects<T>(typeof(T), true, true).ToArray(); }
    }

    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }
        public string tag { get { return gameObject.tag; } set { gameObject.tag = value; } }
        public bool CompareTag(string tag) { return gameObject.CompareTag(tag); }
        internal override string GetNameInternal() { return m_GameObject != null ? m_GameObject.name : base.GetNameInternal(); }
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetNameInternal(value); }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { gameObject.GetComponents(results); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return gameObject.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { gameObject.GetComponentsInChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { gameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return gameObject.GetComponentInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (m_GameObject == null || m_GameObject.m_Destroyed) { MarkDestroyed(); return; }
            var go = m_GameObject;
            if (this is Behaviour b && go.activeInHierarchy) b.CallDisable();
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.m_Awoken) mb.Send("OnDestroy"); }
            go.RemoveComponentInternal(this);
            MarkDestroyed();
        }

        // Called after the component joined an active game object or its object became active.
        internal virtual void OnActivated() { }
        internal virtual void OnDeactivated() { }
    }

    public partial class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_EnableCalled;
        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.activeInHierarchy || m_Destroyed) return;
                if (value) CallEnable(); else CallDisable();
            }
        }
        public bool isActiveAndEnabled { get { return m_Enabled && m_EnableCalled && m_GameObject != null && m_GameObject.activeInHierarchy; } }
        internal virtual void CallEnable() { m_EnableCalled = true; }
        internal virtual void CallDisable() { m_EnableCalled = false; }
        internal override void OnActivated() { if (m_Enabled && !m_EnableCalled) CallEnable(); }
        internal override void OnDeactivated() { if (m_EnableCalled) CallDisable(); }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken, m_Started;
        internal int m_Seq;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal Action m_Update, m_LateUpdate;

        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            var key = (type, name);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.IsGenericMethodDefinition) { m = mi; break; }
                if (m != null) break;
            }
            s_Methods[key] = m;
            return m;
        }
        internal int executionOrder
        {
            get
            {
                var t = GetType();
                if (!s_Order.TryGetValue(t, out int o)) { o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; s_Order[t] = o; }
                return o;
            }
        }

        // Runs a message by name, as Unity does for Awake, OnEnable and the like; exceptions are logged.
        internal void Send(string message, params object[] args)
        {
            var m = FindMessage(GetType(), message);
            if (m == null) return;
            var ps = m.GetParameters();
            object[] call = ps.Length == 0 ? null : ps.Length == args.Length ? args : null;
            if (ps.Length != 0 && call == null) return;
            try
            {
                object r = m.Invoke(this, call);
                if (r is IEnumerator e && m_GameObject != null && m_GameObject.activeInHierarchy) StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
        }
        Action Bind(string message)
        {
            var m = FindMessage(GetType(), message);
            if (m == null || m.GetParameters().Length != 0) return null;
            return (Action)m.CreateDelegate(typeof(Action), this);
        }
        internal void CallAwake()
        {
            if (m_Awoken) return;
            m_Awoken = true;
            m_Update = Bind("Update");
            m_LateUpdate = Bind("LateUpdate");
            StandInPlayer.Register(this);
            Send("Awake");
        }
        internal override void CallEnable()
        {
            base.CallEnable();
            Send("OnEnable");
        }
        internal override void CallDisable()
        {
            base.CallDisable();
            Send("OnDisable");
        }
        internal override void OnActivated()
        {
            if (!m_Awoken) CallAwake();
            if (m_GameObject == null || m_Destroyed || !m_GameObject.activeInHierarchy) return;
            base.OnActivated();
        }
        internal override void OnDeactivated()
        {
            base.OnDeactivated();
            StopAllCoroutines();
        }


        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return StandInPlayer.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) StandInPlayer.Stop(routine); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) StandInPlayer.Stop(c);
        }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) StandInPlayer.Stop(c); }
    }

    public partial class GameObject : Object
    {
        static readonly List<GameObject> s_AllGameObjects = new List<GameObject>();
        static int s_DeadGameObjects;
        readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_AllGameObjects.Add(this);
            var t = new Transform();
            Attach(t);
            if (components != null) foreach (var type in components) AddComponent(type);
        }

        internal List<Component> ComponentList { get { return m_Components; } }
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (int i = 0; i < s_AllGameObjects.Count; i++) if (!s_AllGameObjects[i].m_Destroyed) yield return s_AllGameObjects[i];
        }
        internal Component GetComponentAtIndex(int i) { return m_Components[i]; }
        internal int IndexOfComponent(Component c) { return m_Components.IndexOf(c); }

        public Transform transform { get { return (Transform)m_Components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored as the layer here. Unity only accepts layers 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag is a plain string comparison. Unity
        /// throws when setting a tag that is not defined in its tag list.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value; } }
        public bool CompareTag(string tag) { return m_Tag == tag; }
        public Scene scene { get { return transform.root.gameObject.m_DontDestroyOnLoad ? Scene.dontDestroyOnLoad : Scene.main; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (var t = transform; t != null; t = t.parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) { if (now) transform.NotifyActivated(); else transform.NotifyDeactivated(); }
        }

        void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                var old = transform;
                if (componentType.IsInstanceOfType(old)) return old;
                var nt = (Transform)Activator.CreateInstance(componentType, true);
                nt.m_GameObject = this;
                nt.TakeOver(old);
                m_Components[0] = nt;
                old.MarkDestroyed();
                return nt;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) c.OnActivated();
            return c;
        }

        internal void RemoveComponentInternal(Component c) { m_Components.Remove(c); }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.ChildList)
            {
                var r = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectInChildren(includeInactive, results); }
        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
            foreach (var child in transform.ChildList) child.gameObject.CollectInChildren(includeInactive, results);
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var r = t.gameObject.GetComponent<T>();
                if (r != null) return r;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            foreach (var go in AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0) { if (go.name == name) return go; continue; }
                string path = name.TrimStart('/');
                int slash = path.IndexOf('/');
                if (go.transform.parent == null && go.name == path.Substring(0, slash))
                {
                    var t = go.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        // Sends a parameterless message to every MonoBehaviour on this object.
        internal void SendMessageToBehaviours(string message)
        {
            foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb && !mb.m_Destroyed) mb.Send(message);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(transform, all);
            if (activeInHierarchy)
                foreach (var go in all)
                    foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b && b.m_EnableCalled) { b.CallDisable(); }
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.m_Awoken) mb.Send("OnDestroy"); }
            var parent = transform.parent;
            if (parent != null) parent.RemoveChild(transform);
            foreach (var go in all)
            {
                foreach (var c in go.m_Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
            if (++s_DeadGameObjects > 256 && s_DeadGameObjects > s_AllGameObjects.Count / 2) { s_AllGameObjects.RemoveAll(g => g.m_Destroyed); s_DeadGameObjects = 0; }
            if (parent != null && !parent.m_Destroyed) parent.gameObject.SendMessageToBehaviours("OnTransformChildrenChanged");
        }
        static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var c in t.ChildList) Collect(c, all);
        }

        // Instantiate: copies the tree with its components' fields; references inside the tree point to the copies.
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = CloneShell(original, map, pairs);
            foreach (var (src, dst) in pairs)
                for (var t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Every instance field is copied by plain assignment, including private
                        // fields that carry no serialization attribute. Only readonly fields
                        // declared in this assembly are skipped. Lists and class-typed values
                        // therefore stay shared with the source. Unity copies only serialized
                        // fields and duplicates their contents.
                        if (f.IsInitOnly && f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                        object v = f.GetValue(src);
                        if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                        f.SetValue(dst, v);
                    }
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            ActivateClones(root.transform);
            return root;
        }
        static GameObject CloneShell(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            go.m_ActiveSelf = false;
            go.layer = src.layer; go.m_Tag = src.m_Tag; go.hideFlags = src.hideFlags;
            map[src] = go;
            var st = src.transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            var dt = go.transform;
            dt.CopyLocal(st);
            map[st] = dt;
            pairs.Add((st, dt));
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                var sc = src.m_Components[i];
                var dc = (Component)Activator.CreateInstance(sc.GetType(), true);
                go.Attach(dc);
                map[sc] = dc;
                pairs.Add((sc, dc));
                if (sc is Behaviour sb) ((Behaviour)dc).m_Enabled = sb.m_Enabled;
            }
            foreach (var child in st.ChildList)
            {
                var cc = CloneShell(child.gameObject, map, pairs);
                cc.transform.SetParent(dt, false);
            }
            go.m_ActiveSelf = src.m_ActiveSelf;
            return go;
        }
        static void ActivateClones(Transform t)
        {
            if (t.gameObject.activeInHierarchy) t.NotifyActivated();
        }
    }

    public partial class Transform : Component, IEnumerable
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        Transform m_Parent;
        readonly List<Transform> m_Children = new List<Transform>();

        internal List<Transform> ChildList { get { return m_Children; } }

        // Called when the game object's plain Transform is replaced by a subclass (RectTransform).
        internal void TakeOver(Transform old)
        {
            CopyLocal(old);
            m_Parent = old.m_Parent;
            if (m_Parent != null) { int i = m_Parent.m_Children.IndexOf(old); m_Parent.m_Children[i] = this; }
            m_Children.AddRange(old.m_Children);
            foreach (var c in m_Children) c.m_Parent = this;
            old.m_Children.Clear();
            old.m_Parent = null;
        }
        internal void CopyLocal(Transform src)
        {
            m_LocalPosition = src.m_LocalPosition; m_LocalRotation = src.m_LocalRotation; m_LocalScale = src.m_LocalScale;
        }

        public virtual Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }
        public Vector3 localEulerAngles { get { return m_LocalRotation.eulerAngles; } set { m_LocalRotation = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        static bool IsIdentity(Quaternion q) { return q.x == 0 && q.y == 0 && q.z == 0; }
        public Vector3 TransformPoint(Vector3 p)
        {
            for (var t = this; t != null; t = t.m_Parent)
            {
                p = Vector3.Scale(t.m_LocalScale, p);
                if (!IsIdentity(t.m_LocalRotation)) p = t.m_LocalRotation * p;
                p += t.localPosition;
            }
            return p;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            p -= localPosition;
            if (!IsIdentity(m_LocalRotation)) p = Quaternion.Inverse(m_LocalRotation) * p;
            return new Vector3(m_LocalScale.x == 0 ? 0 : p.x / m_LocalScale.x, m_LocalScale.y == 0 ? 0 : p.y / m_LocalScale.y, m_LocalScale.z == 0 ? 0 : p.z / m_LocalScale.z);
        }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        /// <summary>
        /// The translation is added in world space here. Unity's one-argument Translate moves along
        /// the transform's own axes (Space.Self).
        /// </summary>
        public void Translate(Vector3 translation) { position += translation; }
        public void Rotate(Vector3 eulers) { m_LocalRotation = m_LocalRotation * Quaternion.Euler(eulers); }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount { get { return m_Children.Count; } }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Can't set the parent of '" + name + "' to one of its own children."); return; }
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            var old = m_Parent;
            if (old != null) old.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
            }
            OnParentChanged(old);
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) { if (nowActive) NotifyActivated(); else NotifyDeactivated(); }
            gameObject.SendMessageToBehaviours("OnTransformParentChanged");
            if (old != null && !old.m_Destroyed) old.gameObject.SendMessageToBehaviours("OnTransformChildrenChanged");
            if (p != null) p.gameObject.SendMessageToBehaviours("OnTransformChildrenChanged");
        }
        // Hook for subclasses (RectTransform) after the parent changed.
        protected virtual void OnParentChanged(Transform oldParent) { }
        internal void RemoveChild(Transform child)
        {
            m_Children.Remove(child);
            child.m_Parent = null;
        }
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }
        public bool IsChildOf(Transform p)
        {
            if ((object)p == null) return false;
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public int GetSiblingIndex() { return m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
            OnSiblingOrderChanged();
        }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        // Hook for subclasses after the sibling order changed.
        protected virtual void OnSiblingOrderChanged() { }
        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }

        internal void NotifyActivated()
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (var c in gameObject.ComponentList.ToArray()) if (!c.m_Destroyed && gameObject.activeInHierarchy) c.OnActivated();
            foreach (var child in m_Children.ToArray()) if (child.gameObject.activeSelf) child.NotifyActivated();
        }
        internal void NotifyDeactivated()
        {
            foreach (var child in m_Children.ToArray()) if (child.gameObject.activeSelf) child.NotifyDeactivated();
            foreach (var c in gameObject.ComponentList.ToArray()) if (!c.m_Destroyed) c.OnDeactivated();
        }
    }
}
