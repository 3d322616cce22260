// Stand-in for Valheim's CraftingStation and StationExtension: a station's level is one plus the
// extensions attached to it.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
	public string m_name = "";
	public List<StationExtension> m_attachedExtensions = new List<StationExtension>();

	public int GetLevel()
	{
		m_attachedExtensions.RemoveAll(e => e == null);
		return 1 + m_attachedExtensions.Count;
	}
}

public class StationExtension : MonoBehaviour
{
	// The station (prefab) this extends: it attaches to the nearest live one of that name within m_maxStationDistance.
	public CraftingStation m_craftingStation;
	public float m_maxStationDistance = 5f;

	private void Start()
	{
		if (m_craftingStation == null)
		{
			return;
		}
		CraftingStation nearest = null;
		float best = m_maxStationDistance;
		foreach (CraftingStation station in Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
		{
			float d = Vector3.Distance(station.transform.position, transform.position);
			if (station.m_name == m_craftingStation.m_name && d <= best)
			{
				nearest = station;
				best = d;
			}
		}
		if (nearest != null && !nearest.m_attachedExtensions.Contains(this))
		{
			nearest.m_attachedExtensions.Add(this);
		}
	}
}
