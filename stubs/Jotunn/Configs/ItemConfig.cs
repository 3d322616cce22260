// Small working replacement of the Jotunn library, part ItemConfig: the name, description and
// recipe of a custom item.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        /// <summary>Name token of the item ($token); null keeps the cloned item's name.</summary>
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>Prefab name of the station that crafts it; empty = crafted by hand.</summary>
        public string CraftingStation { get; set; } = string.Empty;
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirementConfig)
        {
            if (requirementConfig == null) return;
            var lista = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]) { requirementConfig };
            Requirements = lista.ToArray();
        }
    }
}
