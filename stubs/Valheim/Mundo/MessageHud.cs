// Stand-in for Valheim's MessageHud: shows the player's messages; here each one is localized,
// printed to standard output and kept in m_messages.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
	public enum MessageType
	{
		TopLeft = 1,
		Center = 2
	}

	public static MessageHud instance;

	public List<string> m_messages = new List<string>();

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

	public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
	{
		string shown = Localization.instance.Localize(text);
		if (amount > 1)
		{
			shown += " x" + amount;
		}
		m_messages.Add(shown);
		System.Console.Out.WriteLine("[" + type + "] " + shown);
	}
}
