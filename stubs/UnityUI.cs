// Stand-in for the Unity engine (not the real one): just enough for the plug-in to build and run outside the game.
// UI, events and the event system.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta;
    }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        // A graphic lays out in a RectTransform; one is added when the object has none.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
    public class Image : Graphic { }
    public class InputField : MonoBehaviour { public bool isFocused; }
}

namespace UnityEngine.Events
{
    // The listeners wired in the editor: a target object and the name of the method called on it.
    public abstract class UnityEventBase
    {
        readonly List<KeyValuePair<Object, string>> persistent = new List<KeyValuePair<Object, string>>();
        public void AddPersistentListener(Object target, string methodName) => persistent.Add(new KeyValuePair<Object, string>(target, methodName));
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].Key;
        public string GetPersistentMethodName(int index) => persistent[index].Value;
    }
    public class UnityEvent<T0> : UnityEventBase { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}
