namespace RelicsOfAsgard.Armas
{
    /// <remarks>
    /// Los huecos del equilibrio: uno por bioma, y dos (intermedio y alto) en Ashlands y en el
    /// Lejano Norte.
    /// </remarks>
    internal static class Biomas
    {
        /// <summary>
        /// Eight biomes but ten slots, because Ashlands and the far north each get an intermediate
        /// and a high slot.
        /// </summary>
        public const int NumConfig = 8;  // biomas
        public const int Num = 10;        // huecos

        /// <summary>
        /// Slots 0–5 map to biomes 0–5, slots 6–7 to biome 6, and slots 8–9 to biome 7.
        /// </summary>
        public static int BiomaDe(int hueco) => hueco >= 6 ? (hueco >= 8 ? 7 : 6) : hueco;
        /// <summary>
        /// The intermediate slot is the first of each two-slot biome.
        /// </summary>
        public static bool EsIntermedio(int hueco) => hueco == 6 || hueco == 8;
        /// <summary>
        /// Each stage covers two consecutive slots: stage 1 covers 0 and 1, and stage 4 covers 6
        /// and 7.
        /// </summary>
        public static int Primero(int etapa) => 2 * (etapa - 1);
        public static int Segundo(int etapa) => 2 * (etapa - 1) + 1;

        /// <summary>Etapa que le toca a un hueco (0-1 → 1, 2-3 → 2, …).</summary>
        public static int EtapaDe(int hueco) => hueco / 2 + 1;

        /// <summary>
        /// Indexed by biome (0–7); the order must match BiomaDe.
        /// </summary>
        public static readonly string[] NombresConfig =
        {
            "Pradera", "SelvaNegra", "Pantano", "Montana", "Llanuras", "TierrasBrumosas", "Ashlands", "LejanoNorte"
        };

        /// <summary>
        /// Indexed by slot (0–9), one entry per Num.
        /// </summary>
        public static readonly string[] Nombres =
        {
            "Pradera",
            "SelvaNegra",
            "Pantano",
            "Montana",
            "Llanuras",
            "TierrasBrumosas",
            "Ashlands (nv intermedio)",
            "Ashlands",
            "LejanoNorte (nv intermedio)",
            "LejanoNorte",
        };
    }

    /// <remarks>Lo que le toca a una pieza en un hueco del bioma.</remarks>
    internal class ValorHueco
    {
        public float Danio;
        public float Talar;
        public int NivelHerramienta;
        public string Origen;   // de dónde viene el valor
        public string Tipos = "";
    }

    /// <remarks>Lo que sale de resolver una etapa.</remarks>
    internal class ResultadoEtapa
    {
        public float Base;
        public float PorNivel;
        public float TalarBase;
        public float TalarPorNivel;
        public float Objetivo2;
        public float Objetivo4;
        public string Ref2;
        public string Ref4;

        /// <summary>Daño de la pieza al nivel q partiendo de la base.</summary>
        public float Nivel(int q) => Base + PorNivel * (q - 1);

        /// <summary>
        /// -1 until a stage sets a tool level.
        /// </summary>
        public int NivelHerramienta = -1;
        public readonly System.Collections.Generic.List<string> Avisos = new System.Collections.Generic.List<string>();
    }
}
