// Stand-in for Valheim's InventoryGui, crafting part: the recipe list (craft and upgrade), the
// selected recipe's requirement lines and the crafting itself. No widgets: what the panel shows is
// kept as data.
using System.Collections.Generic;
using UnityEngine;

public struct RecipeDataPair
{
	public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data, bool canCraft)
	{
		Recipe = recipe;
		ItemData = data;
		CanCraft = canCraft;
	}

	public Recipe Recipe { get; }
	// The item to upgrade; null for a new item.
	public ItemDrop.ItemData ItemData { get; }
	public bool CanCraft { get; }
}

public class InventoryGui : MonoBehaviour
{
	public static InventoryGui instance;

	public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
	public RecipeDataPair m_selectedRecipe;
	public int m_craftVariant;
	// The requirement lines of the selected recipe as the panel shows them: "name have/amount".
	public List<string> m_requirementLines = new List<string>();

	private bool m_visible;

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

	public static bool IsVisible() => instance != null && instance.m_visible;

	// Lists what the local player can make at the current station (recipes whose materials it
	// knows), then the upgrades of the items it carries.
	public void UpdateCraftingPanel()
	{
		Player player = Player.m_localPlayer;
		m_availableRecipes.Clear();
		if (player == null || ObjectDB.instance == null)
		{
			return;
		}
		foreach (Recipe recipe in ObjectDB.instance.m_recipes)
		{
			if (recipe == null || recipe.m_item == null || !recipe.m_enabled || !AtStation(player, recipe, 1))
			{
				continue;
			}
			if (player.HaveRequirements(recipe, true, 0))
			{
				AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
			}
		}
		foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
		{
			Recipe recipe = ObjectDB.instance.GetRecipe(item);
			if (recipe == null || item.m_quality >= item.m_shared.m_maxQuality || !AtStation(player, recipe, item.m_quality + 1))
			{
				continue;
			}
			AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
		}
		// The selection stays on the same recipe and item, with what can be crafted now.
		m_selectedRecipe = m_availableRecipes.Find(r => m_selectedRecipe.Recipe != null
			&& r.Recipe == m_selectedRecipe.Recipe && r.ItemData == m_selectedRecipe.ItemData);
	}

	private static bool AtStation(Player player, Recipe recipe, int quality)
	{
		CraftingStation required = recipe.GetRequiredStation(quality);
		CraftingStation current = player.GetCurrentCraftingStation();
		return required == null || (current != null && current.m_name == required.m_name);
	}

	public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
	{
		m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
	}

	public void SetRecipe(int index, bool center)
	{
		m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
		UpdateRecipe(Player.m_localPlayer);
	}

	// The requirement lines of the selected recipe, at the quality that crafting it would give.
	public void UpdateRecipe(Player player)
	{
		m_requirementLines.Clear();
		Recipe recipe = m_selectedRecipe.Recipe;
		if (player == null || recipe == null)
		{
			return;
		}
		int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
		foreach (Piece.Requirement req in recipe.m_resources)
		{
			SetupRequirement(null, req, player, true, quality);
		}
	}

	// Shows one material of the cost at that quality; false when it isn't shown (no item or nothing asked).
	public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
	{
		int amount = req != null && req.m_resItem != null ? req.GetAmount(quality) : 0;
		if (elementRoot != null)
		{
			elementRoot.gameObject.SetActive(amount > 0);
		}
		if (amount <= 0)
		{
			return false;
		}
		string name = req.m_resItem.m_itemData.m_shared.m_name;
		int have = player.GetInventory().CountItems(name);
		m_requirementLines.Add(Localization.instance.Localize(name) + " " + have + "/" + amount);
		return true;
	}

	// Crafts the selected recipe (quality 1) or upgrades the selected item to the next quality:
	// checks the requirements and the room, makes the item, then takes the materials.
	public void DoCrafting(Player player)
	{
		Recipe recipe = m_selectedRecipe.Recipe;
		ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
		if (recipe == null || recipe.m_item == null)
		{
			return;
		}
		int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
		if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality)
		{
			return;
		}
		if (!player.HaveRequirements(recipe, false, quality))
		{
			return;
		}
		Inventory inventory = player.GetInventory();
		if (upgrade != null)
		{
			if (!inventory.ContainsItem(upgrade))
			{
				return;
			}
			upgrade.m_quality = quality;
		}
		else
		{
			if (!inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount))
			{
				player.Message(MessageHud.MessageType.Center, "$inventory_full");
				return;
			}
			if (inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, quality, m_craftVariant,
				player.GetPlayerID(), player.GetPlayerName()) == null)
			{
				return;
			}
		}
		player.ConsumeResources(recipe.m_resources, quality);
		UpdateCraftingPanel();
	}
}
