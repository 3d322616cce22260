// Stand-in for Valheim's Container, TombStone and Incinerator: a chest's inventory, the grave a
// player's items wait in, and the obliterator that burns what its chest holds.
using System;
using UnityEngine;

public class Container : MonoBehaviour
{
	public string m_name = "Container";
	public int m_width = 3;
	public int m_height = 2;

	public Action m_onTakeAllSuccess;

	private Inventory m_inventory;

	private void Awake()
	{
		GetInventory();
	}

	public Inventory GetInventory()
	{
		if (m_inventory == null)
		{
			m_inventory = new Inventory(m_name, null, m_width, m_height);
		}
		return m_inventory;
	}

	// The character takes everything that fits; then the success callback runs.
	public bool TakeAll(Humanoid character)
	{
		character.GetInventory().MoveAll(GetInventory());
		m_onTakeAllSuccess?.Invoke();
		return true;
	}
}

public class TombStone : MonoBehaviour, Interactable
{
	private Container m_container;
	private ZNetView m_nview;

	private void Awake()
	{
		m_container = GetComponent<Container>();
		m_nview = GetComponent<ZNetView>();
		if (m_container != null)
		{
			m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
		}
	}

	public bool Interact(Humanoid character, bool hold, bool alt)
	{
		if (hold || m_container == null || m_container.GetInventory().NrOfItems() == 0)
		{
			return false;
		}
		return m_container.TakeAll(character);
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

	// After a take-all: the player is told, and an emptied grave goes away.
	public void OnTakeAllSuccess()
	{
		Player player = Player.m_localPlayer;
		if (player != null)
		{
			player.Message(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
		}
		if (m_container != null && m_container.GetInventory().NrOfItems() == 0 && m_nview != null && m_nview.IsValid())
		{
			m_nview.Destroy();
		}
	}
}

public class Incinerator : MonoBehaviour
{
	public Container m_container;

	// Burns every item in the chest.
	public bool OnIncinerate(Humanoid user)
	{
		if (m_container == null)
		{
			return false;
		}
		Inventory inventory = m_container.GetInventory();
		foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(inventory.GetAllItems()))
		{
			inventory.RemoveItem(item);
		}
		return true;
	}
}
