// Stand-in for the Unity engine and TextMeshPro, which cannot be had here: a plain tree of objects and
// components. Nothing is drawn and no frame runs, so an Invoke is only recorded.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public string name;

        public static implicit operator bool(Object obj) => (object)obj != null && !obj._destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            // Components are copied field by field, so a copy shares reference fields such as a
            // Button's onClick with the original, and no Awake runs. Unity copies by
            // serialization, drops listeners added with AddListener and calls Awake on active
            // copies.
            foreach (Component component in original.Components.Where(c => !(c is Transform)))
                copy.Attach(component.Copy());
            for (int i = 0; i < original.transform.childCount; i++)
                Instantiate(original.transform.GetChild(i).gameObject, copy.transform, worldPositionStays);
            return copy;
        }

        /// <summary>The object, its components and children count as false from then on.</summary>
        public static void Destroy(Object obj)
        {
            // Takes effect at once here, detaching and falsifying the object immediately, unlike
            // Unity, which destroys at the end of the frame.
            if (obj is GameObject gameObject)
                gameObject.transform.parent = null;
            obj.MarkDestroyed();
        }

        internal virtual void MarkDestroyed() => _destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)Components[0];

        public void SetActive(bool value) => activeSelf = value;

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
                found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            foreach (Component component in Components)
                component.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
                found = found?._children.Find(child => child.gameObject.name == name);
            return found;
        }

        public void SetSiblingIndex(int index)
        {
            _parent._children.Remove(this);
            _parent._children.Insert(index, this);
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            foreach (Transform child in _children)
                child.gameObject.MarkDestroyed();
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly HashSet<string> _invoked = new HashSet<string>();

        public void Invoke(string methodName, float time) => _invoked.Add(methodName);

        public bool IsInvoking(string methodName) => _invoked.Contains(methodName);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        /// <summary>Takes #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            // Colour names give false here, unlike Unity, which also accepts a fixed set of names
            // such as red.
            string hex = htmlString?.StartsWith("#") == true ? htmlString.Substring(1) : "";
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(digit => new string(digit, 2)));
            if (hex.Length == 6)
                hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, null, out uint rgba))
                return false;
            color = new Color(Channel(24), Channel(16), Channel(8), Channel(0));
            return true;

            float Channel(int shift) => (rgba >> shift & 0xFF) / 255f;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction _calls;

        public void AddListener(UnityAction call) => _calls += call;

        public void Invoke() => _calls?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public struct Navigation { }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable = true;
        public Navigation navigation;
        public Transition transition;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Text : MonoBehaviour
    {
        public string text;
        public Color color;
    }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public Color color;
        public Color faceColor;
        public bool enableVertexGradient;

        /// <summary>
        /// Does nothing here; TextMeshPro rebuilds the text mesh.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
    }
}
