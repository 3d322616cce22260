// Stand-in for Valheim's ZDOMan: keeps the ZDOs by id and by sector (zone); this process is the only peer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
	public static ZDOMan instance;

	// The one session of this process (server, owner and only client).
	private const long s_sessionID = 0x526F41L;

	private readonly int m_width;
	private readonly int m_halfWidth;
	private uint m_nextUid = 1u;

	public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
	// One list per sector, indexed by ZoneSystem.SectorToIndex; ZDOs outside the square are kept by id only.
	public List<ZDO>[] m_objectsBySector;

	public ZDOMan(int width)
	{
		instance = this;
		m_width = width;
		m_halfWidth = width / 2;
		m_objectsBySector = new List<ZDO>[width * width];
	}

	/// <summary>
	/// In this stub, the session id is always the same fixed number, so every ZDOID made here has
	/// the same UserID; the game's ZDOMan makes a new random session id when it starts.
	/// </summary>
	public static long GetSessionID() => s_sessionID;

	public int SectorToIndex(Vector2s s)
	{
		int x = s.x + m_halfWidth;
		int y = s.y + m_halfWidth;
		if (x < 0 || y < 0 || x >= m_width || y >= m_width)
		{
			return -1;
		}
		return y * m_width + x;
	}

	public ZDO CreateNewZDO(Vector3 position, int prefabHash)
	{
		ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
		ZDO zdo = new ZDO(id, position, prefabHash);
		zdo.SetOwner(s_sessionID);
		m_objectsByID[id] = zdo;
		AddToSector(zdo, zdo.GetSector());
		return zdo;
	}

	public ZDO GetZDO(ZDOID id)
	{
		if (id.IsNone())
		{
			return null;
		}
		return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
	}

	public void DestroyZDO(ZDO zdo)
	{
		if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
		{
			return;
		}
		m_objectsByID.Remove(zdo.m_uid);
		RemoveFromSector(zdo, zdo.GetSector());
		zdo.Invalidate();
		if (ZNetScene.instance != null)
		{
			ZNetScene.instance.OnZDODestroyed(zdo);
		}
	}

	// The teleport portals of the world, by sector.
	public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals()
	{
		Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
		if (ZNetScene.instance == null)
		{
			return portals;
		}
		foreach (ZDO zdo in m_objectsByID.Values)
		{
			GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
			if (prefab == null || !prefab.name.StartsWith("portal", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			Vector2s sector = zdo.GetSector();
			ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(sector.x, sector.y);
			if (!portals.TryGetValue(index, out List<ZDO> list))
			{
				portals[index] = list = new List<ZDO>();
			}
			list.Add(zdo);
		}
		return portals;
	}

	internal void SectorChanged(ZDO zdo, Vector2s before)
	{
		if (!m_objectsByID.ContainsKey(zdo.m_uid))
		{
			return;
		}
		RemoveFromSector(zdo, before);
		AddToSector(zdo, zdo.GetSector());
	}

	private void AddToSector(ZDO zdo, Vector2s sector)
	{
		int index = SectorToIndex(sector);
		if (index < 0)
		{
			return;
		}
		if (m_objectsBySector[index] == null)
		{
			m_objectsBySector[index] = new List<ZDO>();
		}
		m_objectsBySector[index].Add(zdo);
	}

	private void RemoveFromSector(ZDO zdo, Vector2s sector)
	{
		int index = SectorToIndex(sector);
		if (index >= 0 && m_objectsBySector[index] != null)
		{
			m_objectsBySector[index].Remove(zdo);
		}
	}
}
