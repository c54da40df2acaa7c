// Stand-in for the Unity engine's object model (UnityEngine): Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour and RequireComponent. Not the engine: a plain scene of
// objects whose messages are found by name and run by UnityEngine.StandIn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        internal static int NextId() => ++lastId;
        internal int id = NextId();
        internal bool destroyed, doomed;

        string title = "";
        public string name { get => Name; set => Name = value; }
        internal virtual string Name { get => title; set => title = value; }
        public HideFlags hideFlags { get; set; }

        public Object() => Scene.Live.Add(this);

        public int GetInstanceID() => id;
        /// <summary>
        /// Equals compares references only, so a destroyed object is never Equals(null) here.
        /// Unity's Equals follows the same rule as its ==, under which a destroyed object equals
        /// null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        /// <summary>
        /// The type part uses the short type name, so a GameObject named Cube prints as "Cube
        /// (GameObject)". Unity prints the full type name, "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroyed at the end of the frame (see StandIn.Step).</summary>
        public static void Destroy(Object obj)
        {
            if (Gone(obj) || obj.doomed) return;
            obj.doomed = true;
            Scene.Doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Gone(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: throw new InvalidOperationException("Can't destroy Transform component of '" + t.gameObject.name + "'.");
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.destroyed = true; Scene.Live.Remove(obj); break;
            }
        }

        /// <summary>
        /// This body is empty, so the object stays where it is. Unity moves the object into its
        /// DontDestroyOnLoad scene so that it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (Gone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            if (original is Component c)
            {
                var copy = c.gameObject.Clone(parent);
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            var plain = (Object)original.MemberwiseClone();
            plain.id = NextId();
            plain.doomed = false;
            plain.name = original.name + "(Clone)";
            Scene.Live.Add(plain);
            return (T)plain;
        }

        /// <summary>The live objects of type T, leaving out components on inactive GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Scene.Find<T>().Where(o => o switch
            {
                Component c => c.gameObject.activeInHierarchy,
                GameObject g => g.activeInHierarchy,
                _ => true,
            }).ToArray();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        GameObject(GameObject original) => (name, layer, tag, active, hideFlags) = (original.name, original.layer, original.tag, original.active, original.hideFlags);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) transform.HierarchyActivated(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            foreach (var need in type.GetCustomAttributes<RequireComponent>(true))
                if (need.m_Type0 != null && GetComponent(need.m_Type0) is null) AddComponent(need.m_Type0);
            if (type == typeof(RectTransform) && transform is not RectTransform) { ((Transform)components[0]).BecomeRect(); return components[0]; }
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var c = Add(type);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        Component Add(Type type)
        {
            Component.Pending = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                components.Add(c);
                return c;
            }
            finally { Component.Pending = null; }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) b.Deactivate();
            c.Destroyed();
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) transform.HierarchyActivated(false);
            foreach (var t in transform.Tree().Reverse().ToList())
            {
                foreach (var c in t.gameObject.components.AsEnumerable().Reverse().ToList()) c.Destroyed();
                t.gameObject.destroyed = true;
                Scene.Live.Remove(t.gameObject);
            }
            transform.Detach();
        }

        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(map);
            copy.name = name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour b) b.Remap(map);
            copy.transform.SetParent(parent, false, false);
            if (copy.activeInHierarchy) copy.transform.HierarchyActivated(true);
            return copy;
        }

        GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(this);
            map[this] = copy;
            foreach (var c in components)
            {
                var d = c.Copy(copy);
                map[c] = d;
            }
            foreach (var child in transform.children)
            {
                var childCopy = child.gameObject.CloneTree(map);
                childCopy.transform.SetParent(copy.transform, false, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject Pending;
        internal GameObject go = Pending;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        internal override string Name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

        /// <summary>The object's GameObject became active in the hierarchy (or the component was added to an active one).</summary>
        internal virtual void Activate() => awoken = true;

        internal virtual void Destroyed()
        {
            destroyed = true;
            Scene.Live.Remove(this);
        }

        internal virtual Component Copy(GameObject to)
        {
            var c = (Component)MemberwiseClone();
            c.id = Object.NextId();
            c.doomed = c.destroyed = c.awoken = false;
            c.go = to;
            to.components.Add(c);
            Scene.Live.Add(c);
            return c;
        }

        internal void Remap(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out var to))
                        f.SetValue(this, to);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new();
        Transform mother;
        internal Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => mother; set => SetParent(value, true); }

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Vector3 position
        {
            get => mother is null ? localPosition : mother.TransformPoint(localPosition);
            set => localPosition = mother is null ? value : mother.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => mother is null ? localRot : mother.rotation * localRot;
            set => localRot = mother is null ? value : Quaternion.Inverse(mother.rotation) * value;
        }

        /// <summary>
        /// This stub multiplies the local scales component by component down the parent chain and
        /// ignores every rotation on the way. Unity derives lossyScale from the world matrix, so
        /// the two differ when a rotated parent has non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => mother is null ? localScl : Vector3.Scale(mother.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = localPosition + localRot * Vector3.Scale(localScl, position);
            return mother is null ? v : mother.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(localRot) * ((mother is null ? position : mother.InverseTransformPoint(position)) - localPosition);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;


        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays) => SetParent(parent, worldPositionStays, true);

        internal void SetParent(Transform parent, bool worldPositionStays, bool notify)
        {
            if (ReferenceEquals(parent, mother)) return;
            if (parent is not null && parent.IsChildOf(this)) throw new InvalidOperationException("A transform can't be its own ancestor.");
            bool was = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            mother?.children.Remove(this);
            mother = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                localRot = mother is null ? rot : Quaternion.Inverse(mother.rotation) * rot;
                var s = mother is null ? Vector3.one : mother.lossyScale;
                localScl = new Vector3(Div(scale.x, s.x), Div(scale.y, s.y), Div(scale.z, s.z));
                position = pos;
            }
            if (!notify) return;
            if (was != gameObject.activeInHierarchy) HierarchyActivated(!was);
            RectTransform.Changed(this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t.mother)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var at = this;
            foreach (var part in n.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.gameObject.name == part)) is null) return null;
            return at;
        }

        /// <summary>
        /// A transform with no parent always reports 0 here. Unity returns its index among the root
        /// objects of its scene.
        /// </summary>
        public int GetSiblingIndex() => mother?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            // Reordering a transform with no parent does nothing in this stub. Unity reorders it
            // among the scene's root objects.
            if (mother is null) return;
            mother.children.Remove(this);
            mother.children.Insert(Math.Clamp(index, 0, mother.children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> Tree()
        {
            yield return this;
            foreach (var child in children.ToList())
                foreach (var t in child.Tree()) yield return t;
        }

        /// <summary>Sends the activation (Awake, OnEnable) or deactivation (OnDisable) through the part of the tree that changed.</summary>
        internal void HierarchyActivated(bool active)
        {
            foreach (var c in gameObject.components.ToList())
                if (!c.destroyed)
                {
                    if (active) c.Activate();
                    else if (c is Behaviour b) b.Deactivate();
                }
            foreach (var child in children.ToList())
                if (child.gameObject.activeSelf) child.HierarchyActivated(active);
            if (!active) Scene.StopCoroutines(gameObject);
        }

        internal virtual void BecomeRect()
        {
            var rect = new RectTransform();
            rect.go = go;
            rect.TakeOver(this);
            RectTransform.Changed(rect);
            go.components[0] = rect;
            destroyed = true;
            Scene.Live.Remove(this);
        }

        internal void TakeOver(Transform old)
        {
            mother = old.mother;
            if (mother is not null) mother.children[mother.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.mother = this;
            localPosition = old.localPos;
            localRot = old.localRot;
            localScl = old.localScl;
        }

        internal override Component Copy(GameObject to)
        {
            var t = (Transform)base.Copy(to);
            t.ResetLinks();
            return t;
        }

        void ResetLinks()
        {
            mother = null;
            children = new List<Transform>();
        }

        internal void Detach()
        {
            mother?.children.Remove(this);
            mother = null;
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool enableSent;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value) Enable();
                else Deactivate();
            }
        }

        public bool isActiveAndEnabled => !destroyed && on && gameObject.activeInHierarchy;

        internal override void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Woken();
            }
            if (on && !destroyed && gameObject.activeInHierarchy) Enable();
        }

        internal virtual void Woken() { }

        internal void Enable()
        {
            if (enableSent) return;
            enableSent = true;
            Enabled();
        }

        internal virtual void Enabled() { }

        internal void Deactivate()
        {
            if (!enableSent) return;
            enableSent = false;
            Disabled();
        }

        internal virtual void Disabled() { }

        internal override Component Copy(GameObject to)
        {
            var b = (Behaviour)base.Copy(to);
            b.enableSent = false;
            return b;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public MonoBehaviour() => Scene.Behaviours.Add(this);

        internal override void Woken() => Send("Awake");
        internal override void Enabled() => Send("OnEnable");
        internal override void Disabled() => Send("OnDisable");

        internal override void Destroyed()
        {
            bool wasAwake = awoken;
            Deactivate();
            StopAllCoroutines();
            if (wasAwake) Send("OnDestroy");
            base.Destroyed();
        }

        internal override Component Copy(GameObject to)
        {
            var b = (MonoBehaviour)base.Copy(to);
            b.started = false;
            Scene.Behaviours.Add(b);
            return b;
        }

        /// <summary>Calls the parameterless instance method of that name, as Unity sends a message.</summary>
        internal void Send(string message)
        {
            var method = Scene.Message(GetType(), message);
            if (method is null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { StandIn.Report(e.InnerException ?? e); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine is null) throw new ArgumentNullException(nameof(routine));
            if (destroyed || !gameObject.activeInHierarchy)
            {
                StandIn.Report(new InvalidOperationException($"Coroutine couldn't be started because the game object '{gameObject.name}' is inactive!"));
                return null;
            }
            var co = new Coroutine(this, routine);
            Scene.Coroutines.Add(co);
            co.Resume();
            return co;
        }

        public void StopAllCoroutines() { foreach (var c in Scene.Coroutines.Where(c => c.owner == this).ToList()) c.Stop(); }
    }
}
