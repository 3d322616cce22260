// Small working replacement of the Jotunn library, part CustomItem: a mod's item cloned from a game
// item, with its name, description and recipe from an ItemConfig.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        /// <summary>Null when the config names no station and no material.</summary>
        public CustomRecipe Recipe { get; set; }

        /// <summary>Clones the game's prefab <paramref name="basePrefabName"/> under the name
        /// <paramref name="name"/>; the game's prefabs must exist already (PrefabManager.OnVanillaPrefabsAvailable).</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (!ItemPrefab) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (!ItemDrop)
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"CustomItem {name}: '{basePrefabName}' has no ItemDrop.");
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig == null) return;

            ItemDrop.ItemData.SharedData compartido = ItemDrop.m_itemData.m_shared;
            if (!string.IsNullOrEmpty(itemConfig.Name)) compartido.m_name = itemConfig.Name;
            if (!string.IsNullOrEmpty(itemConfig.Description)) compartido.m_description = itemConfig.Description;

            bool conReceta = !string.IsNullOrEmpty(itemConfig.CraftingStation)
                || (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0);
            if (conReceta) Recipe = new CustomRecipe(ItemDrop, itemConfig);
        }

        public bool IsValid() => ItemPrefab && ItemDrop;

        public override string ToString() => ItemPrefab ? ItemPrefab.name : "(no item)";
    }
}
