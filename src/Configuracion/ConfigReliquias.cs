/*
 * Declares and binds every BepInEx config entry the mod reads, grouped into numbered file
 * sections, and offers helpers that turn the text entries into numbers, cost lists and ID lists.
 * Inicializar must run once before anything reads the static fields or the Referencias, Costes and
 * Armas tables. It fills, in order, the balance and reference entries, one CostesEtapa per stage,
 * one ConfigArma per weapon of DefinicionArma.Todas, and then the rule and place entries. Entries
 * wrapped by Vigilar raise the shared Cambio event whenever their value changes; the others are
 * read when needed and do not raise Cambio. TensadoYdalir, MarcaYdalir and PorEtapa pick per-stage
 * values out of the bound entries, while LeerCoste and LeerIds parse comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using RelicsOfAsgard.Armas;
using UnityEngine;

namespace RelicsOfAsgard.Configuracion
{
    // Toda la configuración del mod. Las entradas marcadas [Servidor] solo las puede cambiar un administrador.
    public static class ConfigReliquias
    {
        // ------------------------------------------------------------------ 1 - General
        public static ConfigEntry<bool> ModoDepuracion;

        // -------------------------------------------------------------- 2 - Equilibrio
        public static ConfigEntry<float> PorcentajeReferencia;
        public static ConfigEntry<int> NivelReferencia;
        /// <summary>
        /// Bound without Vigilar, unlike NivelReferencia, NivelIntermedio, SubidaMinima and
        /// PorcentajeReferencia, so a change to it does not raise Cambio.
        /// </summary>
        public static ConfigEntry<int> NivelEvolucion;
        public static ConfigEntry<int> NivelIntermedio;
        public static ConfigEntry<float> SubidaMinima;

        // --------------------------------------------------- 3 - Referencias
        internal static readonly Dictionary<TipoReferencia, ConfigEntry<string>[]> Referencias = new Dictionary<TipoReferencia, ConfigEntry<string>[]>();

        // -------------------------------------------------------------------- 4 - Costes
        internal static readonly CostesEtapa[] Costes = new CostesEtapa[6]; // índice = etapa

        /// <summary>
        /// Entries for one stage's upgrade and evolution costs. Costes holds one instance per stage
        /// in slots 1 to DefinicionArma.NumEtapas, and slot 0 stays null. The cost texts use the
        /// "ID:cantidad" list format that LeerCoste parses.
        /// </summary>
        internal class CostesEtapa
        {
            /// <summary>
            /// The station ID and its level are bound without Vigilar, and their descriptions say a
            /// restart is needed after a change.
            /// </summary>
            public ConfigEntry<string> Estacion;
            public ConfigEntry<int> NivelEstacion;
            /// <summary>
            /// Evolucion and CantidadTematico are bound only from stage 2 on, so for stage 1 both
            /// stay null.
            /// </summary>
            public ConfigEntry<string> Evolucion;
            public ConfigEntry<string> Nivel2;
            public ConfigEntry<string> Nivel3;
            public ConfigEntry<string> Nivel4;
            public ConfigEntry<int> CantidadTematico;
        }

        // ------------------------------------------------------------ 5..10 - las armas
        internal static readonly Dictionary<string, ConfigArma> Armas = new Dictionary<string, ConfigArma>();

        /// <summary>
        /// One instance per weapon, stored in Armas under the weapon's Id. It has fields for every
        /// weapon, but InicializarArma binds only Multiplicador, Tematico and the group that
        /// matches the Id, so the fields of the other weapons stay null.
        /// </summary>
        internal class ConfigArma
        {
            public ConfigEntry<float> Multiplicador;
            public ConfigEntry<float> PorcentajeHielo;
            /// <summary>
            /// Slots 0 and 1 stay null. InicializarArma fills slots 2 to NumEtapas and takes their
            /// defaults from arma.Tematicos shifted by two, so Tematicos[0] is the default for
            /// stage 2.
            /// </summary>
            public ConfigEntry<string>[] Tematico = new ConfigEntry<string>[6]; // índice = etapa (2–5)

            // Hrimnir
            public ConfigEntry<string> CongelarDuracion;
            /// <summary>
            /// Like CongelarDuracion above, RomperDano, ExplosionRadio and ExplosionDano are text
            /// lists with one number per stage, in the format that PorEtapa parses.
            /// </summary>
            public ConfigEntry<string> RomperDano;
            public ConfigEntry<string> ExplosionRadio;
            public ConfigEntry<string> ExplosionDano;
            public ConfigEntry<float> EscarchaVelocidad;
            public ConfigEntry<float> EscarchaDuracion;
            public ConfigEntry<float> JefesVelocidad;
            /// <summary>
            /// Recarga, VueloGravedad, VueltaVelocidad and VueltaTiempoMax are shared by Hrimnir
            /// and Gungnir. Each weapon binds its own copy under its own section, for example with
            /// a Recarga default of 8 for Hrimnir and 6 for Gungnir.
            /// </summary>
            public ConfigEntry<float> Recarga;
            public ConfigEntry<float> AutoVuelta;
            public ConfigEntry<float> DistanciaLlamada;
            public ConfigEntry<float> VueltaVelocidad;
            public ConfigEntry<float> VueltaTiempoMax;
            public ConfigEntry<float> VueltaDano;
            public ConfigEntry<float> VueltaRadio;
            public ConfigEntry<float> VueloGravedad;
            public ConfigEntry<float> GiroVelocidad;
            public ConfigEntry<float> GestoDuracion;
            public ConfigEntry<float> ClavadaInclinacion;
            /// <summary>
            /// Bound with a plain description instead of Servidor, so it is not marked admin-only.
            /// </summary>
            public ConfigEntry<KeyboardShortcut> TeclaLlamada;
            public ConfigEntry<string> EfectoCongelado;    // prefabs del juego que ponen las "pegatinas" de hielo
            public ConfigEntry<string> EfectoDescongelar;  // y los que salen al romperse el hielo
            public ConfigEntry<string> MaterialEscarcha;   // efecto del juego del que se toma el material de las partículas
            public ConfigEntry<Color> TinteCongelado;      // color azul hielo de la criatura congelada
            public ConfigEntry<float> EscarchaParticulas;  // cantidad de escarcha que sale de la piel (0 = ninguna)
            public ConfigEntry<bool> GestoLlamada;         // animar al personaje al llamar al hacha

            // Gungnir
            public ConfigEntry<string> Atravesar;
            public ConfigEntry<float> BusquedaRadio;
            public ConfigEntry<float> BusquedaAngulo;
            public ConfigEntry<float> BusquedaGiro;
            public ConfigEntry<float> DistanciaMaxima;

            // Gram
            public ConfigEntry<float> FactorSinMandoble;
            /// <summary>
            /// FactorSinMandoble and FactorRota are bound directly in InicializarArma and are
            /// watched. InicializarGram then adds the charge entries, which are not watched.
            /// </summary>
            public ConfigEntry<float> FactorRota;

            // Gram: carga
            public ConfigEntry<float> CargaTiempo;
            public ConfigEntry<float> CargaMultiplicador;
            public ConfigEntry<float> CargaAturdimiento;
            public ConfigEntry<float> CargaVelocidad;
            public ConfigEntry<float> TajoAngulo;
            public ConfigEntry<float> TajoAltura;
            public ConfigEntry<float> TajoDuracion;
            public ConfigEntry<float> TajoIntensidad;
            public ConfigEntry<float> TajoRadioExtra;
            public ConfigEntry<float> TajoInclinacion;
            public ConfigEntry<float> TajoBarrido;
            public ConfigEntry<bool> TajoDerechaAIzquierda;
            public ConfigEntry<Color> TajoColor;
            public ConfigEntry<string> CargaAnimacion;

            // Ýdalir
            public ConfigEntry<float>[] TensadoNivel1 = new ConfigEntry<float>[6]; // índice = etapa
            /// <summary>
            /// Like TensadoNivel1 above, this is indexed by stage and slot 0 stays null.
            /// TensadoYdalir interpolates between the two arrays for levels 2 and 3.
            /// </summary>
            public ConfigEntry<float>[] TensadoNivel4 = new ConfigEntry<float>[6];
            /// <summary>
            /// Read by MarcaYdalir. The defaults are 0 for stages 1 and 2, then rise to 0.10, 0.12
            /// and 0.15.
            /// </summary>
            public ConfigEntry<float>[] Marca = new ConfigEntry<float>[6];
            public ConfigEntry<float> MarcaDuracion;
            /// <summary>
            /// ParryDuracion, EtapaParry, EtapaOnda and the Onda entries sit under the Ýdalir
            /// heading, but only InicializarGram binds them, so they are set only on Gram's
            /// ConfigArma.
            /// </summary>
            public ConfigEntry<float> ParryDuracion;
            public ConfigEntry<float> OndaAngulo;
            public ConfigEntry<float> OndaRadio;
            public ConfigEntry<float> OndaCargaMinima;
            public ConfigEntry<float> OndaDano;
            public ConfigEntry<float> OndaEmpuje;
            public ConfigEntry<int> EtapaParry;
            public ConfigEntry<int> EtapaOnda;
            public ConfigEntry<bool> OndaDerribaJefes;

            // Tyrfing
            public ConfigEntry<float> CosteVida;
            /// <summary>
            /// Tyrfing's entries are bound inline in InicializarArma without Vigilar, so a change
            /// to them does not raise Cambio.
            /// </summary>
            public ConfigEntry<float> CuracionMatar;
            public ConfigEntry<int> EtapaCuracion;
            public ConfigEntry<bool> CostePorEnemigo;

            // Geri&Freki
            public ConfigEntry<int> SangradoCargasMax;
            public ConfigEntry<float> SangradoPorCarga;
            public ConfigEntry<float> SangradoDuracion;
            public ConfigEntry<float> SangradoJefes;
            public ConfigEntry<float> VelocidadPorGolpe;
            public ConfigEntry<float> VelocidadMaxima;
            public ConfigEntry<float> VelocidadVentana;
        }

        // ----------------------------------------------------------------- 11 - Reglas
        public static ConfigEntry<int> LegendariasPorInventario;

        // --------------------------------------------------------------- 13 - Lugares: brillo en el suelo
        public static ConfigEntry<bool> SueloBrillo;
        /// <summary>
        /// None of the place or ground-glow entries goes through Vigilar. They are read directly
        /// wherever they are used.
        /// </summary>
        public static ConfigEntry<float> SueloLuz;
        public static ConfigEntry<float> SueloColumna;

        // ------------------------------------------------------- 13 - Lugares de reliquias
        public static ConfigEntry<float> LugarDistanciaMinima;
        public static ConfigEntry<float> LugarDistanciaMaxima;
        public static ConfigEntry<float> LugarSeparacion;
        public static ConfigEntry<float> LugarLuz;
        public static ConfigEntry<float> LugarColumna;
        public static ConfigEntry<float> LugarDistanciaConstrucciones;
        public static ConfigEntry<bool> LugarMundosEmpezados;
        public static ConfigEntry<bool> LugarEfectos;

        // Se avisa a cada cambio de las entradas vigiladas (la escuchan los que dependen de ellas).
        public static event Action Cambio;

        // ================================================================== los valores que usa el mod

        internal static float TensadoYdalir(int etapa, int nivel)
        {
            // The dictionary indexer throws KeyNotFoundException if no weapon with Id "Ydalir" was
            // bound, so Inicializar must have run first.
            var c = Armas["Ydalir"];
            // Turns the level into an interpolation fraction: level 2 gives 1/3 and level 3 gives
            // 2/3. A level below 1 or above 4 is clamped first, so level 0 reads as level 1.
            float t = (Mathf.Clamp(nivel, 1, 4) - 1) / 3f; // 0 en nivel 1, 1 en nivel 4
            // With the stage 1 defaults 0.08 and 0.10, level 2 yields 0.08 + 0.02 × 1/3 ≈ 0.0867,
            // and level 4 yields 0.10. The stage is not clamped, so it must be one that
            // InicializarYdalir bound: slot 0 is null and the arrays have six slots.
            return Mathf.Lerp(c.TensadoNivel1[etapa].Value, c.TensadoNivel4[etapa].Value, t);
        }

        /// <summary>
        /// Returns the stage's mark fraction unchanged. It has the same stage and initialization
        /// preconditions as TensadoYdalir.
        /// </summary>
        internal static float MarcaYdalir(int etapa) { return Armas["Ydalir"].Marca[etapa].Value; }

        // ================================================================== lectura

        // Configura todas las entradas. Se llama una vez, al arrancar (luego la sincronización las sobrescribe).
        public static void Inicializar(ConfigFile config)
        {
            // Neither admin-only nor watched: a plain bool that each client sets for itself.
            ModoDepuracion = config.Bind("1 - General", "ModoDepuracion", false,
                "Escribe en el log información detallada para encontrar errores.");

            // Each helper writes only its own static fields or tables, so the three do not depend
            // on one another's results. All three must finish before any reader runs.
            InicializarEquilibrio(config);
            InicializarReferencias(config);
            InicializarCostes(config);

            int orden = 5;
            foreach (DefinicionArma arma in DefinicionArma.Todas)
            {
                // Weapon sections are numbered from 5 upward in the order of DefinicionArma.Todas,
                // so the first weapon's section is "5 - " followed by its Id. BepInEx matches
                // saved values by section and key, so reordering Todas renames sections and the
                // values already in the file are no longer matched to those weapons.
                InicializarArma(config, arma, $"{orden++} - {arma.Id}");
            }

            // The rule and place entries go through Servidor but not Vigilar. AcceptableValueRange
            // limits this one to between 1 and 6 legendaries.
            LegendariasPorInventario = config.Bind("11 - Reglas", "LegendariasPorInventario", 1,
                Servidor("Cuántas legendarias puede llevar a la vez cada jugador en su inventario (DISEÑO.md: 1). [Servidor]",
                    new AcceptableValueRange<int>(1, 6)));

            LugarDistanciaMinima = config.Bind("13 - Lugares", "DistanciaMinima", 150f,
                Servidor("Distancia mínima (m) del centro del mundo (donde se empieza) a la que puede aparecer cada lugar de la Pradera. Afecta a mundos nuevos y a los lugares que se colocan en mundos ya empezados. [Servidor]",
                    new AcceptableValueRange<float>(0f, 5000f)));
            LugarDistanciaMaxima = config.Bind("13 - Lugares", "DistanciaMaxima", 600f,
                Servidor("Distancia máxima (m) del centro del mundo a la que puede aparecer cada lugar. Afecta a mundos nuevos y a los lugares que se colocan en mundos ya empezados. [Servidor]",
                    new AcceptableValueRange<float>(100f, 10000f)));
            LugarSeparacion = config.Bind("13 - Lugares", "Separacion", 150f,
                Servidor("Distancia mínima (m) entre dos lugares de reliquias. [Servidor]",
                    new AcceptableValueRange<float>(0f, 2000f)));
            // A bool has no value range, so Servidor gets only the text and its range stays null.
            LugarMundosEmpezados = config.Bind("13 - Lugares", "ColocarEnMundosEmpezados", true,
                Servidor("En un mundo ya empezado (de antes del mod), el servidor busca sitio a los lugares que falten al cargar el mundo: en la Pradera, entre DistanciaMinima y DistanciaMaxima del inicio, lejos de construcciones y de otros lugares. Solo una vez. [Servidor]"));
            LugarDistanciaConstrucciones = config.Bind("13 - Lugares", "DistanciaConstrucciones", 50f,
                Servidor("En mundos ya empezados: distancia mínima (m) de un lugar nuevo a cualquier cosa construida por los jugadores (piezas, portales, barcos, tumbas) y a la tierra cavada o cultivada. [Servidor]",
                    new AcceptableValueRange<float>(10f, 500f)));
            // Efectos and the two intensity entries below use a plain string or a
            // ConfigDescription with no admin attribute, so each player can change them.
            LugarEfectos = config.Bind("13 - Lugares", "Efectos", true,
                "Columna de luz, luz que late y partículas del color de cada arma en los lugares que aún guardan su arma. Desactívalo si te bajan los FPS.");
            LugarLuz = config.Bind("13 - Lugares", "IntensidadLuz", 0.8f,
                new ConfigDescription("Multiplica la intensidad de la luz de color de cada lugar (0 = sin luz).",
                    new AcceptableValueRange<float>(0f, 3f)));
            LugarColumna = config.Bind("13 - Lugares", "IntensidadColumna", 1f,
                new ConfigDescription("Multiplica el brillo de la columna de luz de cada lugar (0 = sin columna).",
                    new AcceptableValueRange<float>(0f, 3f)));

            // The ground-glow entries share the "13 - Lugares" section with the place entries and
            // are not admin-only either. SueloAltoColumna accepts values up to 2, where the others
            // stop at 3.
            SueloBrillo = config.Bind("13 - Lugares", "BrilloEnElSuelo", true,
                "Una legendaria tirada en el suelo brilla con el color del arma y tiene una columna de luz tenue.");
            SueloLuz = config.Bind("13 - Lugares", "SueloIntensidadLuz", 1f,
                new ConfigDescription("Multiplica la luz de una legendaria en el suelo (0 = sin luz).",
                    new AcceptableValueRange<float>(0f, 3f)));
            SueloColumna = config.Bind("13 - Lugares", "SueloAltoColumna", 0.5f,
                new ConfigDescription("Alto de la columna de luz de una legendaria en el suelo, respecto a la del altar (9 m). 0 = sin columna.",
                    new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>
        /// Binds the balance section. PorcentajeReferencia, NivelReferencia, NivelIntermedio and
        /// SubidaMinima go through Vigilar, so a change raises Cambio; NivelEvolucion does not.
        /// </summary>
        private static void InicializarEquilibrio(ConfigFile config)
        {
            // BepInEx clamps a value outside the AcceptableValueRange to its nearest limit, so
            // this fraction always stays between 0.5 and 1.5.
            PorcentajeReferencia = Vigilar(config.Bind("2 - Equilibrio", "PorcentajeReferencia", 0.97f,
                Servidor("Fracción del daño del arma de referencia que alcanzan los niveles 2 y 4 (DISEÑO: ≈95–100 %). [Servidor]",
                    new AcceptableValueRange<float>(0.5f, 1.5f))));
            NivelReferencia = Vigilar(config.Bind("2 - Equilibrio", "NivelReferencia", 4,
                Servidor("Nivel de mejora al que se mide el arma de referencia del juego (se limita a su nivel máximo). [Servidor]",
                    new AcceptableValueRange<int>(1, 4))));
            NivelIntermedio = Vigilar(config.Bind("2 - Equilibrio", "NivelIntermedio", 2,
                Servidor("Ashlands y Lejano Norte (etapas de un solo bioma): el nivel 2 de la legendaria se compara con la mejor arma base del bioma a este nivel, y el nivel 4 con esa misma arma a NivelReferencia. [Servidor]",
                    new AcceptableValueRange<int>(1, 4))));
            SubidaMinima = Vigilar(config.Bind("2 - Equilibrio", "SubidaMinima", 0.03f,
                Servidor("Subida mínima entre dos niveles seguidos (y entre el nivel 4 de una etapa y el 1 de la siguiente), como fracción. Evita tramos planos. [Servidor]",
                    new AcceptableValueRange<float>(0f, 0.5f))));
            NivelEvolucion = config.Bind("2 - Equilibrio", "NivelEvolucion", 4,
                Servidor("Nivel que debe tener la legendaria para poder evolucionar a la siguiente etapa. [Servidor]",
                    new AcceptableValueRange<int>(1, 4)));
        }

        /// <summary>
        /// Default reference weapon IDs per weapon type, with one string per biome slot. A slot may
        /// hold several IDs joined by commas, as in "AxeStone,AxeFlint". Each array has eight
        /// entries, and InicializarReferencias indexes it by biome slot, so Biomas.NumConfig must
        /// not exceed that length.
        /// </summary>
        private static readonly Dictionary<TipoReferencia, string[]> ReferenciasPorDefecto = new()
        {
            [TipoReferencia.Lanzas] = new[] { "SpearFlint", "SpearBronze", "SpearElderbark", "SpearWolfFang", "", "SpearCarapace", "SpearSplitner", "SpearGold" },
            [TipoReferencia.Hachas] = new[] { "AxeStone,AxeFlint", "AxeBronze", "AxeIron", "", "AxeBlackMetal", "AxeJotunBane", "", "AxeGold" },
            [TipoReferencia.Espadas] = new[] { "", "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg", "SwordGold" },
            [TipoReferencia.Mandobles] = new[] { "", "", "", "", "", "THSwordKrom", "THSwordSlayer", "THSwordGold" },
            [TipoReferencia.Arcos] = new[] { "Bow", "BowFineWood", "BowHuntsman", "BowDraugrFang", "", "BowSpineSnap", "BowAshlands", "BowGold" },
            [TipoReferencia.Dagas] = new[] { "KnifeFlint", "KnifeCopper", "", "KnifeSilver", "KnifeBlackMetal", "KnifeSkollAndHati", "", "KnifeGold" },
        };

        /// <summary>
        /// Binds one string entry per weapon type and biome slot and stores each type's array in
        /// Referencias. Every entry is watched and admin-only.
        /// </summary>
        private static void InicializarReferencias(ConfigFile config)
        {
            foreach (var kv in ReferenciasPorDefecto)
            {
                var entradas = new ConfigEntry<string>[Biomas.NumConfig];
                for (int b = 0; b < Biomas.NumConfig; b++)
                {
                    // Two-handed swords get their own description, and every other type shares the
                    // second one.
                    string descripcion = kv.Key == TipoReferencia.Mandobles
                        ? "IDs de mandobles base del juego en este bioma, separados por comas; se usa el más fuerte. Vacío = Gram se compara con las espadas × FactorSinMandoble. [Servidor]"
                        : "IDs de armas base del juego de este tipo en este bioma (sin variantes elementales), separados por comas; se usa la más fuerte. Vacío = se interpola entre biomas vecinos. [Servidor]";
                    // The key joins the type and the biome name with an underscore. For b = 0 and
                    // TipoReferencia.Lanzas, the key is "Lanzas_" followed by
                    // Biomas.NombresConfig[0], and the default is "SpearFlint".
                    entradas[b] = Vigilar(config.Bind("3 - Referencias", $"{kv.Key}_{Biomas.NombresConfig[b]}", kv.Value[b],
                        Servidor(descripcion)));
                }
                // Indexer assignment replaces any array already stored for the type instead of
                // adding a second one.
                Referencias[kv.Key] = entradas;
            }
        }

        /// <summary>
        /// Builds one CostesEtapa per stage from a default table. Its columns are the station ID,
        /// the evolution cost and the level 2, level 3 and level 4 costs.
        /// </summary>
        private static void InicializarCostes(ConfigFile config)
        {
            // The row index is the stage. Row 0 is null because stages start at 1, and stage 1's
            // evolution column is never read.
            string[][] porDefecto =
            {
                null,
                new[] { "piece_workbench", "", "Flint:8, LeatherScraps:5", "Bronze:5", "Bronze:8" },
                new[] { "forge", "Iron:15", "Iron:6", "Silver:5", "Silver:8" },
                new[] { "forge", "BlackMetal:15, LinenThread:10", "BlackMetal:6", "Carapace:6", "Carapace:10" },
                new[] { "blackforge", "FlametalNew:15", "FlametalNew:5", "FlametalNew:8", "FlametalNew:10" },
                new[] { "blackforge", "Gold:15", "Gold:5", "Gold:8", "Gold:10" },
            };

            // porDefecto and Costes both have six slots, indexed directly by stage, so this loop
            // needs NumEtapas to be at most 5.
            for (int etapa = 1; etapa <= DefinicionArma.NumEtapas; etapa++)
            {
                var p = porDefecto[etapa];
                // Estacion takes p[0] and the level costs take p[2] to p[4]. Of these, only the
                // three level costs go through Vigilar.
                var c = new CostesEtapa
                {
                    Estacion = config.Bind("4 - Costes", $"Etapa{etapa}_Estacion", p[0], Servidor("ID de la estación donde se evoluciona y se mejora esta etapa. Requiere reiniciar. [Servidor]")),
                    NivelEstacion = config.Bind("4 - Costes", $"Etapa{etapa}_NivelEstacion", 1, Servidor("Nivel mínimo de la estación para el nivel 1; cada nivel de mejora pide uno más (regla del juego). Requiere reiniciar. [Servidor]", new AcceptableValueRange<int>(1, 10))),
                    Nivel2 = Vigilar(config.Bind("4 - Costes", $"Etapa{etapa}_Nivel2", p[2], Servidor("Coste de mejorar a nivel 2. Formato: ID:cantidad separados por comas (p. ej. \"Iron:6, Silver:2\"). [Servidor]"))),
                    Nivel3 = Vigilar(config.Bind("4 - Costes", $"Etapa{etapa}_Nivel3", p[3], Servidor("Coste de mejorar a nivel 3. Formato: ID:cantidad separados por comas (p. ej. \"Iron:6, Silver:2\"). [Servidor]"))),
                    Nivel4 = Vigilar(config.Bind("4 - Costes", $"Etapa{etapa}_Nivel4", p[4], Servidor("Coste de mejorar a nivel 4. Formato: ID:cantidad separados por comas (p. ej. \"Iron:6, Silver:2\"). [Servidor]"))),
                };
                // Stage 1 gets no evolution cost and no themed-material amount, so those two
                // fields stay null on Costes[1].
                if (etapa > 1)
                {
                    c.Evolucion = Vigilar(config.Bind("4 - Costes", $"Etapa{etapa}_Evolucion", p[1], Servidor("Coste de evolucionar a esta etapa (además del arma de la etapa anterior y del material temático). Formato: ID:cantidad separados por comas (p. ej. \"Iron:6, Silver:2\"). [Servidor]")));
                    // Every stage gets the same default amount of 8, and the accepted range is 0
                    // to 999.
                    c.CantidadTematico = Vigilar(config.Bind("4 - Costes", $"Etapa{etapa}_CantidadTematico", 8, Servidor("Cantidad del material temático de cada arma al evolucionar a esta etapa. [Servidor]", new AcceptableValueRange<int>(0, 999))));
                }
                Costes[etapa] = c;
            }
        }

        /// <summary>
        /// Binds one weapon's entries under section s. Every weapon gets Multiplicador and a themed
        /// material per stage. The other groups are chosen by comparing arma.Id with fixed strings,
        /// so a weapon whose Id matches none of them gets only those two.
        /// </summary>
        private static void InicializarArma(ConfigFile config, DefinicionArma arma, string s)
        {
            // The default comes from the weapon definition, and the value is clamped to between
            // 0.1 and 5.
            var c = new ConfigArma
            {
                Multiplicador = Vigilar(config.Bind(s, "Multiplicador", arma.MultiplicadorPorDefecto,
                    Servidor("Multiplicador de daño sobre la referencia de su tipo (DISEÑO.md sección 5). [Servidor]",
                        new AcceptableValueRange<float>(0.1f, 5f)))),
            };

            // Starts at stage 2, in step with the Evolucion cost, which exists only from stage 2.
            for (int etapa = 2; etapa <= DefinicionArma.NumEtapas; etapa++)
            {
                c.Tematico[etapa] = Vigilar(config.Bind(s, $"Etapa{etapa}_MaterialTematico", arma.Tematicos[etapa - 2],
                    Servidor("ID del material temático para evolucionar a esta etapa. Vacío = ninguno. Si se cambia el material, requiere reiniciar. [Servidor]")));
            }

            // Hrimnir is checked twice: here for the watched PorcentajeHielo, and again further
            // down for the unwatched entries bound by InicializarHrimnir.
            if (arma.Id == "Hrimnir")
            {
                c.PorcentajeHielo = Vigilar(config.Bind(s, "PorcentajeHielo", 0.1f,
                    Servidor("Daño de hielo extra, como fracción del daño de la referencia. [Servidor]",
                        new AcceptableValueRange<float>(0f, 1f))));
            }

            if (arma.Id == "Gram")
            {
                c.FactorSinMandoble = Vigilar(config.Bind(s, "FactorSinMandoble", 1.25f,
                    Servidor("En los biomas sin mandobles del juego, Gram se compara con la mejor espada × este factor. [Servidor]",
                        new AcceptableValueRange<float>(0.5f, 3f))));
                c.FactorRota = Vigilar(config.Bind(s, "FactorRota", 1f,
                    Servidor("Factor sobre la mejor espada en la etapa I, cuando Gram está rota. [Servidor]",
                        new AcceptableValueRange<float>(0.5f, 3f))));
                // Called after the two factors are bound. Only those two factors on Gram are
                // watched.
                InicializarGram(config, s, c);
            }

            if (arma.Id == "Ydalir")
            {
                InicializarYdalir(config, s, c);
            }

            if (arma.Id == "Gungnir")
            {
                InicializarGungnir(config, s, c);
            }

            if (arma.Id == "Hrimnir")
            {
                InicializarHrimnir(config, s, c);
            }

            if (arma.Id == "GeriFreki")
            {
                // Counts and fractions are clamped by their ranges. For example, SangradoCargasMax
                // stays between 1 and 20.
                c.SangradoCargasMax = config.Bind(s, "SangradoCargasMax", 5, Servidor("Cargas máximas de sangrado. Al llegar al máximo, cada golpe solo renueva la duración. [Servidor]", new AcceptableValueRange<int>(1, 20)));
                c.SangradoPorCarga = config.Bind(s, "SangradoPorCarga", 0.25f, Servidor("Daño de cada carga, como fracción del daño del golpe que la creó (0,25 = 25 %), repartido durante la duración. [Servidor]", new AcceptableValueRange<float>(0f, 2f)));
                c.SangradoDuracion = config.Bind(s, "SangradoDuracion", 4f, Servidor("Segundos que dura el sangrado (cada golpe la renueva). [Servidor]", new AcceptableValueRange<float>(1f, 30f)));
                c.SangradoJefes = config.Bind(s, "SangradoJefes", 0.5f, Servidor("Multiplicador del sangrado contra jefes (0,5 = la mitad). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
                c.VelocidadPorGolpe = config.Bind(s, "VelocidadPorGolpe", 0.03f, Servidor("Velocidad de ataque que suma cada golpe encadenado que acierta (0,03 = +3 %). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
                c.VelocidadMaxima = config.Bind(s, "VelocidadMaxima", 0.15f, Servidor("Velocidad de ataque máxima al encadenar golpes (0,15 = +15 %). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
                c.VelocidadVentana = config.Bind(s, "VelocidadVentana", 2f, Servidor("Segundos sin acertar un golpe tras los que se pierde la velocidad acumulada. [Servidor]", new AcceptableValueRange<float>(0.5f, 10f)));
            }

            if (arma.Id == "Tyrfing")
            {
                // The ranges cap CosteVida at 0.5 and CuracionMatar at 1. EtapaCuracion accepts
                // stages 1 to 6.
                c.CosteVida = config.Bind(s, "CosteVida", 0.03f, Servidor("Vida que cuesta cada golpe que acierta a una criatura, como fracción de la vida máxima (0,03 = 3 %). Nunca baja la vida de 1. [Servidor]", new AcceptableValueRange<float>(0f, 0.5f)));
                c.CostePorEnemigo = config.Bind(s, "CostePorEnemigo", false, Servidor("false = el coste se paga una vez por golpe aunque alcance a varias criaturas; true = una vez por cada criatura alcanzada. [Servidor]"));
                c.CuracionMatar = config.Bind(s, "CuracionMatar", 0.1f, Servidor("Vida que devuelve matar a un enemigo, como fracción de la vida máxima (0,10 = 10 %). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
                c.EtapaCuracion = config.Bind(s, "EtapaCuracion", 3, Servidor("Etapa desde la que matar a un enemigo devuelve vida. [Servidor]", new AcceptableValueRange<int>(1, 6)));
            }

            // Keyed by Id, which is also how TensadoYdalir and MarcaYdalir look up "Ydalir".
            Armas[arma.Id] = c;
        }

        /// <summary>
        /// Binds three per-stage arrays and one mark duration. The local default arrays have six
        /// slots, so they are indexed by stage directly.
        /// </summary>
        private static void InicializarYdalir(ConfigFile config, string s, ConfigArma c)
        {
            // 8–18 % (nivel 1) y 10–20 % (nivel 4), creciendo etapa a etapa.
            float[] empiezaA = { 0f, 0.08f, 0.10f, 0.13f, 0.15f, 0.18f };
            float[] terminaA = { 0f, 0.10f, 0.12f, 0.15f, 0.17f, 0.20f };
            // Slot 0 of each default array is never read, because the loop starts at stage 1.
            float[] marca = { 0f, 0f, 0f, 0.10f, 0.12f, 0.15f };

            // One range object serves both draw-speed entries of every stage. The mark entries use
            // their own 0 to 1 range.
            var rango = new AcceptableValueRange<float>(0f, 2f);
            for (int etapa = 1; etapa <= DefinicionArma.NumEtapas; etapa++)
            {
                c.TensadoNivel1[etapa] = config.Bind(s, $"Etapa{etapa}_TensadoNivel1", empiezaA[etapa], Servidor($"Tensado más rápido en la etapa {etapa} a nivel 1 (0,25 = +25 %). Los niveles 2 y 3 se reparten en línea recta hasta el nivel 4. [Servidor]", rango));
                c.TensadoNivel4[etapa] = config.Bind(s, $"Etapa{etapa}_TensadoNivel4", terminaA[etapa], Servidor($"Tensado más rápido en la etapa {etapa} a nivel 4. [Servidor]", rango));
                c.Marca[etapa] = config.Bind(s, $"Etapa{etapa}_Marca", marca[etapa], Servidor($"Daño extra que recibe de todo el grupo un enemigo marcado por Ýdalir en la etapa {etapa} (0,10 = +10 %; 0 = sin marca). No se acumula: cada impacto solo renueva la duración. [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
            }

            // A single duration shared by all stages, clamped to between 1 and 60 seconds.
            c.MarcaDuracion = config.Bind(s, "MarcaDuracion", 8f, Servidor("Segundos que dura la marca de Ýdalir (cada impacto la renueva). [Servidor]", new AcceptableValueRange<float>(1f, 60f)));
        }

        /// <summary>
        /// Reads one stage's number from a comma-separated text list. For "1.5, 2.5, 3, 4, 4",
        /// stage 3 picks the third item and returns 3, and stage 1 returns 1.5.
        /// </summary>
        internal static float PorEtapa(ConfigEntry<string> lista, int etapa, float siFalta = 0f)
        {
            // Each comma-separated item is one stage. A decimal written with a comma, such as
            // "1,5", becomes two items and shifts every later stage by one.
            string[] partes = lista.Value.Split(',');
            // The stage is clamped to 1..NumEtapas before it becomes a zero-based index. Stage 0
            // reads the first item, and a stage above NumEtapas reads the last stage's item.
            int i = Mathf.Clamp(etapa, 1, DefinicionArma.NumEtapas) - 1;
            // A list shorter than the stage, or an item that is blank or not a number, returns
            // siFalta. Parsing uses the invariant culture, so decimals need a point.
            if (i >= partes.Length || !float.TryParse(partes[i].Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float valor))
            {
                return siFalta;
            }
            return valor;
        }

        /// <summary>
        /// Binds Hrimnir's freeze, shatter, frost burst, throw, recall and look entries. The
        /// gameplay values are admin-only, while the visual entries and the key are plain
        /// per-player entries. None goes through Vigilar.
        /// </summary>
        private static void InicializarHrimnir(ConfigFile config, string s, ConfigArma c)
        {
            c.CongelarDuracion = config.Bind(s, "CongelarDuracion", "1.5, 2.5, 3, 4, 4", Servidor("Segundos que queda congelado (sin moverse ni atacar) el primer enemigo que golpea el hacha lanzada. Valores de la etapa I a la V separados por comas (decimales con punto). [Servidor]"));
            c.RomperDano = config.Bind(s, "RomperDano", "0, 0, 0.3, 0.3, 0.5", Servidor("Daño de hielo al romperse el hielo, como fracción del daño del hacha (0 = nada). Valores de la etapa I a la V separados por comas (decimales con punto). [Servidor]"));
            c.ExplosionRadio = config.Bind(s, "ExplosionRadio", "0, 0, 0, 3, 5", Servidor("Radio (m) de la explosión de escarcha al romperse el hielo, que ralentiza a los enemigos cercanos (0 = sin explosión). Valores de la etapa I a la V separados por comas (decimales con punto). [Servidor]"));
            c.ExplosionDano = config.Bind(s, "ExplosionDano", "0, 0, 0, 0.15, 0.3", Servidor("Daño de hielo de la explosión a cada enemigo cercano, como fracción del daño del hacha. Valores de la etapa I a la V separados por comas (decimales con punto). [Servidor]"));
            c.EscarchaVelocidad = config.Bind(s, "EscarchaVelocidad", 0.5f, Servidor("Velocidad de los enemigos ralentizados por la explosión de escarcha (0,5 = la mitad). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
            c.EscarchaDuracion = config.Bind(s, "EscarchaDuracion", 3f, Servidor("Segundos que dura la ralentización de la explosión de escarcha. [Servidor]", new AcceptableValueRange<float>(0.5f, 30f)));
            c.JefesVelocidad = config.Bind(s, "JefesVelocidad", 0.5f, Servidor("Los jefes no se congelan: se ralentizan a esta velocidad durante el tiempo de congelación (0,5 = la mitad). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
            c.Recarga = config.Bind(s, "Recarga", 8f, Servidor("Segundos de recarga para volver a lanzar el hacha, desde que vuelve a la mano. [Servidor]", new AcceptableValueRange<float>(0f, 120f)));
            c.AutoVuelta = config.Bind(s, "AutoVuelta", 18f, Servidor("Si no se llama, el hacha vuelve sola tras estos segundos clavada. [Servidor]", new AcceptableValueRange<float>(1f, 300f)));
            c.DistanciaLlamada = config.Bind(s, "DistanciaLlamada", 50f, Servidor("Si el jugador se aleja más de estos metros del hacha clavada, vuelve sola. Lanzada, como mucho recorre esta distancia. [Servidor]", new AcceptableValueRange<float>(5f, 500f)));
            c.VueltaVelocidad = config.Bind(s, "VueltaVelocidad", 25f, Servidor("Velocidad (m/s) a la que vuelve el hacha a la mano. [Servidor]", new AcceptableValueRange<float>(5f, 200f)));
            c.VueltaTiempoMax = config.Bind(s, "VueltaTiempoMax", 6f, Servidor("Si tarda más de estos segundos en volver, aparece directamente en la mano. [Servidor]", new AcceptableValueRange<float>(1f, 60f)));
            c.VueltaDano = config.Bind(s, "VueltaDano", 0.5f, Servidor("Daño a cada enemigo que atraviesa al volver, como fracción del daño del hacha (sin congelar). [Servidor]", new AcceptableValueRange<float>(0f, 5f)));
            c.VueltaRadio = config.Bind(s, "VueltaRadio", 0.7f, Servidor("Radio (m) del hacha al volver para golpear a los enemigos que atraviesa. [Servidor]", new AcceptableValueRange<float>(0.1f, 3f)));
            c.VueloGravedad = config.Bind(s, "VueloGravedad", 0.2f, Servidor("Caída del hacha en vuelo, como fracción de la del lanzamiento del juego (1 = como una lanza normal; 0 = vuela recta). [Servidor]", new AcceptableValueRange<float>(0f, 2f)));
            // EfectoCongelado, TinteCongelado, EscarchaParticulas, MaterialEscarcha,
            // EfectoDescongelar, ClavadaInclinacion and the gesture entries have plain
            // descriptions, so they are not admin-only.
            c.EfectoCongelado = config.Bind(s, "EfectoCongelado", "",
                "Efectos del juego extra que lleva encima la criatura mientras está congelada (prefabs separados por comas; vacío = ninguno).");
            c.TinteCongelado = config.Bind(s, "TinteCongelado", new Color(0.45f, 0.75f, 1f, 0.8f),
                "Color azul hielo de la criatura congelada; la transparencia (A) es la fuerza del tinte (0 = sin tinte).");
            c.EscarchaParticulas = config.Bind(s, "EscarchaParticulas", 1f,
                new ConfigDescription("Cantidad de escarcha que sale de la piel de la criatura congelada (0 = ninguna).",
                    new AcceptableValueRange<float>(0f, 5f)));
            c.MaterialEscarcha = config.Bind(s, "MaterialEscarcha", "vfx_Frost",
                "Efecto del juego del que se toma el material de las partículas de escarcha.");
            // Passed through LeerIds, this default becomes two trimmed IDs.
            c.EfectoDescongelar = config.Bind(s, "EfectoDescongelar", "vfx_ice_destroyed, fx_DvergerMage_Ice_hit",
                "Efectos del juego al romperse el hielo (prefabs separados por comas; vacío = ninguno).");
            c.ClavadaInclinacion = config.Bind(s, "ClavadaInclinacion", 45f,
                new ConfigDescription("Grados que sale el mango hacia fuera de la superficie cuando el hacha está clavada (0 = pegado a la superficie).",
                    new AcceptableValueRange<float>(0f, 85f)));
            c.GestoLlamada = config.Bind(s, "GestoLlamada", true,
                "Al llamar al hacha, el personaje levanta el brazo derecho hacia ella hasta que vuelve a la mano.");
            c.GestoDuracion = config.Bind(s, "GestoDuracion", 0.35f,
                new ConfigDescription("Segundos que se mantiene el brazo levantado después de coger el hacha.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // Marked admin-only again, unlike the visual entries just above it. Its description
            // says a restart is needed after a change.
            c.GiroVelocidad = config.Bind(s, "GiroVelocidad", 900f, Servidor("Grados por segundo que gira el hacha en el aire. Requiere reiniciar. [Servidor]", new AcceptableValueRange<float>(0f, 3000f)));
            // KeyboardShortcut is BepInEx's key-binding type, and the default here is the middle
            // mouse button alone.
            c.TeclaLlamada = config.Bind(s, "TeclaLlamada", new KeyboardShortcut(KeyCode.Mouse2), "Tecla para llamar al hacha lanzada (por defecto el clic central, el mismo que la lanza).");
        }

        /// <summary>
        /// Binds Gungnir's per-stage pierce count and its homing, flight, cooldown, range and
        /// return entries. All are admin-only and none is watched.
        /// </summary>
        private static void InicializarGungnir(ConfigFile config, string s, ConfigArma c)
        {
            // La I y la II atraviesan a 1, la III a 2, la IV y la V a 3.
            c.Atravesar = config.Bind(s, "Atravesar", "1, 1, 2, 3, 3", Servidor("Enemigos que atraviesa la lanza lanzada en cada etapa, de la I a la V (1 = atraviesa al primero y puede dar a otro detrás). Después vuelve a la mano. [Servidor]"));
            c.BusquedaRadio = config.Bind(s, "BusquedaRadio", 6f, Servidor("Distancia (m) desde la lanza en vuelo a la que busca a un enemigo para desviarse hacia él. 0 = no busca. [Servidor]", new AcceptableValueRange<float>(0f, 30f)));
            c.BusquedaAngulo = config.Bind(s, "BusquedaAngulo", 30f, Servidor("Solo busca enemigos que estén delante de la lanza, dentro de este ángulo (grados a cada lado). [Servidor]", new AcceptableValueRange<float>(1f, 90f)));
            c.BusquedaGiro = config.Bind(s, "BusquedaGiro", 90f, Servidor("Cuánto puede girar la lanza hacia el objetivo, en grados por segundo (poco = desvío ligero; no debe parecer que dispara sola). [Servidor]", new AcceptableValueRange<float>(0f, 720f)));
            c.VueloGravedad = config.Bind(s, "VueloGravedad", 0.2f, Servidor("Caída de la lanza en vuelo, como fracción de la del lanzamiento del juego (1 = como una lanza normal; 0 = vuela recta). [Servidor]", new AcceptableValueRange<float>(0f, 2f)));
            c.Recarga = config.Bind(s, "Recarga", 6f, Servidor("Segundos de recarga para volver a lanzar la lanza, desde que vuelve a la mano. [Servidor]", new AcceptableValueRange<float>(0f, 120f)));
            c.DistanciaMaxima = config.Bind(s, "DistanciaMaxima", 50f, Servidor("Metros que recorre la lanza como mucho; después vuelve a la mano. [Servidor]", new AcceptableValueRange<float>(5f, 200f)));
            c.VueltaVelocidad = config.Bind(s, "VueltaVelocidad", 30f, Servidor("Velocidad (m/s) a la que vuelve la lanza a la mano. [Servidor]", new AcceptableValueRange<float>(5f, 200f)));
            c.VueltaTiempoMax = config.Bind(s, "VueltaTiempoMax", 6f, Servidor("Si tarda más de estos segundos en volver (atascada, jugador muy lejos), aparece directamente en la mano. [Servidor]", new AcceptableValueRange<float>(1f, 60f)));
        }

        /// <summary>
        /// Binds Gram's charged-attack, light-slash, parry and shockwave entries. The light-slash
        /// look entries except TajoAngulo, and the posture entry, have plain descriptions and are
        /// not admin-only. None goes through Vigilar.
        /// </summary>
        private static void InicializarGram(ConfigFile config, string s, ConfigArma c)
        {
            c.CargaTiempo = config.Bind(s, "CargaTiempo", 2f, Servidor("Segundos manteniendo el clic central para cargar del todo el golpe cargado. [Servidor]", new AcceptableValueRange<float>(0.2f, 10f)));
            c.CargaMultiplicador = config.Bind(s, "CargaMultiplicador", 1.6f, Servidor("Multiplicador de daño del golpe cargado a carga completa (sube en línea recta desde ×1 sin cargar). [Servidor]", new AcceptableValueRange<float>(1f, 10f)));
            c.CargaAturdimiento = config.Bind(s, "CargaAturdimiento", 2f, Servidor("Multiplicador del aturdimiento (facilidad para derribar) del golpe cargado a carga completa (desde ×1 sin cargar). [Servidor]", new AcceptableValueRange<float>(1f, 10f)));
            c.CargaVelocidad = config.Bind(s, "CargaVelocidad", 0.3f, Servidor("Velocidad al andar mientras se carga, como fracción de la normal (0,3 = 30 %). Cargando no se puede correr. [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
            // Holds the name of an Animator bool. A blank value means no posture, according to the
            // description.
            c.CargaAnimacion = config.Bind(s, "CargaAnimacion", "bow_aim", "Postura del jugador mientras carga: nombre de un bool del Animator del jugador (bow_aim = la de tensar el arco). Vacío = sin postura. Con ModoDepuracion, el log lista los disponibles; se pueden probar con 'roa_gram anim <nombre>'.");
            c.TajoAngulo = config.Bind(s, "TajoAngulo", 90f, Servidor("Amplitud mínima del tajo del golpe cargado, en grados (si el ataque del juego ya es más amplio, se deja). [Servidor]", new AcceptableValueRange<float>(30f, 360f)));
            c.TajoAltura = config.Bind(s, "TajoAltura", 1.1f, new ConfigDescription("Altura (m) a la que se dibuja el tajo de luz del golpe cargado.", new AcceptableValueRange<float>(0f, 3f)));
            c.TajoDuracion = config.Bind(s, "TajoDuracion", 0.4f, new ConfigDescription("Segundos que tarda en apagarse el tajo de luz del golpe cargado.", new AcceptableValueRange<float>(0.05f, 3f)));
            c.TajoIntensidad = config.Bind(s, "TajoIntensidad", 1.6f, new ConfigDescription("Brillo del tajo de luz del golpe cargado (en el juego hay bloom: si sale quemado, bájalo).", new AcceptableValueRange<float>(0f, 10f)));
            c.TajoColor = config.Bind(s, "TajoColor", new Color(1f, 0.88f, 0.65f, 1f), "Color del tajo de luz del golpe cargado (blanco dorado).");
            c.TajoRadioExtra = config.Bind(s, "TajoRadioExtra", 1f, new ConfigDescription("Metros que se suman al alcance del ataque para dibujar el tajo de luz (el golpe alcanza desde la mano y llega al cuerpo del enemigo).", new AcceptableValueRange<float>(-1f, 5f)));
            c.TajoInclinacion = config.Bind(s, "TajoInclinacion", -15f, new ConfigDescription("Inclinación (grados) del tajo de luz respecto a la horizontal.", new AcceptableValueRange<float>(-60f, 60f)));
            c.TajoBarrido = config.Bind(s, "TajoBarrido", 0.3f, new ConfigDescription("Fracción de TajoDuracion que tarda la luz en cruzar el arco; el resto se apaga.", new AcceptableValueRange<float>(0.05f, 1f)));
            c.TajoDerechaAIzquierda = config.Bind(s, "TajoDerechaAIzquierda", true, "Sentido del barrido del tajo de luz (true = de derecha a izquierda). Cámbialo si va al revés que la animación.");
            // EtapaParry and EtapaOnda are stage thresholds clamped to 1..6, with defaults of 2
            // and 3.
            c.EtapaParry = config.Bind(s, "EtapaParry", 2, Servidor("Etapa desde la que un parry perfecto carga Gram al máximo al instante (en la I está rota). [Servidor]", new AcceptableValueRange<int>(1, 6)));
            c.ParryDuracion = config.Bind(s, "ParryDuracion", 6f, Servidor("Segundos que se conserva la carga completa de un parry perfecto si no se usa. [Servidor]", new AcceptableValueRange<float>(1f, 60f)));
            c.EtapaOnda = config.Bind(s, "EtapaOnda", 3, Servidor("Etapa desde la que el golpe cargado deja una onda de choque que derriba a los enemigos cercanos. [Servidor]", new AcceptableValueRange<int>(1, 6)));
            c.OndaRadio = config.Bind(s, "OndaRadio", 5f, Servidor("Radio de la onda de choque, en metros. [Servidor]", new AcceptableValueRange<float>(1f, 20f)));
            c.OndaAngulo = config.Bind(s, "OndaAngulo", 90f, Servidor("Ángulo delante del personaje que cubre la onda de choque, en grados (90 = 45° a cada lado; 360 = alrededor). [Servidor]", new AcceptableValueRange<float>(10f, 360f)));
            c.OndaCargaMinima = config.Bind(s, "OndaCargaMinima", 0.5f, Servidor("Carga mínima (0–1) para que el golpe cargado deje onda de choque (0,5 = la mitad de CargaTiempo; 0 = siempre). [Servidor]", new AcceptableValueRange<float>(0f, 1f)));
            c.OndaDano = config.Bind(s, "OndaDano", 0.2f, Servidor("Daño de la onda de choque, como fracción del daño del arma (0,2 = 20 %). [Servidor]", new AcceptableValueRange<float>(0f, 5f)));
            c.OndaEmpuje = config.Bind(s, "OndaEmpuje", 40f, Servidor("Fuerza con la que la onda de choque empuja a los enemigos. [Servidor]", new AcceptableValueRange<float>(0f, 500f)));
            c.OndaDerribaJefes = config.Bind(s, "OndaDerribaJefes", false, Servidor("true = la onda de choque también derriba a los jefes (siempre les hace daño y los empuja). [Servidor]"));
        }

        // Avisa al cambiar la configuración (la del servidor, por sincronización, o la de disco en los autoritarios).
        private static ConfigEntry<T> Vigilar<T>(ConfigEntry<T> entrada)
        {
            // Every watched entry gets its own handler, and each one drops the sender and
            // arguments before raising Cambio. Listeners are not told which entry changed and must
            // re-read what they need. With no subscribers, the null-conditional call does nothing.
            entrada.SettingChanged += (s, e) => Cambio?.Invoke();
            // Returns the same entry, so Bind calls can be wrapped inline.
            return entrada;
        }

        /// <summary>
        /// Builds an admin-only description. rango defaults to null, which BepInEx treats as no
        /// value limit.
        /// </summary>
        private static ConfigDescription Servidor(string texto, AcceptableValueBase rango = null)
        {
            // ConfigurationManagerAttributes is passed as a tag, and IsAdminOnly is the only field
            // set on it.
            return new ConfigDescription(texto, rango, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        // ================================================================== utilidades

        // Lee un coste "ID:cantidad, ID:cantidad". Las líneas mal escritas se avisan y se ignoran.
        public static List<KeyValuePair<string, int>> LeerCoste(string texto)
        {
            var lista = new List<KeyValuePair<string, int>>();
            // Blank or null text returns an empty list, with no warning.
            if (string.IsNullOrWhiteSpace(texto)) return lista;

            // Each comma-separated piece must be exactly one ID and one count, separated by a
            // single colon.
            foreach (string trozo in texto.Split(','))
            {
                string[] partes = trozo.Split(':');
                // "Iron:6, Silver:2" yields Iron 6 and Silver 2. Rejected examples are "Iron" (no
                // colon), "Iron:0" (count not positive), ":5" (blank ID) and "Iron:six" (not a
                // number).
                if (partes.Length != 2 || !int.TryParse(partes[1].Trim(), out int cantidad) || cantidad <= 0 || partes[0].Trim().Length == 0)
                {
                    // Blank pieces, such as the one left by a trailing comma, are skipped without
                    // a warning.
                    if (trozo.Trim().Length > 0)
                    {
                        Registro.Aviso("Coste mal escrito, se ignora: '" + trozo.Trim() + "'");
                    }
                    continue;
                }
                // IDs are trimmed but not checked against any item list. A repeated ID is kept as
                // a second pair, not summed with the first.
                lista.Add(new KeyValuePair<string, int>(partes[0].Trim(), cantidad));
            }
            return lista;
        }

        // Lee una lista de IDs separados por comas.
        public static List<string> LeerIds(string texto)
        {
            var lista = new List<string>();
            // Blank or null text gives an empty list.
            if (string.IsNullOrWhiteSpace(texto)) return lista;

            foreach (string trozo in texto.Split(','))
            {
                // Keeps order and duplicates, and drops blank pieces left by doubled or trailing
                // commas: "a, ,b," gives a and b.
                if (trozo.Trim().Length > 0) lista.Add(trozo.Trim());
            }
            return lista;
        }
    }
}
