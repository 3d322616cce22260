// Stand-in for Valheim's ZNetScene: the network prefabs by name hash and the live network objects by ZDO.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Prefabs are found by the stable hash of their name, taken from both prefab lists in Awake. Live
/// objects are mapped from their ZDO to their view, and the entry is dropped when either side is
/// destroyed.
/// </summary>
public class ZNetScene : MonoBehaviour
{
	public static ZNetScene instance;

	public List<GameObject> m_prefabs = new List<GameObject>();
	public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

	public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
	public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

	public void Awake()
	{
		instance = this;
		foreach (GameObject prefab in m_prefabs)
		{
			AddNamed(prefab);
		}
		foreach (GameObject prefab in m_nonNetViewPrefabs)
		{
			AddNamed(prefab);
		}
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	private void AddNamed(GameObject prefab)
	{
		if (prefab != null)
		{
			m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
		}
	}

	public GameObject GetPrefab(int hash)
	{
		return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
	}

	public GameObject GetPrefab(string name)
	{
		return GetPrefab(name.GetStableHashCode());
	}

	public void AddInstance(ZDO zdo, ZNetView nview)
	{
		m_instances[zdo] = nview;
	}

	internal void RemoveInstance(ZDO zdo, ZNetView nview)
	{
		if (m_instances.TryGetValue(zdo, out ZNetView known) && known == nview)
		{
			m_instances.Remove(zdo);
		}
	}

	public ZNetView FindInstance(ZDO zdo)
	{
		return zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) ? nview : null;
	}

	public GameObject FindInstance(ZDOID id)
	{
		ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
		ZNetView nview = FindInstance(zdo);
		return nview != null ? nview.gameObject : null;
	}

	// Destroys the object and, when this peer owns it, its ZDO.
	public void Destroy(GameObject go)
	{
		ZNetView nview = go.GetComponent<ZNetView>();
		if (nview != null && nview.GetZDO() != null)
		{
			ZDO zdo = nview.GetZDO();
			nview.ResetZDO();
			m_instances.Remove(zdo);
			if (zdo.IsOwner())
			{
				ZDOMan.instance.DestroyZDO(zdo);
			}
		}
		Object.Destroy(go);
	}

	// A ZDO destroyed elsewhere takes its object with it.
	internal void OnZDODestroyed(ZDO zdo)
	{
		if (m_instances.TryGetValue(zdo, out ZNetView nview))
		{
			m_instances.Remove(zdo);
			if (nview != null)
			{
				nview.ResetZDO();
				Object.Destroy(nview.gameObject);
			}
		}
	}
}
