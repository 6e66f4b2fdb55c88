// Stand-in for BoneLib's BoneMenu (assembly BoneLib), which these machines lack: pages of named
// elements that the example host finds and sets as a player would. A float is held to its min and
// max, as the slider holds it, then the callback runs. Only the members Hl2Hud and the host call.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName;
        public Color ElementColor;
    }

    public class Page : Element
    {
        public static Page Root { get; } = new() { ElementName = "Root" };
        public readonly List<Element> Elements = new();

        private T Add<T>(T e, string name, Color color) where T : Element
        {
            e.ElementName = name;
            e.ElementColor = color;
            Elements.Add(e);
            return e;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(), name, color);
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement { Increment = increment, MinValue = minValue, MaxValue = maxValue, _value = startingValue, _callback = callback }, name, color);
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) =>
            Add(new BoolElement { _value = startingValue, _callback = callback }, name, color);

        /// <summary>The element of that name on this page or a page under it, or null.</summary>
        public Element Find(string name)
        {
            foreach (var e in Elements)
            {
                var hit = e.ElementName == name ? e : (e as Page)?.Find(name);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    public class FloatElement : Element
    {
        public float Increment, MinValue, MaxValue;
        internal float _value;
        internal Action<float> _callback;
        public float Value
        {
            get => _value;
            set { _value = Math.Clamp(value, MinValue, MaxValue); _callback?.Invoke(_value); }
        }
    }

    public class BoolElement : Element
    {
        internal bool _value;
        internal Action<bool> _callback;
        public bool Value
        {
            get => _value;
            set { _value = value; _callback?.Invoke(value); }
        }
    }
}
