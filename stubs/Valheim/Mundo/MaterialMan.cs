// Stand-in for Valheim's MaterialMan: per-object material values (a tint, an emission...) set on
// the object's renderers through property blocks, leaving the shared materials untouched.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps each object's values and, on any change, rebuilds one property block from all of them and
/// sets it on every renderer below, inactive ones included.
/// </summary>
public class MaterialMan : MonoBehaviour
{
	public static MaterialMan instance;

	private readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new Dictionary<GameObject, Dictionary<int, object>>();

	private void Awake()
	{
		instance = this;
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	public void SetValue<T>(GameObject go, int nameID, T value)
	{
		if (!m_values.TryGetValue(go, out Dictionary<int, object> values))
		{
			m_values[go] = values = new Dictionary<int, object>();
		}
		values[nameID] = value;
		Apply(go, values);
	}

	public void ResetValue(GameObject go, int nameID)
	{
		if (!m_values.TryGetValue(go, out Dictionary<int, object> values) || !values.Remove(nameID))
		{
			return;
		}
		Apply(go, values);
		if (values.Count == 0)
		{
			m_values.Remove(go);
		}
	}

	private static void Apply(GameObject go, Dictionary<int, object> values)
	{
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		foreach (KeyValuePair<int, object> kv in values)
		{
			switch (kv.Value)
			{
				case Color color:
					block.SetColor(kv.Key, color);
					break;
				case float number:
					block.SetFloat(kv.Key, number);
					break;
				case int number:
					block.SetFloat(kv.Key, number);
					break;
			}
		}
		foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
		{
			renderer.SetPropertyBlock(block);
		}
	}
}
