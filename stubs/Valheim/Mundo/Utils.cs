// Stand-in for Valheim's small helpers: StringExtensionMethods, Utils, Vector2i, Vector2s and ZLog.
using System;
using UnityEngine;

public static class StringExtensionMethods
{
	// A deterministic hash of the text (FNV-1a over the UTF-16 code units), the same in every run.
	public static int GetStableHashCode(this string str)
	{
		unchecked
		{
			uint hash = 2166136261;
			foreach (char c in str)
			{
				hash = (hash ^ (byte)c) * 16777619;
				hash = (hash ^ (byte)(c >> 8)) * 16777619;
			}
			return (int)hash;
		}
	}
}

public static class Utils
{
	public static Camera GetMainCamera()
	{
		return Camera.main;
	}

	// The prefab name of an instance: "Sword(Clone)" gives "Sword".
	public static string GetPrefabName(string name)
	{
		int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
		return i >= 0 ? name.Substring(0, i) : name;
	}
}

[Serializable]
public struct Vector2i
{
	public int x;
	public int y;

	public static readonly Vector2i zero = new Vector2i(0, 0);

	public Vector2i(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}

[Serializable]
public struct Vector2s : IEquatable<Vector2s>
{
	public short x;
	public short y;

	public Vector2s(int x, int y)
	{
		this.x = (short)x;
		this.y = (short)y;
	}

	public bool Equals(Vector2s other) => x == other.x && y == other.y;
	public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
	public override int GetHashCode() => x * 397 ^ y;
	public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
	public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
	public override string ToString() => "(" + x + ", " + y + ")";
}

// The game's log: lines go to standard output.
public static class ZLog
{
	public static void Log(object o) => System.Console.Out.WriteLine(o);
	public static void LogWarning(object o) => System.Console.Out.WriteLine("Warning: " + o);
}
