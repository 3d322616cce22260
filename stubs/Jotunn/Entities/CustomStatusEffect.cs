// Small working replacement of the Jotunn library, part CustomStatusEffect: a mod's status effect
// that ItemManager adds to the game's ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public bool IsValid() => StatusEffect;

        public override string ToString() => StatusEffect ? StatusEffect.name : "(no status effect)";
    }
}
