// Stand-in for BoneLib's in-game menu: pages that keep their elements so a user's choice can be made on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    protected Element(string name) => ElementName = name;
    public string ElementName { get; }
}

/// <summary>
/// Setting Value only changes what is shown; Choose is the user's pick, which also runs the callback.
/// </summary>
public sealed class ValueElement<T> : Element
{
    readonly Action<T> callback;
    public ValueElement(string name, T value, Action<T> callback) : base(name) { Value = value; this.callback = callback; }
    public T Value { get; set; }
    public void Choose(T value) { Value = value; callback?.Invoke(value); }
}

public sealed class FunctionElement : Element
{
    readonly Action callback;
    public FunctionElement(string name, Action callback) : base(name) => this.callback = callback;
    public void Choose() => callback?.Invoke();
}

public sealed class Page : Element
{
    public Page(string name) : base(name) { }
    /// <summary>
    /// Null until the game has built its menu; the host then creates it.
    /// </summary>
    public static Page Root { get; set; }
    public List<Element> Elements { get; } = new();
    public T Find<T>(string name) where T : Element => Elements.OfType<T>().FirstOrDefault(e => e.ElementName == name);
    T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    public Page CreatePage(string name, Color color) => Add(new Page(name));
    public ValueElement<bool> CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new ValueElement<bool>(name, value, callback));
    public ValueElement<float> CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        => Add(new ValueElement<float>(name, value, callback));
    public ValueElement<int> CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
        => Add(new ValueElement<int>(name, value, callback));
    public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
}
