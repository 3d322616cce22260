// Stand-in for Valheim's Location and LocationProxy. A Location is the root of a location prefab
// (its footprint as data). A LocationProxy is the network object of a placed location: it rebuilds
// the prefab's parts that have no ZNetView of their own (those are network objects apart).
using UnityEngine;

public class Location : MonoBehaviour
{
	public float m_exteriorRadius = 20f;
	public bool m_clearArea = true;
	public bool m_noBuild = true;
}

public class LocationProxy : MonoBehaviour
{
	private ZNetView m_nview;
	private GameObject m_instance;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
	}

	private void Start()
	{
		SpawnLocation();
	}

	// Builds, under this object, the location's parts that carry no ZNetView.
	public bool SpawnLocation()
	{
		if (m_instance != null || m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null)
		{
			return m_instance != null;
		}
		ZoneSystem.ZoneLocation location = ZoneSystem.instance.GetLocation(m_nview.GetZDO().GetInt(ZDOVars.s_location));
		if (location == null || location.m_prefab == null)
		{
			return false;
		}
		location.m_prefab.Load();
		GameObject prefab = location.m_prefab.Asset;
		if (prefab == null)
		{
			location.m_prefab.Release();
			return false;
		}
		GameObject holder = new GameObject("LocationProxy_holder");
		holder.SetActive(false);
		GameObject copy = Object.Instantiate(prefab, holder.transform, false);
		foreach (ZNetView part in copy.GetComponentsInChildren<ZNetView>(true))
		{
			if (part == null)
			{
				continue;
			}
			if (part.gameObject == copy)
			{
				Object.DestroyImmediate(part);
			}
			else
			{
				Object.DestroyImmediate(part.gameObject);
			}
		}
		copy.transform.SetParent(transform, false);
		copy.transform.localPosition = Vector3.zero;
		copy.transform.localRotation = Quaternion.identity;
		Object.DestroyImmediate(holder);
		location.m_prefab.Release();
		m_instance = copy;
		return true;
	}
}
