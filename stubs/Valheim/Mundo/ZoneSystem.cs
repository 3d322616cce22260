// Stand-in for Valheim's ZoneSystem: the world's 64 m zones, the location types (ZoneLocation) and
// the placed or waiting location instances, one per zone. There is no world generator: a new world
// gets its centre locations (m_centerFirst, the start temple) at the centre, and every other location
// where it is registered (RegisterLocation). A zone is generated when the local player comes within
// m_activeArea zones of it; its waiting location is then spawned.
using System;
using System.Collections;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZoneSystem : MonoBehaviour
{
	public enum SpawnMode
	{
		Full,
		Ghost = 2
	}

	[Serializable]
	public class ZoneLocation
	{
		public bool m_enable = true;
		public string m_prefabName = "";
		public SoftReference<GameObject> m_prefab;
		public int m_hash;
		public Heightmap.Biome m_biome;
		public int m_quantity;
		public bool m_prioritized;
		public bool m_centerFirst;
		public string m_group = "";
		public float m_maxDistanceFromSimilar;
		public bool m_randomRotation = true;
		public float m_exteriorRadius = 10f;
	}

	public struct LocationInstance
	{
		public ZoneLocation m_location;
		public Vector3 m_position;
		public bool m_placed;
	}

	// A sector's index in ZDOMan.m_objectsBySector (-1 outside it).
	public struct SectorIndex : IEquatable<SectorIndex>
	{
		public int Sector;

		public SectorIndex(int sector)
		{
			Sector = sector;
		}

		public bool Equals(SectorIndex other) => Sector == other.Sector;
		public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
		public override int GetHashCode() => Sector;
	}

	public const float c_ZoneSize = 64f;

	public static ZoneSystem instance;

	public float m_waterLevel = 30f;
	public int m_activeArea = 1;

	public List<ZoneLocation> m_locations = new List<ZoneLocation>();
	public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();
	public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

	// The instances by location name, by group, and by group for locations kept within a distance of their group.
	public Dictionary<string, List<LocationInstance>> m_locationIDCache = new Dictionary<string, List<LocationInstance>>();
	public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
	public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();

	// Set while the new world's locations are being generated.
	public Coroutine m_generateLocationsCoroutine;

	private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
	private readonly HashSet<string> m_globalKeys = new HashSet<string>();

	public bool LocationsGenerated { get; private set; }

	public void Awake()
	{
		instance = this;
		if (WorldGenerator.instance == null)
		{
			WorldGenerator.Initialize(0);
		}
		SetupLocations();
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	// Indexes the location types by hash.
	public void SetupLocations()
	{
		m_locationsByHash.Clear();
		foreach (ZoneLocation location in m_locations)
		{
			if (location == null)
			{
				continue;
			}
			if (location.m_hash == 0)
			{
				location.m_hash = location.m_prefabName.GetStableHashCode();
			}
			m_locationsByHash[location.m_hash] = location;
		}
	}

	public void Start()
	{
		if (m_locationInstances.Count == 0)
		{
			m_generateLocationsCoroutine = StartCoroutine(GenerateLocations());
		}
		else
		{
			LocationsGenerated = true;
		}
	}

	private IEnumerator GenerateLocations()
	{
		foreach (ZoneLocation location in m_locations)
		{
			if (location != null && location.m_enable && location.m_centerFirst)
			{
				// Only locations marked m_centerFirst are placed here, all at the world's centre.
				// m_quantity, m_biome, m_prioritized and m_maxDistanceFromSimilar play no part,
				// whereas Valheim's generator spreads each location type over the world up to
				// m_quantity times in its biomes.
				RegisterLocation(location, new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f), false);
			}
		}
		yield return null;
		LocationsGenerated = true;
		m_generateLocationsCoroutine = null;
	}

	private void Update()
	{
		Player player = Player.m_localPlayer;
		if (player == null)
		{
			return;
		}
		Vector2s centre = GetZone(player.transform.position);
		for (int y = centre.y - m_activeArea; y <= centre.y + m_activeArea; y++)
		{
			for (int x = centre.x - m_activeArea; x <= centre.x + m_activeArea; x++)
			{
				Vector2s zone = new Vector2s(x, y);
				if (!IsZoneGenerated(zone))
				{
					SpawnZone(zone);
				}
			}
		}
	}

	// Generates a zone: its waiting location, if any, is spawned.
	private void SpawnZone(Vector2s zone)
	{
		m_generatedZones.Add(zone);
		// A zone that becomes generated here gets only its waiting location. No heightmap,
		// vegetation or spawners are built, unlike Valheim, which creates the zone's terrain and
		// objects.
		if (!m_locationInstances.TryGetValue(zone, out LocationInstance waiting) || waiting.m_placed || waiting.m_location == null)
		{
			return;
		}
		int seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
		Quaternion rot = waiting.m_location.m_randomRotation
			? Quaternion.Euler(0f, new System.Random(seed).Next(0, 16) * 22.5f, 0f)
			: Quaternion.identity;
		SpawnLocation(waiting.m_location, seed, waiting.m_position, rot, SpawnMode.Full, new List<GameObject>(), false);
		RemoveFromCaches(waiting);
		waiting.m_placed = true;
		m_locationInstances[zone] = waiting;
		AddToCaches(waiting);
	}

	public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

	public static Vector2s GetZone(Vector3 point)
	{
		int x = Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize);
		int y = Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize);
		return new Vector2s(x, y);
	}

	public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

	public static SectorIndex SectorToIndex(int x, int y)
	{
		return new SectorIndex(ZDOMan.instance != null ? ZDOMan.instance.SectorToIndex(new Vector2s(x, y)) : -1);
	}

	public bool ZoneHasLocation(Vector3 point) => m_locationInstances.ContainsKey(GetZone(point));

	public Dictionary<Vector2s, LocationInstance>.ValueCollection GetLocationList() => m_locationInstances.Values;

	public ZoneLocation GetLocation(int hash) => m_locationsByHash.TryGetValue(hash, out ZoneLocation location) ? location : null;

	public ZoneLocation GetLocation(string name)
	{
		foreach (ZoneLocation location in m_locations)
		{
			if (location != null && location.m_prefabName == name)
			{
				return location;
			}
		}
		return null;
	}

	// Records an instance of the location at pos, placed (generated) or waiting for its zone.
	public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
	{
		Vector2s zone = GetZone(pos);
		if (m_locationInstances.ContainsKey(zone))
		{
			ZLog.LogWarning("Location already exist in zone " + zone);
			return;
		}
		LocationInstance instance = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
		m_locationInstances.Add(zone, instance);
		AddToCaches(instance);
	}

	// Drops the instances of the location that haven't been placed yet.
	public void RemoveUnplacedLocations(ZoneLocation location)
	{
		List<Vector2s> drop = new List<Vector2s>();
		foreach (KeyValuePair<Vector2s, LocationInstance> kv in m_locationInstances)
		{
			if (kv.Value.m_location == location && !kv.Value.m_placed)
			{
				drop.Add(kv.Key);
			}
		}
		foreach (Vector2s zone in drop)
		{
			RemoveFromCaches(m_locationInstances[zone]);
			m_locationInstances.Remove(zone);
		}
	}

	// Puts the location in the world at pos: each part with a ZNetView becomes its own network
	// object; in Full mode a LocationProxy network object rebuilds the rest under it.
	public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
		List<GameObject> spawnedGhostObjects, bool clearArea)
	{
		if (location == null || location.m_prefab == null)
		{
			return null;
		}
		location.m_prefab.Load();
		GameObject prefab = location.m_prefab.Asset;
		try
		{
			if (prefab == null)
			{
				return null;
			}
			if (mode == SpawnMode.Full || mode == SpawnMode.Ghost)
			{
				foreach (ZNetView part in prefab.GetComponentsInChildren<ZNetView>(true))
				{
					if (part.gameObject == prefab || HasNetworkParent(part.transform, prefab.transform))
					{
						continue;
					}
					Vector3 local = prefab.transform.InverseTransformPoint(part.transform.position);
					Quaternion localRot = Quaternion.Inverse(prefab.transform.rotation) * part.transform.rotation;
					GameObject go = Object.Instantiate(part.gameObject, pos + rot * local, rot * localRot);
					if (mode == SpawnMode.Ghost)
					{
						spawnedGhostObjects.Add(go);
					}
				}
			}
			if (mode == SpawnMode.Ghost)
			{
				return null;
			}
			GameObject proxy = new GameObject("LocationProxy");
			proxy.transform.position = pos;
			proxy.transform.rotation = rot;
			ZNetView nview = proxy.AddComponent<ZNetView>();
			LocationProxy locationProxy = proxy.AddComponent<LocationProxy>();
			if (nview.IsValid())
			{
				nview.GetZDO().Set(ZDOVars.s_location, location.m_hash);
				nview.GetZDO().Set(ZDOVars.s_seed, seed);
			}
			locationProxy.SpawnLocation();
			return proxy;
		}
		finally
		{
			location.m_prefab.Release();
		}
	}

	private static bool HasNetworkParent(Transform t, Transform root)
	{
		for (Transform p = t.parent; p != null && p != root; p = p.parent)
		{
			if (p.GetComponent<ZNetView>() != null)
			{
				return true;
			}
		}
		return false;
	}

	public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
	{
		closest = default;
		float best = float.MaxValue;
		foreach (LocationInstance instance in m_locationInstances.Values)
		{
			if (instance.m_location == null || instance.m_location.m_prefabName != name)
			{
				continue;
			}
			float d = Vector3.Distance(instance.m_position, point);
			if (d < best)
			{
				best = d;
				closest = instance;
			}
		}
		return closest.m_location != null;
	}

	// The terrain's height at p, once its zone has been generated.
	public bool GetGroundHeight(Vector3 p, out float height)
	{
		// The height comes from the world generator instead of a raycast against the terrain
		// colliders as in Valheim, so terrain edits and built pieces are not seen. The bool only
		// says whether the zone has been generated.
		height = WorldGenerator.instance.GetHeight(p.x, p.z);
		return IsZoneGenerated(GetZone(p));
	}

	public float GetGroundHeight(Vector3 p)
	{
		GetGroundHeight(p, out float height);
		return height;
	}

	/// <summary>
	/// Global keys live only in this component's lower-cased set. Valheim also shares them between
	/// server and clients over the network, which this stub never does.
	/// </summary>
	public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

	public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

	public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

	private void AddToCaches(LocationInstance instance)
	{
		ZoneLocation location = instance.m_location;
		if (location == null)
		{
			return;
		}
		Cache(m_locationIDCache, location.m_prefabName).Add(instance);
		if (!string.IsNullOrEmpty(location.m_group))
		{
			Cache(m_locationGroupCache, location.m_group).Add(instance);
			if (location.m_maxDistanceFromSimilar > 0f)
			{
				Cache(m_locationMaxGroupCache, location.m_group).Add(instance);
			}
		}
	}

	private void RemoveFromCaches(LocationInstance instance)
	{
		foreach (Dictionary<string, List<LocationInstance>> cache in new[] { m_locationIDCache, m_locationGroupCache, m_locationMaxGroupCache })
		{
			foreach (List<LocationInstance> list in cache.Values)
			{
				list.RemoveAll(l => l.m_location == instance.m_location && l.m_position == instance.m_position);
			}
		}
	}

	private static List<LocationInstance> Cache(Dictionary<string, List<LocationInstance>> cache, string key)
	{
		if (!cache.TryGetValue(key, out List<LocationInstance> list))
		{
			cache[key] = list = new List<LocationInstance>();
		}
		return list;
	}
}
