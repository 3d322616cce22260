// Small working replacement of the Jotunn library, part RequirementConfig: one material of a
// recipe, named by its item prefab.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        /// <summary>Prefab name of the material's item.</summary>
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }

        /// <summary>The game's requirement; its item is found when the recipe is registered.</summary>
        internal Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_amount = Amount,
            m_amountPerLevel = AmountPerLevel
        };
    }
}
