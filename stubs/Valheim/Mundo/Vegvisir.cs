// Stand-in for Valheim's Vegvisir (a stone that, read, pins locations on the map) and TextViewer.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
	[Serializable]
	public class VegvisrLocation
	{
		public string m_locationName = "";
		public string m_pinName = "Pin";
		public Minimap.PinType m_pinType;
		public bool m_discoverAll;
	}

	public string m_name = "$piece_vegvisir";
	public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

	public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_register_location");

	public string GetHoverName() => m_name;

	// Reading it discovers, for each of its locations, the closest one (or all) on the map.
	public bool Interact(Humanoid character, bool hold, bool alt)
	{
		if (hold || Game.instance == null)
		{
			return false;
		}
		foreach (VegvisrLocation location in m_locations)
		{
			Game.instance.DiscoverClosestLocation(location.m_locationName, transform.position, location.m_pinName,
				(int)location.m_pinType, true, location.m_discoverAll);
		}
		character.Message(MessageHud.MessageType.Center, "$msg_locationrevealed");
		return true;
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Stand-in for Valheim's TextViewer: the text window; the shown text is localized, printed to
// standard output and kept in m_topic and m_text.
public class TextViewer : MonoBehaviour
{
	public enum Style
	{
		Rune
	}

	public static TextViewer instance;

	public string m_topic = "";
	public string m_text = "";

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

	public void ShowText(Style style, string topic, string textId, bool autoHide)
	{
		m_topic = Localization.instance.Localize(topic);
		m_text = Localization.instance.Localize(textId);
		System.Console.Out.WriteLine("[" + style + "] " + m_topic);
		System.Console.Out.WriteLine(m_text);
	}
}
