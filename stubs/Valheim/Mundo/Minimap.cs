// Stand-in for Valheim's Minimap: the map's pins, kept as data.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
	public enum PinType
	{
		Boss = 9
	}

	public class PinData
	{
		public string m_name;
		public PinType m_type;
		public Vector3 m_pos;
	}

	public static Minimap instance;

	public List<PinData> m_pins = new List<PinData>();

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

	public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
	{
		PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos };
		m_pins.Add(pin);
		return pin;
	}

	public void RemovePin(PinData pin)
	{
		m_pins.Remove(pin);
	}

	// A discovered location gets a pin, unless one like it is already there.
	public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
	{
		foreach (PinData pin in m_pins)
		{
			if (pin.m_type == type && pin.m_name == name && Vector3.Distance(pin.m_pos, pos) < 1f)
			{
				return;
			}
		}
		AddPin(pos, type, name, true, false);
	}
}
