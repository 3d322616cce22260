// Small working replacement of the Jotunn library, part CustomStatusEffect: a mod's status effect
// that ItemManager adds to the game's ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public bool IsValid() => StatusEffect;

        public override string ToString() => StatusEffect ? StatusEffect.name : "(no status effect)";
    }
}
