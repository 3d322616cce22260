// Small working replacement of the Jotunn library, part LocationConfig: where and how often the
// world places a custom location.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        /// <summary>Placed before the locations that aren't (the name is Jotunn's own spelling).</summary>
        public bool Priotized { get; set; }
        public bool Unique { get; set; }
        public float ExteriorRadius { get; set; } = 10f;
        public bool ClearArea { get; set; }
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MaxTerrainDelta { get; set; } = 2f;
        public bool RandomRotation { get; set; } = true;
        public string Group { get; set; } = string.Empty;
        public float MinDistanceFromSimilar { get; set; }

        /// <summary>The game's location entry for the prefab, with the settings the game reads.</summary>
        internal ZoneSystem.ZoneLocation GetZoneLocation() => new ZoneSystem.ZoneLocation
        {
            m_enable = true,
            m_biome = Biome,
            m_quantity = Quantity,
            m_prioritized = Priotized,
            m_exteriorRadius = ExteriorRadius,
            m_randomRotation = RandomRotation,
            m_group = Group
        };
    }
}
