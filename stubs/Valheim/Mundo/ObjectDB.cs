// Stand-in for Valheim's ObjectDB: the item prefabs, recipes and status effects of the game.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;

	public List<GameObject> m_items = new List<GameObject>();
	public List<Recipe> m_recipes = new List<Recipe>();
	public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

	public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

	public void Awake()
	{
		instance = this;
		UpdateRegisters();
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}

	// Rebuilds the lookups from m_items.
	public void UpdateRegisters()
	{
		UpdateItemHashes();
	}

	public void UpdateItemHashes()
	{
		m_itemByHash.Clear();
		foreach (GameObject item in m_items)
		{
			if (item != null)
			{
				m_itemByHash[item.name.GetStableHashCode()] = item;
			}
		}
	}

	public GameObject GetItemPrefab(string name)
	{
		return GetItemPrefab(name.GetStableHashCode());
	}

	public GameObject GetItemPrefab(int hash)
	{
		return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
	}

	// The recipe that makes this item (matched by the item's name token).
	public Recipe GetRecipe(ItemDrop.ItemData item)
	{
		foreach (Recipe recipe in m_recipes)
		{
			if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
			{
				return recipe;
			}
		}
		return null;
	}

	public StatusEffect GetStatusEffect(int nameHash)
	{
		foreach (StatusEffect se in m_StatusEffects)
		{
			if (se != null && se.NameHash() == nameHash)
			{
				return se;
			}
		}
		return null;
	}
}

// Stand-in for Valheim's Recipe: what an item costs and where it is made.
public class Recipe : ScriptableObject
{
	public ItemDrop m_item;
	public int m_amount = 1;
	public bool m_enabled = true;
	public CraftingStation m_craftingStation;
	public CraftingStation m_repairStation;
	public int m_minStationLevel = 1;
	public Piece.Requirement[] m_resources = new Piece.Requirement[0];

	public CraftingStation GetRequiredStation(int quality)
	{
		if (m_craftingStation != null)
		{
			return m_craftingStation;
		}
		return quality > 1 ? m_repairStation : null;
	}

	// Each quality level above the first asks for one station level more.
	public int GetRequiredStationLevel(int quality)
	{
		return Mathf.Max(1, m_minStationLevel) + (quality - 1);
	}
}
