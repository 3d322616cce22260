/*
 * Turns per-slot reference values into per-stage damage curves for the legendary weapons. Rellenar
 * fills empty slots by linear interpolation between the nearest filled neighbours, by a
 * caller-supplied measurement for gaps before the first value, or by copying the last value for
 * gaps after it. Monotonizar then edits the filled array in place so that damage, chop and tool
 * tier never fall from one slot to the next. Calcular reads two slots per stage, derives a base
 * and a per-level step, and chains each stage to the one before it. Comprobar walks all stages and
 * levels as one sequence and reports every value that does not rise.
 */
using System;
using System.Collections.Generic;

namespace RelicsOfAsgard.Armas
{
    internal static class CalculoEtapas
    {
        /// <summary>Rellena los biomas sin referencia directa interpolando entre sus vecinos o copiando el anterior.</summary>
        public static ValorHueco[] Rellenar(ValorHueco[] directos, Func<int, ValorHueco> sinAnterior)
        {
            int huecos = directos.Length;
            ValorHueco[] h = new ValorHueco[huecos];
            for (int i = 0; i < huecos; i++)
            {
                // Slots with a direct value reuse the same object, so later edits by Monotonizar
                // also change the objects in the caller's array.
                if (directos[i] != null)
                {
                    h[i] = directos[i];
                    continue;
                }
                // Scans outward to the nearest filled slot on each side, which may be far away
                // when several slots in a row are empty.
                int atras = i - 1;
                while (atras >= 0 && directos[atras] == null) atras--;
                int adelante = i + 1;
                while (adelante < huecos && directos[adelante] == null) adelante++;

                if (atras >= 0 && adelante < huecos)
                {
                    // Example: filled slots at 1 and 4 with damage 30 and 60 give slot 2 t = 1/3
                    // and damage 40. Tool tier is taken from the earlier neighbour and is not
                    // interpolated.
                    float t = (float)(i - atras) / (adelante - atras);
                    h[i] = new ValorHueco
                    {
                        Danio = Lerp(directos[atras].Danio, directos[adelante].Danio, t),
                        Talar = Lerp(directos[atras].Talar, directos[adelante].Talar, t),
                        NivelHerramienta = directos[atras].NivelHerramienta,
                        Origen = "interpolado entre " + Biomas.Nombres[atras] + " y " + Biomas.Nombres[adelante]
                    };
                }
                else if (adelante < huecos)
                {
                    // Reached only for slots before the first filled one. The callback receives
                    // the index of that first filled slot, and a null result becomes an all-zero
                    // value.
                    h[i] = sinAnterior(adelante) ?? new ValorHueco { Origen = "sin datos" };
                }
                else if (atras >= 0)
                {
                    // Slots after the last filled one copy its values unchanged.
                    h[i] = new ValorHueco
                    {
                        Danio = directos[atras].Danio,
                        Talar = directos[atras].Talar,
                        NivelHerramienta = directos[atras].NivelHerramienta,
                        Origen = "igual que " + Biomas.Nombres[atras] + " (no hay arma posterior)"
                    };
                }
                else
                {
                    // Reached only when the whole input is empty of values.
                    h[i] = new ValorHueco { Origen = "sin datos" };
                }
            }
            return h;
        }

        /// <summary>El daño de un bioma no puede ser inferior al del anterior.</summary>
        public static void Monotonizar(ValorHueco[] h, float subida)
        {
            // Starts at 1 and compares each slot with the already adjusted previous one, so raises
            // cascade. Example: previous 100 with subida 0.05 gives a minimum of 105, so 90
            // becomes 105 and the note is appended. No entry may be null.
            for (int i = 1; i < h.Length; i++)
            {
                float minimo = h[i - 1].Danio * (1f + subida);
                if (h[i].Danio < minimo)
                {
                    h[i].Origen += string.Format(" → subido a {0:0.#} (más débil que el bioma anterior)", minimo);
                    h[i].Danio = minimo;
                }
                if (h[i].Talar < h[i - 1].Talar) h[i].Talar = h[i - 1].Talar;
                if (h[i].NivelHerramienta < h[i - 1].NivelHerramienta) h[i].NivelHerramienta = h[i - 1].NivelHerramienta;
            }
        }

        /// <summary>
        /// Para cada etapa, a partir de dos objetivos (niveles 2 y 4) se determina un daño base y un
        /// incremento por nivel. El nivel 1 no puede quedar por debajo del nivel 4 de la etapa anterior.
        /// </summary>
        public static ResultadoEtapa[] Calcular(ValorHueco[] huecos, ValorHueco[] hachas,
            float factor, float porcentaje, float subida, int numEtapas)
        {
            // Index 0 is left null, so stages are addressed 1 to numEtapas.
            ResultadoEtapa[] r = new ResultadoEtapa[numEtapas + 1];
            for (int e = 1; e <= numEtapas; e++)
            {
                ValorHueco referencia2 = huecos[Biomas.Primero(e)];
                ValorHueco referencia4 = huecos[Biomas.Segundo(e)];
                ResultadoEtapa res = new ResultadoEtapa
                {
                    Objetivo2 = referencia2.Danio * factor * porcentaje,
                    Objetivo4 = referencia4.Danio * factor * porcentaje,
                    Ref2 = referencia2.Origen,
                    Ref4 = referencia4.Origen
                };
                // The step is half the gap between the two targets, and the base sits one step
                // below level 2. Example: targets 40 and 60 give a step of 10 and a base of 30.
                res.PorNivel = (res.Objetivo4 - res.Objetivo2) / 2f;
                res.Base = res.Objetivo2 - res.PorNivel;
                if (e > 1)
                {
                    // Example: a previous level 4 of 60 with subida 0.05 gives 63. A base of 50 is
                    // raised to 63, and the step becomes (80 − 63) / 3 ≈ 5.67, so that base plus
                    // three steps still reaches the level-4 target.
                    float minimo = r[e - 1].Nivel(4) * (1f + subida);
                    if (res.Base < minimo)
                    {
                        res.Base = minimo;
                        res.PorNivel = (res.Objetivo4 - res.Base) / 3f;
                        res.Avisos.Add("nivel 1 subido por encima del nivel 4 de la etapa anterior");
                    }
                }
                // Subida mínima por nivel.
                float minPorNivel = res.Base * subida;
                // Example: base 63 with subida 0.05 forces a step of at least 3.15. This can push
                // level 4 past its target, which the warning records.
                if (res.PorNivel < minPorNivel)
                {
                    res.PorNivel = minPorNivel;
                    res.Avisos.Add(string.Format("subida por nivel mínima ({0:0.#} %): el nivel 4 queda por encima de su objetivo", subida * 100f));
                }

                // Chop gets neither factor nor percentage. Its step is never negative, its base is
                // at least the previous stage's base plus three steps, and its tool tier is the
                // higher of the two slots.
                if (hachas != null)
                {
                    float talarReferencia2 = hachas[Biomas.Primero(e)].Talar;
                    float talarReferencia4 = hachas[Biomas.Segundo(e)].Talar;
                    res.TalarPorNivel = Math.Max(0f, (talarReferencia4 - talarReferencia2) / 2f);
                    res.TalarBase = talarReferencia2 - res.TalarPorNivel;
                    if (e > 1) res.TalarBase = Math.Max(res.TalarBase, r[e - 1].TalarBase + r[e - 1].TalarPorNivel * 3f);
                    res.NivelHerramienta = Math.Max(hachas[Biomas.Primero(e)].NivelHerramienta, hachas[Biomas.Segundo(e)].NivelHerramienta);
                }
                r[e] = res;
            }
            return r;
        }

        /// <summary>Comprueba que el daño sube en todos los niveles y etapas.</summary>
        public static List<string> Comprobar(ResultadoEtapa[] res, int numEtapas)
        {
            // Stage e level 1 is compared with stage e−1 level 4. Values are rounded to one
            // decimal first, so rises smaller than that count as failures. Starting from
            // float.MinValue lets the first value always pass.
            List<string> problemas = new List<string>();
            float anterior = float.MinValue;
            string donde = null;
            for (int e = 1; e <= numEtapas; e++)
                for (int n = 1; n <= 4; n++)
                {
                    float v = (float)Math.Round(res[e].Nivel(n), 1);
                    if (v <= anterior)
                        problemas.Add(string.Format("etapa {0} nv{1} ({2:0.#}) no supera a {3} ({4:0.#})",
                            e, n, v, donde, anterior));
                    anterior = v;
                    donde = string.Format("etapa {0} nv{1}", e, n);
                }
            return problemas;
        }

        /// <summary>
        /// t = 0 gives a and t = 1 gives b.
        /// </summary>
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
