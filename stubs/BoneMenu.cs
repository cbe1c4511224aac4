// Stand-in for BoneLib's BoneMenu: pages whose elements the host shows and presses.
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Page
{
    public static Page Root { get; } = new();

    public List<Page> Pages { get; } = new();

    public List<Element> Elements { get; } = new();

    /// <summary>
    /// The name and color are ignored here, unlike BoneLib, where they label and tint the new page.
    /// </summary>
    public Page CreatePage(string name, Color color)
    {
        Pages.Add(new Page());
        return Pages[^1];
    }

    /// <summary>
    /// The color is dropped by every Create method in this stub, while BoneLib draws elements in
    /// it.
    /// </summary>
    public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max,
        Action<float> callback) => Add(new FloatElement(name, value, increment, min, max, callback));

    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) =>
        Add(new BoolElement(name, value, callback));

    public FunctionElement CreateFunction(string name, Color color, Action callback) =>
        Add(new FunctionElement(name, callback));

    private T Add<T>(T element) where T : Element
    {
        Elements.Add(element);
        return element;
    }
}

public abstract class Element(string name)
{
    public string Name => name;

    public abstract void Press(int steps);
}

public class FloatElement(string name, float value, float increment, float min, float max, Action<float> callback)
    : Element(name)
{
    public float Value { get; set; } = value;

    public override void Press(int steps)
    {
        Value = Math.Clamp(Value + increment * steps, min, max);
        callback(Value);
    }

    public override string ToString() => $"{Name}: {Value}";
}

public class BoolElement(string name, bool value, Action<bool> callback) : Element(name)
{
    public bool Value { get; set; } = value;

    public override void Press(int steps)
    {
        Value = !Value;
        callback(Value);
    }

    public override string ToString() => $"{Name}: {(Value ? "on" : "off")}";
}

public class FunctionElement(string name, Action callback) : Element(name)
{
    public override void Press(int steps) => callback();

    public override string ToString() => Name;
}
