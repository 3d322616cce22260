// Stand-in for Valheim's Inventory: a grid of slots holding item data; stackable items fill their
// stacks first, then the first empty slot.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
	private const int SaveVersion = 1;

	public int m_width = 4;
	public int m_height = 4;
	public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
	public Action m_onChanged;

	/// <summary>
	/// name and bkg are ignored in this stub, while the game's Inventory keeps them as its name and
	/// background sprite.
	/// </summary>
	public Inventory(string name, Sprite bkg, int w, int h)
	{
		m_width = w;
		m_height = h;
	}

	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

	public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

	public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

	public int CountItems(string name, int quality = -1)
	{
		int count = 0;
		foreach (ItemDrop.ItemData item in m_inventory)
		{
			if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
			{
				count += item.m_stack;
			}
		}
		return count;
	}

	public ItemDrop.ItemData GetItemAt(int x, int y)
	{
		foreach (ItemDrop.ItemData item in m_inventory)
		{
			if (item.m_gridPos.x == x && item.m_gridPos.y == y)
			{
				return item;
			}
		}
		return null;
	}

	public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
	{
		foreach (ItemDrop.ItemData item in m_inventory)
		{
			bool ammo = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
				|| item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable
				|| item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
			if (ammo && item.m_shared.m_ammoType == ammoName
				&& (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
			{
				return item;
			}
		}
		return null;
	}

	// Fills the stacks of the same item first, then puts the rest in the first empty slot.
	public bool AddItem(ItemDrop.ItemData item)
	{
		bool added = true;
		if (item.m_shared.m_maxStackSize > 1)
		{
			int left = item.m_stack;
			foreach (ItemDrop.ItemData stack in m_inventory)
			{
				if (left <= 0)
				{
					break;
				}
				if (stack != item && stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
					&& stack.m_stack < stack.m_shared.m_maxStackSize)
				{
					int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
					stack.m_stack += moved;
					left -= moved;
				}
			}
			if (left > 0)
			{
				Vector2i slot = FindEmptySlot();
				if (slot.x >= 0)
				{
					ItemDrop.ItemData rest = item.Clone();
					rest.m_stack = left;
					rest.m_gridPos = slot;
					m_inventory.Add(rest);
				}
				else
				{
					// What went onto stacks stays there; the rest is left on the item.
					item.m_stack = left;
					added = false;
				}
			}
		}
		else
		{
			Vector2i slot = FindEmptySlot();
			if (slot.x >= 0)
			{
				item.m_gridPos = slot;
				m_inventory.Add(item);
			}
			else
			{
				added = false;
			}
		}
		Changed();
		return added;
	}

	public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
	{
		return AddItem(item, item.m_stack, pos.x, pos.y);
	}

	// Puts amount of the item in the slot (x, y): into an empty slot, or onto a stack of the same item.
	public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool pickedUp = false)
	{
		amount = Mathf.Min(amount, item.m_stack);
		if (x < 0 || y < 0 || x >= m_width || y >= m_height)
		{
			return false;
		}
		ItemDrop.ItemData at = GetItemAt(x, y);
		bool all;
		if (at != null)
		{
			if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality)
			{
				return false;
			}
			int room = at.m_shared.m_maxStackSize - at.m_stack;
			if (room <= 0)
			{
				return false;
			}
			int moved = Mathf.Min(room, amount);
			at.m_stack += moved;
			item.m_stack -= moved;
			all = moved == amount;
		}
		else
		{
			ItemDrop.ItemData copy = item.Clone();
			copy.m_stack = amount;
			copy.m_gridPos = new Vector2i(x, y);
			m_inventory.Add(copy);
			item.m_stack -= amount;
			all = true;
		}
		Changed();
		return all;
	}

	// Makes the item from its prefab in ObjectDB and adds it; null when it doesn't fit.
	public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
	{
		ItemDrop.ItemData item = NewItem(name);
		if (item == null)
		{
			ZLog.Log("Failed to find item prefab " + name);
			return null;
		}
		item.m_stack = Mathf.Clamp(stack, 1, item.m_shared.m_maxStackSize);
		item.m_quality = quality;
		item.m_variant = variant;
		item.m_crafterID = crafterID;
		item.m_crafterName = crafterName;
		return AddItem(item) ? item : null;
	}

	public bool CanAddItem(GameObject prefab, int stack = -1)
	{
		ItemDrop drop = prefab.GetComponent<ItemDrop>();
		return drop != null && CanAddItem(drop.m_itemData, stack);
	}

	public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
	{
		if (stack <= 0)
		{
			stack = item.m_stack;
		}
		int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
		foreach (ItemDrop.ItemData at in m_inventory)
		{
			if (at.m_shared.m_name == item.m_shared.m_name && at.m_quality == item.m_quality)
			{
				room += Mathf.Max(0, at.m_shared.m_maxStackSize - at.m_stack);
			}
		}
		return room >= stack;
	}

	public bool RemoveItem(ItemDrop.ItemData item)
	{
		if (!m_inventory.Remove(item))
		{
			return false;
		}
		Changed();
		return true;
	}

	public bool RemoveItem(ItemDrop.ItemData item, int amount)
	{
		if (!m_inventory.Contains(item))
		{
			return false;
		}
		amount = Mathf.Min(item.m_stack, amount);
		if (amount == item.m_stack)
		{
			return RemoveItem(item);
		}
		item.m_stack -= amount;
		Changed();
		return true;
	}

	// Takes amount of the named item (of that quality, or any when -1) from the stacks in order.
	public void RemoveItem(string name, int amount, int itemQuality = -1)
	{
		foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
		{
			if (amount <= 0)
			{
				break;
			}
			if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
			{
				continue;
			}
			int taken = Mathf.Min(item.m_stack, amount);
			item.m_stack -= taken;
			amount -= taken;
			if (item.m_stack <= 0)
			{
				m_inventory.Remove(item);
			}
		}
		Changed();
	}

	// Moves every item of the other inventory that fits into this one.
	public void MoveAll(Inventory fromInventory)
	{
		foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
		{
			if (AddItem(item))
			{
				fromInventory.RemoveItem(item);
			}
		}
	}

	public int NrOfItems() => m_inventory.Count;

	/// <summary>
	/// Durability is not written here, so Load gives each item its prefab's durability; the game's
	/// Inventory saves and restores the durability of each item.
	/// </summary>
	public void Save(ZPackage pkg)
	{
		pkg.Write(SaveVersion);
		pkg.Write(m_inventory.Count);
		foreach (ItemDrop.ItemData item in m_inventory)
		{
			pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
			pkg.Write(item.m_stack);
			pkg.Write(item.m_gridPos);
			pkg.Write(item.m_equipped);
			pkg.Write(item.m_quality);
			pkg.Write(item.m_variant);
			pkg.Write(item.m_crafterID);
			pkg.Write(item.m_crafterName);
		}
	}

	public void Load(ZPackage pkg)
	{
		Load(pkg, true);
	}

	// Reads back what Save wrote; clear empties the inventory first. Each item goes to its saved slot.
	public void Load(ZPackage pkg, bool clear)
	{
		// The save version is read and never checked here; the game's Inventory reads it to decide
		// which fields follow.
		pkg.ReadInt();
		int count = pkg.ReadInt();
		if (clear)
		{
			m_inventory.Clear();
		}
		for (int i = 0; i < count; i++)
		{
			string name = pkg.ReadString();
			int stack = pkg.ReadInt();
			Vector2i pos = pkg.ReadVector2i();
			bool equipped = pkg.ReadBool();
			int quality = pkg.ReadInt();
			int variant = pkg.ReadInt();
			long crafterID = pkg.ReadLong();
			string crafterName = pkg.ReadString();
			ItemDrop.ItemData item = NewItem(name);
			if (item == null)
			{
				ZLog.Log("Failed to find item prefab " + name);
				continue;
			}
			item.m_stack = stack;
			item.m_equipped = equipped;
			item.m_quality = quality;
			item.m_variant = variant;
			item.m_crafterID = crafterID;
			item.m_crafterName = crafterName;
			AddItem(item, item.m_stack, pos.x, pos.y);
		}
		Changed();
	}

	private static ItemDrop.ItemData NewItem(string prefabName)
	{
		GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
		ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
		if (drop == null)
		{
			return null;
		}
		ItemDrop.ItemData item = drop.m_itemData.Clone();
		item.m_dropPrefab = prefab;
		return item;
	}

	private Vector2i FindEmptySlot()
	{
		for (int y = 0; y < m_height; y++)
		{
			for (int x = 0; x < m_width; x++)
			{
				if (GetItemAt(x, y) == null)
				{
					return new Vector2i(x, y);
				}
			}
		}
		return new Vector2i(-1, -1);
	}

	private void Changed()
	{
		m_onChanged?.Invoke();
	}
}
