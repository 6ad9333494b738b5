// Stand-in for BoneLib, the library mod the mod uses (BoneLib, BoneLib.BoneMenu,
// BoneLib.Notifications): the game's events, the player, spawning a crate, the menu and the
// popups. A stand-in, a small working replacement: the game driver raises the events and sets the player.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action OnLevelUnloaded;
        public static event Action OnWarehouseReady;

        internal static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
        internal static void WarehouseReady() => OnWarehouseReady?.Invoke();
    }

    public static class Player
    {
        public static Transform Head { get; internal set; }
        public static Hand LeftHand { get; internal set; }
        public static Hand RightHand { get; internal set; }

        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.m_CurrentAttachedGO : null;
    }

    public static class HelperMethods
    {
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation = default, Vector3 scale = default,
                                      bool ignorePolicy = false, Action<GameObject> spawnAction = null)
        {
            var spawned = AssetWarehouse.Instance?.Spawn(barcode, position, rotation.w == 0f && rotation.x == 0f && rotation.y == 0f && rotation.z == 0f ? Quaternion.identity : rotation, scale);
            if (spawned != null) spawnAction?.Invoke(spawned);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public class FunctionElement : Element
    {
        readonly Action action;
        public FunctionElement(string name, Color color, Action action) : base(name, color) { this.action = action; }
        public void OnElementSelected() => action?.Invoke();
    }

    public class BoolElement : Element
    {
        readonly Action<bool> changed;
        public BoolElement(string name, Color color, bool value, Action<bool> changed) : base(name, color) { Value = value; this.changed = changed; }
        public bool Value { get; private set; }
        public void SetValue(bool value) { Value = value; changed?.Invoke(value); }
    }

    public class FloatElement : Element
    {
        readonly Action<float> changed;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> changed) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; this.changed = changed;
        }
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        /// <summary>Set within the bounds, as the menu's arrows allow.</summary>
        public void SetValue(float value) { Value = Mathf.Clamp(value, MinValue, MaxValue); changed?.Invoke(Value); }
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page("BoneMenu", Color.white);

        public Page(string name, Color color) : base(name, color) { }
        public string Name => ElementName;
        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        T Add<T>(T element) where T : Element { Elements.Add(element); return element; }

        /// <summary>The element at a path of names joined by '/' below this page (a name may hold a '/' itself).</summary>
        public Element Find(string path)
        {
            foreach (var element in Elements)
            {
                if (path == element.ElementName) return element;
                if (element is Page page && path.StartsWith(element.ElementName + "/", StringComparison.Ordinal)
                    && page.Find(path.Substring(element.ElementName.Length + 1)) is Element found)
                    return found;
            }
            return null;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title, Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        /// <summary>
        /// Only writes the title and message to the log. BoneLib shows them as a popup in the
        /// player's view, where the type and popup length take effect; this stub ignores both.
        /// </summary>
        public static void Send(Notification notification) =>
            Debug.Log($"(popup) {notification.Title}: {notification.Message}");
    }
}
