// Small working replacement of the Jotunn library, part ZoneManager: registers the mod's locations
// in ZoneSystem when it sets up the game's locations, and finds locations by name.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        /// <summary>Raised when ZoneSystem has set up the game's locations, before the mod's are added.</summary>
        public static event Action OnVanillaLocationsAvailable;

        internal readonly Dictionary<string, CustomLocation> Locations = new Dictionary<string, CustomLocation>();

        private GameObject _container;

        static ZoneManager()
        {
            Main.Init();
        }

        private ZoneManager() { }

        /// <summary>The inactive object under which the mod's location prefabs live.</summary>
        internal GameObject LocationContainer => Main.Container(ref _container, "Locations");

        /// <summary>An empty location prefab, inactive, to fill before AddCustomLocation.</summary>
        public GameObject CreateLocationContainer(string name)
        {
            var contenedor = new GameObject(name);
            contenedor.transform.SetParent(LocationContainer.transform, false);
            return contenedor;
        }

        /// <summary>Keeps the location for ZoneSystem; a name is taken once.</summary>
        public bool AddCustomLocation(CustomLocation customLocation)
        {
            if (customLocation == null || !customLocation.IsValid())
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, "Custom location is not valid: " + customLocation);
                return false;
            }
            if (Locations.ContainsKey(customLocation.Name))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Custom location {customLocation.Name} already exists.");
                return false;
            }
            Locations.Add(customLocation.Name, customLocation);
            return true;
        }

        /// <summary>The location named <paramref name="name"/> as ZoneSystem knows it, or the mod's.</summary>
        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
        {
            ZoneSystem.ZoneLocation zona = ZoneSystem.instance ? ZoneSystem.instance.GetLocation(name) : null;
            return zona ?? (Locations.TryGetValue(name, out CustomLocation propia) ? propia.ZoneLocation : null);
        }

        private void RegistrarEn(ZoneSystem zonas)
        {
            int nuevas = 0;
            foreach (CustomLocation lugar in Locations.Values.Where(l => l.IsValid()))
            {
                ZoneSystem.ZoneLocation zona = lugar.ZoneLocation;
                if (!zonas.m_locations.Contains(zona))
                {
                    zonas.m_locations.Add(zona);
                    nuevas++;
                }
                zonas.m_locationsByHash[zona.m_hash] = zona;
            }
            if (nuevas > 0)
                Logger.Log(Logger.Nivel.Info, Main.ModName, $"Added {nuevas} custom locations to ZoneSystem.");
        }

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
        private static class ZoneSystem_SetupLocations
        {
            [HarmonyPriority(Priority.First)]
            private static void Postfix(ZoneSystem __instance)
            {
                Main.SafeInvoke(OnVanillaLocationsAvailable, nameof(OnVanillaLocationsAvailable));
                Instance.RegistrarEn(__instance);
            }
        }
    }
}
