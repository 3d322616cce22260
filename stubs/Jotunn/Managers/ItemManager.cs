// Small working replacement of the Jotunn library, part ItemManager: adds the mod's items to
// ZNetScene and, with their recipes and the mod's status effects, to ObjectDB when it wakes.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised after ObjectDB has woken and holds the mod's items, recipes and status effects.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        static ItemManager()
        {
            Main.Init();
        }

        private ItemManager() { }

        /// <summary>Keeps the item (and its recipe) for the game; false when it isn't valid or its name is taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, "Custom item is not valid: " + customItem);
                return false;
            }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Custom item {customItem} already exists.");
                return false;
            }
            Items.Add(customItem);
            if (ZNetScene.instance) PrefabManager.RegistrarEn(ZNetScene.instance, customItem.ItemPrefab);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, "Custom status effect is not valid: " + customStatusEffect);
                return false;
            }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Custom status effect {customStatusEffect} already exists.");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        /// <summary>The items' prefabs go into ZNetScene with the other prefabs.</summary>
        internal void RegistrarEn(ZNetScene escena)
        {
            foreach (CustomItem item in Items.Where(i => i.IsValid()))
                PrefabManager.RegistrarEn(escena, item.ItemPrefab);
        }

        /// <summary>Items, recipes (their station and materials found now) and status effects into
        /// ObjectDB, each once; then ObjectDB's tables are rebuilt.</summary>
        private void RegistrarEn(ObjectDB db)
        {
            int items = 0, recetas = 0, efectos = 0;
            foreach (CustomItem item in Items.Where(i => i.IsValid()))
            {
                GameObject otro = db.m_items.FirstOrDefault(p => p && p.name == item.ItemPrefab.name);
                if (otro == null) { db.m_items.Add(item.ItemPrefab); items++; }
                else if (otro != item.ItemPrefab)
                    Logger.Log(Logger.Nivel.Warning, Main.ModName, $"ObjectDB already has an item named {item}; the custom one is left out.");

                if (item.Recipe != null && item.Recipe.Recipe)
                {
                    item.Recipe.Resolver();
                    if (!db.m_recipes.Contains(item.Recipe.Recipe)) { db.m_recipes.Add(item.Recipe.Recipe); recetas++; }
                }
            }
            foreach (CustomStatusEffect efecto in StatusEffects.Where(s => s.IsValid()))
            {
                if (!db.m_StatusEffects.Contains(efecto.StatusEffect)) { db.m_StatusEffects.Add(efecto.StatusEffect); efectos++; }
            }
            db.UpdateRegisters();
            Logger.Log(Logger.Nivel.Info, Main.ModName, $"Added {items} custom items, {recetas} recipes and {efectos} status effects to ObjectDB.");
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class ObjectDB_Awake
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ObjectDB __instance)
            {
                Instance.RegistrarEn(__instance);
                Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
            }
        }
    }
}
