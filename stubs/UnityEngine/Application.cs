// Stand-in for Unity's Debug (logs to standard output), Resources, Input with KeyCode (keys set by the stand-in-only Input.SetKey) and script attributes.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Debug
{
    public static void Log(object message) => Console.Out.WriteLine($"[Info   : Unity Log] {message}");
    public static void LogWarning(object message) => Console.Out.WriteLine($"[Warning: Unity Log] {message}");
    public static void LogError(object message) => Console.Out.WriteLine($"[Error  : Unity Log] {message}");
    public static void LogException(Exception exception) => LogError(exception);
}

public static class Resources
{
    // Every live object of the type: active and inactive scene objects and assets.
    public static Object[] FindObjectsOfTypeAll(Type type) => Registry.Find(type, true).ToArray();
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
}

public static class Input
{
    private static readonly HashSet<KeyCode> s_Held = new(), s_PendingDown = new(), s_PendingUp = new(), s_Down = new(), s_Up = new();

    // Stand-in only: presses (down) or releases a key. GetKey reports it at once; GetKeyDown and
    // GetKeyUp during the next frame only.
    public static void SetKey(KeyCode key, bool down)
    {
        if (down ? s_Held.Add(key) : s_Held.Remove(key)) (down ? s_PendingDown : s_PendingUp).Add(key);
    }
    internal static void BeginFrame()
    {
        EndFrame();
        s_Down.UnionWith(s_PendingDown);
        s_Up.UnionWith(s_PendingUp);
        s_PendingDown.Clear();
        s_PendingUp.Clear();
    }
    internal static void EndFrame()
    {
        s_Down.Clear();
        s_Up.Clear();
    }
    public static bool GetKey(KeyCode key) => s_Held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
    public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

[AttributeUsage(AttributeTargets.Field)]
public sealed class RangeAttribute : Attribute
{
    public readonly float min, max;
    public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
}

// Messages of classes with a higher order run later.
[AttributeUsage(AttributeTargets.Class)]
public class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

// AddComponent adds the required component first.
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}
