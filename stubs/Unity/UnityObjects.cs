// Stand-in for Unity's scene objects (Object, GameObject, Component, Transform,
// MonoBehaviour), Time and the player loop, written from the mod's calls. No engine
// runs here, so PlayerLoop.RunFrame does what Unity's frame does: fixed steps with
// physics, then Update, LateUpdate and OnGUI on the enabled behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        internal virtual bool IsDestroyed
        {
            get { return false; }
        }

        public static bool operator ==(Object left, Object right)
        {
            bool leftGone = ReferenceEquals(left, null) || left.IsDestroyed;
            bool rightGone = ReferenceEquals(right, null) || right.IsDestroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destruction takes effect at once here, leaving the scene and comparing equal to null
        /// within this call, whereas Unity waits until the end of the current frame's update loop.
        /// </summary>
        public static void Destroy(Object target)
        {
            var component = target as Component;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and leaves the object in place.
            if (component is Transform)
            {
                Destroy(component.gameObject);
            }
            else if (component != null)
            {
                component.gameObject.Components.Remove(component);
            }
            var gameObject = target as GameObject;
            if (gameObject != null)
            {
                gameObject.transform.SetParent(null);
                foreach (Transform node in gameObject.transform.GetComponentsInChildren<Transform>(true))
                {
                    GameObject.Scene.Remove(node.gameObject);
                    node.gameObject.Destroyed = true;
                }
            }
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var template = original as GameObject;
            if (template == null)
            {
                // Only GameObjects can be copied in this stub, while Unity's Instantiate also
                // copies a single component along with its GameObject.
                throw new NotSupportedException("The stand-in instantiates GameObjects only.");
            }
            return (T)(Object)template.Clone(null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool Destroyed;
        public int layer;

        internal override bool IsDestroyed
        {
            get { return Destroyed; }
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            Scene.Add(this);
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also sends OnEnable or OnDisable to the behaviours
            // it activates or deactivates.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // No Awake or OnEnable is sent to the new component, unlike Unity, which calls them
            // from AddComponent on an active object.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        // Removes a template (an asset, such as a bundle's prefab) from the scene.
        internal GameObject MarkAsAsset()
        {
            foreach (Transform node in transform.GetComponentsInChildren<Transform>(true))
            {
                Scene.Remove(node.gameObject);
            }
            return this;
        }

        internal GameObject Clone(Transform parent)
        {
            // The copy keeps the template's name, whereas Unity appends "(Clone)" to the name of
            // an instantiated root.
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in Components.Skip(1))
            {
                var clone = (Component)component.CopyMembers();
                clone.gameObject = copy;
                copy.Components.Add(clone);
            }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        internal override bool IsDestroyed
        {
            get { return gameObject.Destroyed || !gameObject.Components.Contains(this); }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            var pending = new Stack<Transform>();
            pending.Push(transform);
            while (pending.Count > 0)
            {
                Transform node = pending.Pop();
                if (!includeInactive && !node.gameObject.activeInHierarchy)
                {
                    continue;
                }
                found.AddRange(node.gameObject.Components.OfType<T>());
                for (int index = node.Children.Count - 1; index >= 0; index--)
                {
                    pending.Push(node.Children[index]);
                }
            }
            return found.ToArray();
        }

        internal object CopyMembers()
        {
            return MemberwiseClone();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        // Unity refuses to touch a destroyed component.
        public bool enabled
        {
            // Reading enabled on a destroyed behaviour still answers here, while Unity throws
            // MissingReferenceException on any access.
            get { return enabledValue; }
            set
            {
                if (IsDestroyed)
                {
                    throw new MissingReferenceException("The " + GetType().Name + " has been destroyed.");
                }
                enabledValue = value;
            }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }

        // Keeps the world position and rotation, as Unity's SetParent does.
        public void SetParent(Transform newParent)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null)
            {
                parent.Children.Remove(this);
            }
            parent = newParent;
            if (parent != null)
            {
                parent.Children.Add(this);
            }
            position = worldPosition;
            rotation = worldRotation;
        }

        public Transform Find(string path)
        {
            Transform node = this;
            foreach (string part in path.Split('/'))
            {
                node = node.Children.FirstOrDefault(child => child.gameObject.name == part);
                if (ReferenceEquals(node, null))
                {
                    return null;
                }
            }
            return node;
        }

        public Vector3 lossyScale
        {
            get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            localPosition = position;
            localRotation = rotation;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// This follows the simulated clock, while Unity's value is real elapsed time that runs on
        /// regardless of frames or time scale.
        /// </summary>
        public static float realtimeSinceStartup { get { return time; } }
    }

    // Stand-in only: the frame Unity's engine would run.
    public static class PlayerLoop
    {
        private static readonly Dictionary<Tuple<Type, string>, MethodInfo> Messages = new Dictionary<Tuple<Type, string>, MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        private static float fixedAccumulator;

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            for (fixedAccumulator += deltaTime; fixedAccumulator >= Time.fixedDeltaTime * 0.999f; fixedAccumulator -= Time.fixedDeltaTime)
            {
                // Time.deltaTime keeps the frame's delta during FixedUpdate here; Unity returns
                // fixedDeltaTime there.
                Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            // Start is never sent by this loop, unlike Unity, which calls it before a behaviour's
            // first Update.
            Send("Update");
            AnimationClip.Sampled.Clear();
            Send("LateUpdate");
            GUI.Drawn.Clear();
            Send("OnGUI");
        }

        private static void Send(string message)
        {
            var behaviours = GameObject.Scene
                .Where(gameObject => gameObject.activeInHierarchy)
                .SelectMany(gameObject => gameObject.Components.OfType<MonoBehaviour>())
                .OrderBy(behaviour => ExecutionOrder(behaviour.GetType()))
                .ToList();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                MethodInfo method = Find(behaviour.GetType(), message);
                if (!behaviour.IsDestroyed && behaviour.enabled && method != null)
                {
                    method.Invoke(behaviour, null);
                }
            }
        }

        private static int ExecutionOrder(Type type)
        {
            int order;
            if (!Orders.TryGetValue(type, out order))
            {
                var attribute = type.GetCustomAttribute<DefaultExecutionOrder>();
                order = Orders[type] = attribute != null ? attribute.order : 0;
            }
            return order;
        }

        private static MethodInfo Find(Type type, string message)
        {
            var key = Tuple.Create(type, message);
            MethodInfo method;
            if (!Messages.TryGetValue(key, out method))
            {
                for (Type current = type; method == null && current != null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            return method;
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
