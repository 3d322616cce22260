// Stand-in for Valheim's ZDO, ZDOID and ZDOVars: a ZDO is a keyed store of one network object's state.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
	public static readonly ZDOID None = new ZDOID(0L, 0u);

	public ZDOID(long userID, uint id)
	{
		UserID = userID;
		ID = id;
	}

	public long UserID { get; }
	public uint ID { get; }

	public bool IsNone() => UserID == 0L && ID == 0u;

	public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
	public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
	public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public class ZDO
{
	public enum ObjectType
	{
		Default
	}

	public ZDOID m_uid;

	private int m_prefab;
	private Vector3 m_position;
	private long m_owner;
	private bool m_valid = true;

	private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
	private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
	private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
	private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
	private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();

	public ZDO(ZDOID id, Vector3 position, int prefab)
	{
		m_uid = id;
		m_position = position;
		m_prefab = prefab;
	}

	public bool IsValid() => m_valid;
	internal void Invalidate() => m_valid = false;

	public int GetPrefab() => m_prefab;

	public Vector3 GetPosition() => m_position;

	public void SetPosition(Vector3 pos)
	{
		Vector2s before = GetSector();
		m_position = pos;
		if (GetSector() != before)
		{
			ZDOMan.instance?.SectorChanged(this, before);
		}
	}

	public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

	public long GetOwner() => m_owner;
	public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
	public void SetOwner(long uid) => m_owner = uid;

	// okForNotOwner: a peer that doesn't own the ZDO may write it (here every ZDO is this process's).
	public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;
	/// <summary>
	/// In this stub, each Set only stores the value; the game's ZDO also raises its data revision
	/// when a value changes, so that the change is sent to other peers.
	/// </summary>
	public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
	public void Set(int hash, long value) => m_longs[hash] = value;
	public void Set(int hash, float value) => m_floats[hash] = value;
	public void Set(int hash, string value) => m_strings[hash] = value;
	public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

	public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
	public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
	public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
	public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
	public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
	public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
}

// The hashes of the ZDO keys that the game and the mod share.
public static class ZDOVars
{
	public static readonly int s_rightItem = "RightItem".GetStableHashCode();
	public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
	public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
	public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
	public static readonly int s_health = "health".GetStableHashCode();
	public static readonly int s_tamed = "tamed".GetStableHashCode();
	public static readonly int s_playerID = "playerID".GetStableHashCode();
	public static readonly int s_playerName = "playerName".GetStableHashCode();
	public static readonly int s_creator = "creator".GetStableHashCode();
	public static readonly int s_stack = "stack".GetStableHashCode();
	public static readonly int s_quality = "quality".GetStableHashCode();
	public static readonly int s_variant = "variant".GetStableHashCode();
	public static readonly int s_crafterID = "crafterID".GetStableHashCode();
	public static readonly int s_crafterName = "crafterName".GetStableHashCode();
	public static readonly int s_location = "location".GetStableHashCode();
	public static readonly int s_seed = "seed".GetStableHashCode();
}
