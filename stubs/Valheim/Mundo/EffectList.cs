// Stand-in for Valheim's EffectList: the effect prefabs (particles, sounds...) that an event makes,
// each instantiated where the event happens.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList
{
	[Serializable]
	public class EffectData
	{
		public GameObject m_prefab;
		public bool m_enabled = true;
		// Made only for this variant of the item (-1: every variant).
		public int m_variant = -1;
		public bool m_attach;
		public bool m_inheritParentRotation;
		public bool m_inheritParentScale;
		public bool m_randomRotation;
		public bool m_scale;
		public string m_childTransform = "";
	}

	public EffectData[] m_effectPrefabs = new EffectData[0];

	// Instantiates every enabled prefab (of that variant) at basePos; attached ones follow baseParent.
	public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID hitObject = default)
	{
		List<GameObject> made = new List<GameObject>();
		foreach (EffectData effect in m_effectPrefabs)
		{
			if (effect == null || !effect.m_enabled || effect.m_prefab == null
				|| (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
			{
				continue;
			}
			Transform parent = baseParent;
			if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
			{
				Transform child = parent.Find(effect.m_childTransform);
				if (child != null)
				{
					parent = child;
				}
			}
			Vector3 pos = basePos;
			Quaternion rot = baseRot;
			if (effect.m_randomRotation)
			{
				rot = Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f));
			}
			else if (parent != null && effect.m_inheritParentRotation)
			{
				rot = parent.rotation;
			}
			if (parent != null && effect.m_attach)
			{
				pos = parent.position;
			}
			GameObject go = Object.Instantiate(effect.m_prefab, pos, rot);
			if (effect.m_scale)
			{
				go.transform.localScale = (parent != null && effect.m_inheritParentScale ? parent.localScale : Vector3.one) * scale;
			}
			if (parent != null && effect.m_attach)
			{
				go.transform.SetParent(parent, true);
			}
			made.Add(go);
		}
		return made.ToArray();
	}
}
