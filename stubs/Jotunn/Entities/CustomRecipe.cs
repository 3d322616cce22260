// Small working replacement of the Jotunn library, part CustomRecipe: a mod's recipe whose station
// and materials are named by prefab and found in the game when ItemManager registers it.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        private readonly string _estacion;
        /// <summary>Each requirement with the prefab name of its material; the game's Requirement
        /// objects stay the same from one registration to the next.</summary>
        private readonly List<KeyValuePair<Piece.Requirement, string>> _materiales;

        internal CustomRecipe(ItemDrop item, ItemConfig config)
        {
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + item.gameObject.name;
            Recipe.m_item = item;
            Recipe.m_amount = 1;
            Recipe.m_enabled = true;
            Recipe.m_minStationLevel = config.MinStationLevel;
            _estacion = config.CraftingStation;
            _materiales = (config.Requirements ?? new RequirementConfig[0])
                .Where(r => r != null && !string.IsNullOrEmpty(r.Item))
                .Select(r => new KeyValuePair<Piece.Requirement, string>(r.GetRequirement(), r.Item))
                .ToList();
            Recipe.m_resources = _materiales.Select(kv => kv.Key).ToArray();
        }

        /// <summary>Points the recipe at the station and the materials' items that the game has now.
        /// A material the game lacks is left out of the recipe, with a warning.</summary>
        internal void Resolver()
        {
            if (string.IsNullOrEmpty(_estacion))
            {
                Recipe.m_craftingStation = null;
            }
            else
            {
                GameObject estacion = PrefabManager.Instance.GetPrefab(_estacion);
                Recipe.m_craftingStation = estacion ? estacion.GetComponent<CraftingStation>() : null;
                if (!Recipe.m_craftingStation)
                    Logger.Log(Logger.Nivel.Warning, Main.ModName, $"{Recipe.name}: crafting station '{_estacion}' not found.");
            }

            var requisitos = new List<Piece.Requirement>();
            foreach (var kv in _materiales)
            {
                GameObject material = PrefabManager.Instance.GetPrefab(kv.Value);
                ItemDrop item = material ? material.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    Logger.Log(Logger.Nivel.Warning, Main.ModName, $"{Recipe.name}: requirement item '{kv.Value}' not found.");
                    continue;
                }
                kv.Key.m_resItem = item;
                requisitos.Add(kv.Key);
            }
            Recipe.m_resources = requisitos.ToArray();
        }
    }
}
