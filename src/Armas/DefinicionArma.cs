/*
 * Static catalogue of the legendary weapons, searched and iterated by Equilibrio and Legendaria.
 * Each entry pairs an id with a cloned game prefab, a reference type, a skill, a default
 * multiplier and the evolution materials. The prefab names and localisation tokens are derived
 * from the id.
 */
using System.Collections.Generic;

namespace RelicsOfAsgard.Armas
{
    /// <summary>Definición de un arma legendaria con sus etapas.</summary>
    internal class DefinicionArma
    {
        /// <summary>Número de etapas de cada arma.</summary>
        public const int NumEtapas = 5;

        /// <summary>
        /// Buscar matches this exactly, while Legendaria matches it ignoring case. Equilibrio also
        /// singles out the ids "Gram" and "Hrimnir".
        /// </summary>
        public string Id;
        public string Clon;
        /// <summary>
        /// Chooses which reference table Equilibrio measures. Mandobles is the one type that
        /// HuecosArma completes with scaled swords.
        /// </summary>
        public TipoReferencia Tipo;
        /// <summary>Materiales de evolución de las etapas 2-5.</summary>
        public string[] Tematicos;
        public Skills.SkillType Habilidad;

        public static readonly List<DefinicionArma> Todas = new List<DefinicionArma>
        {
            new DefinicionArma
            {
                // Every Tematicos array here has four entries, one for each of stages 2 to 5.
                Id = "Gungnir", Clon = "SpearBronze", Tipo = TipoReferencia.Lanzas,
                Habilidad = Skills.SkillType.Spears, MultiplicadorPorDefecto = 0.95f,
                Tematicos = new[] { "Feathers", "Needle", "CelestialFeather", "" }
            },
            new DefinicionArma
            {
                Id = "Hrimnir", Clon = "AxeBronze", Tipo = TipoReferencia.Hachas,
                Habilidad = Skills.SkillType.Axes, MultiplicadorPorDefecto = 0.85f,
                Tematicos = new[] { "FreezeGland", "Crystal", "Crystal", "" } // la 2ª y 3ª llevan el mismo material
            },
            new DefinicionArma
            {
                Id = "Tyrfing", Clon = "SwordBronze", Tipo = TipoReferencia.Espadas,
                Habilidad = Skills.SkillType.Swords, MultiplicadorPorDefecto = 1.12f,
                Tematicos = new[] { "Bloodbag", "Eitr", "CharredBone", "" }
            },
            new DefinicionArma
            {
                Id = "Gram", Clon = "THSwordKrom", Tipo = TipoReferencia.Mandobles,
                Habilidad = Skills.SkillType.Swords, MultiplicadorPorDefecto = 0.95f,
                Tematicos = new[] { "SurtlingCore", "DragonTear", "FlametalNew", "" }
            },
            new DefinicionArma
            {
                Id = "Ydalir", Clon = "BowFineWood", Tipo = TipoReferencia.Arcos,
                Habilidad = Skills.SkillType.Bows, MultiplicadorPorDefecto = 0.95f,
                Tematicos = new[] { "FineWood", "LoxPelt", "CelestialFeather", "" }
            },
            new DefinicionArma
            {
                Id = "GeriFreki", Clon = "KnifeSkollAndHati", Tipo = TipoReferencia.Dagas,
                Habilidad = Skills.SkillType.Knives, MultiplicadorPorDefecto = 0.85f,
                Tematicos = new[] { "WolfFang", "WolfPelt", "CharredBone", "" }
            }
        };

        /// <summary>Nombre del prefab de una etapa.</summary>
        public string Prefab(int etapa) => string.Format("RoA_{0}_{1}", Id, etapa);
        /// <summary>Token de nombre de una etapa.</summary>
        public string TokenNombre(int etapa) => string.Format("$roa_{0}_{1}", Id.ToLowerInvariant(), etapa);
        /// <summary>
        /// For Gungnir, stage 3 gives the prefab "RoA_Gungnir_3" and the name token
        /// "$roa_gungnir_3", and this gives "$roa_gungnir_desc". Legendaria.Identificar rejects
        /// that last token because its suffix is not a number.
        /// </summary>
        public string TokenDescripcion => "$roa_" + Id.ToLowerInvariant() + "_desc";

        /// <summary>
        /// The field initializer runs before the object initializers in Todas, so each entry's own
        /// value replaces this 1.
        /// </summary>
        public float MultiplicadorPorDefecto = 1f;

        /// <summary>
        /// Returns null when no entry's id is exactly equal.
        /// </summary>
        public static DefinicionArma Buscar(string id) => Todas.Find(a => a.Id == id);
    }
}
