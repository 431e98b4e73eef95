/*
 * Stand-in for the engine's scene objects (not the real engine): objects, game objects and their
 * components, the transform hierarchy, renderers and materials, the clock, the mouse, and the
 * attribute and enums the mod names. Nothing is drawn.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // true for a live object, as the engine's objects test in conditions.
        public static implicit operator bool(Object _o)
        {
            return !ReferenceEquals(_o, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string _name)
        {
            name = _name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool _active)
        {
            activeSelf = _active;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type _type)
        {
            var _c = (Component)Activator.CreateInstance(_type, true);
            _c.gameObject = this;
            components.Add(_c);
            return _c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component _c in components)
            {
                if (_c is T _t)
                {
                    return _t;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public enum Space
    {
        Self
    }

    // a node of the scene: a local pose under its parent; world pose from the parent chain (no scale).
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentNode;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return parentNode; }
            set
            {
                parentNode?.children.Remove(this);
                parentNode = value;
                parentNode?.children.Add(this);
            }
        }

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int _index)
        {
            return children[_index];
        }

        // a child by name, or a path of child names separated by '/'; null when there is none.
        public Transform Find(string _path)
        {
            Transform _at = this;
            foreach (string _name in _path.Split('/'))
            {
                _at = _at.children.Find(_c => _c.name == _name);
                if (_at == null)
                {
                    return null;
                }
            }
            return _at;
        }

        public Vector3 position
        {
            get { return parentNode == null ? localPosition : parentNode.position + parentNode.rotation * localPosition; }
            set { localPosition = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * (value - parentNode.position); }
        }

        public Quaternion rotation
        {
            get { return parentNode == null ? localRotation : parentNode.rotation * localRotation; }
            set { localRotation = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value; }
        }

        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 InverseTransformPoint(Vector3 _point)
        {
            return Quaternion.Inverse(rotation) * (_point - position);
        }

        public Vector3 InverseTransformDirection(Vector3 _direction)
        {
            return Quaternion.Inverse(rotation) * _direction;
        }

        // turns it about its own axes, the one way the mod asks for (Space.Self).
        public void Rotate(float _x, float _y, float _z, Space _space)
        {
            localRotation = localRotation * Quaternion.Euler(_x, _y, _z);
        }
    }

    public class Material : Object
    {
        public int renderQueue;

        public Material(string _name, int _renderQueue)
        {
            name = _name;
            renderQueue = _renderQueue;
        }

        public Material(Material _source) : this(_source.name, _source.renderQueue)
        {
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    // the clock: the host's loop sets it before each step and frame.
    public static class Time
    {
        public static float time;
        public static float deltaTime = 0.02f;
        public static float fixedTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Input
    {
        // the mouse buttons held down; none unless the host sets one.
        public static readonly HashSet<int> MouseButtonsHeld = new HashSet<int>();

        public static bool GetMouseButton(int _button)
        {
            return MouseButtonsHeld.Contains(_button);
        }
    }

    public enum AvatarIKGoal
    {
        LeftFoot,
        RightFoot,
        LeftHand,
        RightHand
    }
}

namespace UnityEngine.Scripting
{
    // keeps a class from being stripped by the engine's build; nothing to do here.
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}
