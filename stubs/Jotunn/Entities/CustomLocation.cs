// Small working replacement of the Jotunn library, part CustomLocation: a mod's location prefab
// with the game's ZoneLocation entry that ZoneManager registers in ZoneSystem.
using Jotunn.Configs;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocation
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
        public string Name => Prefab ? Prefab.name : null;

        /// <summary>The prefab should be inactive (ZoneManager.CreateLocationContainer).</summary>
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            ZoneLocation = (locationConfig ?? new LocationConfig()).GetZoneLocation();
            if (!exteriorPrefab) return;
            ZoneLocation.m_prefabName = exteriorPrefab.name;
            ZoneLocation.m_prefab = new SoftReference<GameObject>(exteriorPrefab);
            ZoneLocation.m_hash = exteriorPrefab.name.GetStableHashCode();
        }

        public bool IsValid() => Prefab && ZoneLocation != null;

        public override string ToString() => Name ?? "(no location)";
    }
}
