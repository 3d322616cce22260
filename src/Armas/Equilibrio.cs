/*
 * Measures the game's reference weapons in each biome slot and turns them into damage for each
 * legendary stage. Directo keeps the strongest configured reference per slot. Huecos fills and
 * smooths the slots through CalculoEtapas, and HuecosArma completes two-handed slots with scaled
 * swords. Calcular produces the stage results, and Aplicar writes them onto an item's shared data
 * using the clone's damage mix. ComprobarTodas and Informe rerun the whole chain for logging and
 * for a Markdown table. Nothing is cached, so every call reads prefabs and config values afresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Armas
{
    /// <summary>
    /// Mide las armas de referencia del juego en cada bioma y calcula a partir de ellas el daño
    /// de cada etapa de las armas legendarias.
    /// </summary>
    internal static class Equilibrio
    {
        /// <summary>
        /// Every per-slot array in this class has this length.
        /// </summary>
        private const int NumHuecos = Biomas.Num;

        internal static ItemDrop.ItemData.SharedData Shared(string id)
        {
            // Looks in ObjectDB first and falls back to Jotunn's PrefabManager. The result is null
            // if neither has the prefab or it lacks an ItemDrop.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            if (prefab == null) prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(id);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        /// <summary>Suma de todos los daños de combate, espíritu incluido.</summary>
        internal static float Combate(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>Suma de los daños de combate sin espíritu.</summary>
        internal static float DanioComparable(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;

        /// <summary>Nivel al que se mide una referencia, limitado a su calidad máxima.</summary>
        private static int NivelMedida(ItemDrop.ItemData.SharedData s, int hueco)
        {
            // Example: NivelReferencia 4 on a weapon with maximum quality 3 measures level 3. A
            // maximum below 1 is treated as 1.
            int nivel = Biomas.EsIntermedio(hueco) ? ConfigReliquias.NivelIntermedio.Value : ConfigReliquias.NivelReferencia.Value;
            return Mathf.Clamp(nivel, 1, Mathf.Max(1, s.m_maxQuality));
        }

        /// <summary>Daños del arma al nivel indicado.</summary>
        private static HitData.DamageTypes AlNivel(ItemDrop.ItemData.SharedData s, int q)
        {
            // DamageTypes is a struct, so these are copies and the weapon's data is left as it is.
            // Level q adds q−1 increments, so slash 20 with 6 per level at q = 3 gives 32.
            HitData.DamageTypes d = s.m_damages;
            HitData.DamageTypes p = s.m_damagesPerLevel;
            int extra = q - 1;
            d.m_damage += p.m_damage * extra;
            d.m_blunt += p.m_blunt * extra;
            d.m_slash += p.m_slash * extra;
            d.m_pierce += p.m_pierce * extra;
            d.m_fire += p.m_fire * extra;
            d.m_frost += p.m_frost * extra;
            d.m_lightning += p.m_lightning * extra;
            d.m_poison += p.m_poison * extra;
            d.m_spirit += p.m_spirit * extra;
            d.m_chop += p.m_chop * extra;
            d.m_pickaxe += p.m_pickaxe * extra;
            return d;
        }

        private static ValorHueco Medir(string id, ItemDrop.ItemData.SharedData s, int q, string nota = null)
        {
            HitData.DamageTypes d = AlNivel(s, q);
            // Damage leaves out spirit, and chop is kept apart. The origin text reads like "id nv3
            // (1 mano)", followed by the optional note.
            return new ValorHueco
            {
                Danio = DanioComparable(d),
                Talar = d.m_chop,
                NivelHerramienta = s.m_toolTier,
                Origen = string.Format("{0} nv{1} ({2}){3}", id, q, TipoMano(s), nota),
                Tipos = RegistroArmas.Describir(d)
            };
        }

        private static string TipoMano(ItemDrop.ItemData.SharedData s)
        {
            // Labels the hand type for the origin text; other item types fall back to the enum
            // name.
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return "1 mano";
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    return "2 manos";
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "2 manos izq.";
                case ItemDrop.ItemData.ItemType.Bow:
                    return "arco";
                default:
                    return s.m_itemType.ToString();
            }
        }

        /// <summary>La referencia más fuerte configurada para un tipo en un hueco; null si no hay ninguna.</summary>
        private static ValorHueco Directo(TipoReferencia tipo, int hueco, out string mejorId)
        {
            mejorId = null;
            ValorHueco mejor = null;
            int bioma = Biomas.BiomaDe(hueco);
            // Unknown ids are logged and skipped. Among the rest, only a strictly higher damage
            // replaces the current best, so ties keep the first id listed. If nothing is valid,
            // both the result and mejorId stay null.
            foreach (string id in ConfigReliquias.LeerIds(ConfigReliquias.Referencias[tipo][bioma].Value))
            {
                ItemDrop.ItemData.SharedData s = Shared(id);
                if (s == null)
                {
                    Registro.Aviso(string.Format("Referencia '{0}' ({1}, {2}) no existe en el juego.", id, tipo, Biomas.NombresConfig[bioma]));
                    continue;
                }
                ValorHueco v = Medir(id, s, NivelMedida(s, hueco));
                if (mejor == null || v.Danio > mejor.Danio)
                {
                    mejor = v;
                    mejorId = id;
                }
            }
            return mejor;
        }

        private static ValorHueco[] Directos(TipoReferencia tipo, out string[] ids)
        {
            ValorHueco[] directos = new ValorHueco[NumHuecos];
            ids = new string[NumHuecos];
            for (int i = 0; i < NumHuecos; i++)
                directos[i] = Directo(tipo, i, out ids[i]);
            return directos;
        }

        internal static ValorHueco[] Huecos(TipoReferencia tipo)
        {
            // Rellenar passes the index of the first filled slot, so gaps before it reuse that
            // slot's weapon measured at level 1 with a note.
            ValorHueco[] h = CalculoEtapas.Rellenar(Directos(tipo, out string[] ids),
                i => Medir(ids[i], Shared(ids[i]), 1, " (no hay arma anterior)"));
            CalculoEtapas.Monotonizar(h, ConfigReliquias.SubidaMinima.Value);
            return h;
        }

        /// <summary>Referencias de un arma; los mandobles sin referencia propia usan la espada con un factor.</summary>
        internal static ValorHueco[] HuecosArma(DefinicionArma arma)
        {
            // Only two-handed weapons take the substitution path below.
            if (arma.Tipo != TipoReferencia.Mandobles) return Huecos(arma.Tipo);

            ConfigReliquias.ConfigArma config = ConfigReliquias.Armas[arma.Id];
            // Swords are filled and smoothed first. Every two-handed slot without a direct
            // reference takes the sword value times a factor, for example 40 × 1.3 = 52, with no
            // chop or tool tier. Stage-1 slots use FactorRota.
            ValorHueco[] espadas = Huecos(TipoReferencia.Espadas);
            ValorHueco[] directos = Directos(TipoReferencia.Mandobles, out string[] ids);
            ValorHueco[] h = new ValorHueco[NumHuecos];
            for (int i = 0; i < NumHuecos; i++)
            {
                if (directos[i] != null)
                {
                    h[i] = directos[i];
                    continue;
                }
                bool rota = Biomas.EtapaDe(i) == 1;
                float factor = rota ? config.FactorRota.Value : config.FactorSinMandoble.Value;
                h[i] = new ValorHueco
                {
                    Danio = espadas[i].Danio * factor,
                    Origen = "no aplica (espada ×" + F(factor) + (rota ? ", rota" : "") + "): " + espadas[i].Origen,
                    Tipos = espadas[i].Tipos
                };
            }
            // Smoothing after mixing stops a scaled sword slot from falling below an earlier
            // direct two-handed slot.
            CalculoEtapas.Monotonizar(h, ConfigReliquias.SubidaMinima.Value);
            return h;
        }

        internal static ResultadoEtapa[] Calcular(DefinicionArma arma)
        {
            ConfigReliquias.ConfigArma config = ConfigReliquias.Armas[arma.Id];
            // The ice percentage, when configured, adds to the multiplier, so 0.85 + 0.15 gives a
            // factor of 1.0. Only Hrimnir receives axe references and therefore chop data.
            float factor = config.Multiplicador.Value + (config.PorcentajeHielo?.Value ?? 0f);
            ValorHueco[] hachas = arma.Id == "Hrimnir" ? Huecos(TipoReferencia.Hachas) : null;
            return CalculoEtapas.Calcular(HuecosArma(arma), hachas, factor,
                ConfigReliquias.PorcentajeReferencia.Value, ConfigReliquias.SubidaMinima.Value, DefinicionArma.NumEtapas);
        }

        /// <summary>Escribe en el arma destino los daños de una etapa, con la composición del arma clonada.</summary>
        internal static void Aplicar(DefinicionArma arma, ResultadoEtapa r, ItemDrop.ItemData.SharedData destino,
            HitData.DamageTypes composicionClon, HitData.DamageTypes clonPorNivel)
        {
            ConfigReliquias.ConfigArma config = ConfigReliquias.Armas[arma.Id];
            float hielo = config.PorcentajeHielo?.Value ?? 0f;
            float multiplicador = config.Multiplicador.Value;
            // Ice's share of the total factor: 0.15 / (0.85 + 0.15) = 0.15 of each total becomes
            // frost.
            float fraccionHielo = hielo > 0f ? hielo / (multiplicador + hielo) : 0f;
            // Base and per-level damage are spread with the same mix, so the proportions stay the
            // same at every level.
            destino.m_damages = Repartir(composicionClon, r.Base, fraccionHielo);
            destino.m_damagesPerLevel = Repartir(composicionClon, r.PorNivel, fraccionHielo);
            // Repartir leaves chop and pickaxe at zero. Hrimnir takes chop from the stage result
            // rounded to one decimal, with the tool tier set only when it is not negative. Other
            // weapons copy the clone's values.
            if (arma.Id == "Hrimnir")
            {
                destino.m_damages.m_chop = Mathf.Round(r.TalarBase * 10f) / 10f;
                destino.m_damagesPerLevel.m_chop = Mathf.Round(r.TalarPorNivel * 10f) / 10f;
                if (r.NivelHerramienta >= 0) destino.m_toolTier = r.NivelHerramienta;
            }
            else
            {
                destino.m_damages.m_chop = composicionClon.m_chop;
                destino.m_damages.m_pickaxe = composicionClon.m_pickaxe;
                destino.m_damagesPerLevel.m_chop = clonPorNivel.m_chop;
                destino.m_damagesPerLevel.m_pickaxe = clonPorNivel.m_pickaxe;
            }
        }

        /// <summary>Reparte un total en la proporción de la composición y añade la parte de hielo.</summary>
        private static HitData.DamageTypes Repartir(HitData.DamageTypes c, float total, float fraccionHielo)
        {
            // Starts from all zeros, so spirit, chop and pickaxe stay zero. Example: slash 30 and
            // pierce 10 with total 80 and ice 0.25 leave 60, a scale of 1.5, slash 45, pierce 15
            // and frost 20.
            HitData.DamageTypes d = default;
            float suma = DanioComparable(c);
            float resto = total * (1f - fraccionHielo);
            // A clone with no comparable damage puts all non-ice damage into slash.
            if (suma <= 0f)
            {
                d.m_slash = resto;
            }
            else
            {
                float escala = resto / suma;
                d.m_damage = c.m_damage * escala;
                d.m_blunt = c.m_blunt * escala;
                d.m_slash = c.m_slash * escala;
                d.m_pierce = c.m_pierce * escala;
                d.m_fire = c.m_fire * escala;
                d.m_frost = c.m_frost * escala;
                d.m_lightning = c.m_lightning * escala;
                d.m_poison = c.m_poison * escala;
            }
            d.m_frost += total * fraccionHielo;
            return Redondear(d);
        }

        private static HitData.DamageTypes Redondear(HitData.DamageTypes d)
        {
            // Rounds to one decimal, so the rounded parts can add up to slightly more or less than
            // the total.
            float R(float v) => Mathf.Round(v * 10f) / 10f;
            d.m_damage = R(d.m_damage);
            d.m_blunt = R(d.m_blunt);
            d.m_slash = R(d.m_slash);
            d.m_pierce = R(d.m_pierce);
            d.m_fire = R(d.m_fire);
            d.m_frost = R(d.m_frost);
            d.m_lightning = R(d.m_lightning);
            d.m_poison = R(d.m_poison);
            d.m_spirit = R(d.m_spirit);
            return d;
        }

        internal static void ComprobarTodas()
        {
            // Recomputes every weapon and logs each problem Comprobar finds.
            foreach (DefinicionArma arma in DefinicionArma.Todas)
                foreach (string problema in CalculoEtapas.Comprobar(Calcular(arma), DefinicionArma.NumEtapas))
                    Registro.Aviso("Equilibrio de " + arma.Id + ": " + problema);
        }

        /// <summary>
        /// Invariant culture keeps a decimal point whatever the system locale, with up to two
        /// decimals.
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Tabla de equilibrio en Markdown.</summary>
        internal static string Informe()
        {
            // The first section shows each reference type's slots. For two-handed weapons it shows
            // Gram's substituted slots, so it needs an entry with the id "Gram". The second
            // section shows each legendary's stages together with the Comprobar verdict.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# Relics of Asgard — Tabla de equilibrio");
            sb.AppendLine();
            // Stamped with the machine's local time.
            sb.AppendLine(string.Format("Generada en el juego con `roa_equilibrio` ({0:yyyy-MM-dd HH:mm}), a partir de las armas reales de ObjectDB.", DateTime.Now));
            sb.AppendLine(string.Format("Referencias medidas a nivel {0} (o su máximo); en Ashlands y el Lejano Norte, el nivel 2 se compara con la misma arma a nivel {1}.",
                ConfigReliquias.NivelReferencia.Value, ConfigReliquias.NivelIntermedio.Value));
            sb.AppendLine("Niveles 2 y 4 = " + F(ConfigReliquias.PorcentajeReferencia.Value * 100f) + " % de la referencia × multiplicador del arma. Subida mínima entre niveles: "
                + F(ConfigReliquias.SubidaMinima.Value * 100f) + " %.");
            sb.AppendLine("\"Daño\" = suma de los daños de combate **sin espíritu** (ni talar ni picar). Solo armas base, sin variantes elementales.");
            sb.AppendLine();
            sb.AppendLine("## 1. Referencias del juego por bioma");
            sb.AppendLine();
            foreach (TipoReferencia tipo in Enum.GetValues(typeof(TipoReferencia)))
            {
                bool mandobles = tipo == TipoReferencia.Mandobles;
                sb.AppendLine(mandobles ? "### Mandobles (comparación de Gram)" : string.Format("### {0}", tipo));
                sb.AppendLine();
                sb.AppendLine("| Bioma | Daño | Origen | Tipos del arma del juego |");
                sb.AppendLine("|---|---|---|---|");
                ValorHueco[] h = mandobles ? HuecosArma(DefinicionArma.Buscar("Gram")) : Huecos(tipo);
                for (int i = 0; i < NumHuecos; i++)
                    sb.AppendLine("| " + Biomas.Nombres[i] + " | " + F(h[i].Danio) + " | " + h[i].Origen + " | " + h[i].Tipos + " |");
                sb.AppendLine();
            }
            sb.AppendLine("## 2. Legendarias");
            sb.AppendLine();
            foreach (DefinicionArma arma in DefinicionArma.Todas)
            {
                ConfigReliquias.ConfigArma config = ConfigReliquias.Armas[arma.Id];
                sb.AppendLine(string.Format("### {0} ({1}, multiplicador ×{2}{3})", arma.Id, arma.Tipo, F(config.Multiplicador.Value),
                    config.PorcentajeHielo != null ? " + hielo " + F(config.PorcentajeHielo.Value * 100f) + " %" : ""));
                sb.AppendLine();
                sb.AppendLine("| Etapa | Nv1 | Nv2 | Nv3 | Nv4 | Objetivo nv2 | Objetivo nv4 | Referencia nv2 | Referencia nv4 | Tipos (nv1) | Avisos |");
                sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
                ResultadoEtapa[] r = Calcular(arma);
                for (int e = 1; e <= DefinicionArma.NumEtapas; e++)
                {
                    ResultadoEtapa res = r[e];
                    // Uses the registered item for the stage when there is one, and a dash
                    // otherwise.
                    string tipos = RegistroArmas.TryGetShared(arma, e, out ItemDrop.ItemData.SharedData s) ? RegistroArmas.Describir(s.m_damages) : "—";
                    sb.AppendLine(string.Format("| {0} | {1} | {2} | {3} | {4} | {5} | {6} | {7} | {8} | {9} | {10} |",
                        e, F(res.Nivel(1)), F(res.Nivel(2)), F(res.Nivel(3)), F(res.Nivel(4)), F(res.Objetivo2), F(res.Objetivo4),
                        res.Ref2, res.Ref4, tipos, string.Join("; ", res.Avisos)));
                }
                // Checks the same results shown in the table above.
                List<string> problemas = CalculoEtapas.Comprobar(r, DefinicionArma.NumEtapas);
                sb.AppendLine();
                sb.AppendLine(problemas.Count == 0
                    ? "Comprobación: el daño sube en todos los niveles y etapas."
                    : "**Comprobación fallida:** " + string.Join("; ", problemas));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
