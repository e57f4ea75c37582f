// Stand-in for the Unity engine (UnityEngine), which can't be had here: objects, components and
// transforms, with only the members that the project calls. Unlike the engine, Destroy takes
// effect at once, and a transform keeps its world pose: moving a parent does not move its children.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// A copy of the object with its components, their field values and its children, placed
        /// at position and rotation; each child keeps its pose relative to the original.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var turn = rotation * Quaternion.Inverse(original.transform.rotation);
            var copy = Copy(original, position, rotation, turn, position - (turn * original.transform.position));
            copy.name += "(Clone)";

            foreach (var component in copy.GetComponentsInChildren<Component>(true))
            {
                CallAwake(component);
            }

            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                MarkDestroyed(gameObject);
            }
            else if (obj is not null)
            {
                obj.destroyed = true;
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        internal static void CallAwake(Component component) =>
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);

        private static void MarkDestroyed(GameObject gameObject)
        {
            gameObject.destroyed = true;
            gameObject.transform.destroyed = true;
            gameObject.components.ForEach(component => component.destroyed = true);

            foreach (Transform child in gameObject.transform)
            {
                MarkDestroyed(child.gameObject);
            }
        }

        private static Object Alive(Object obj) => obj is null || obj.destroyed ? null : obj;

        /// <summary>
        /// Copies original to position and rotation, and each object below it to offset plus its
        /// own position turned by turn.
        /// </summary>
        private static GameObject Copy(GameObject original, Vector3 position, Quaternion rotation, Quaternion turn, Vector3 offset)
        {
            var copy = new GameObject(original.name) { layer = original.layer, isStatic = original.isStatic };
            copy.SetActive(original.activeSelf);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.localScale = original.transform.localScale;

            foreach (var component in original.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }

            foreach (Transform child in original.transform)
            {
                Copy(child.gameObject, offset + (turn * child.position), turn * child.rotation, turn, offset).transform.SetParent(copy.transform);
            }

            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public bool isStatic;

        public int layer;

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            CallAwake(component);

            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Components of type T on this object and every object below it; inactive objects only
        /// with includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!activeSelf && !includeInactive)
            {
                return new T[0];
            }

            return components.OfType<T>()
                .Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>
        /// Components of type T on this object and each parent above it.
        /// </summary>
        public T[] GetComponentsInParent<T>()
        {
            var parent = transform.parent;

            return components.OfType<T>().Concat(parent == null ? new T[0] : parent.gameObject.GetComponentsInParent<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 position;

        public Quaternion rotation = Quaternion.identity;

        public Vector3 localScale = Vector3.one;

        public Vector3 lossyScale => localScale;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, localScale);

        public void SetParent(Transform parent)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Walks a copy of the children, so a child may be destroyed during the loop.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }
}
