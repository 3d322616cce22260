using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RelicsOfAsgard.Efectos
{
    /// <summary>
    /// El goteo de cada legendaria: partículas del color del arma que caen (o suben) desde su
    /// modelo, con una luz que la alumbra. Lo pone <c>EfectosLegendaria</c>.
    /// </summary>
    internal class Goteo
    {
        /// <summary>Hasta que se llama a Inicializar, ningún arma gotea.</summary>
        public static ConfigEntry<float> FactorEtapaIV;
        public static ConfigEntry<string> LuzPorEtapa;
        public static ConfigEntry<float> YdalirEscarcha;

        private static readonly Dictionary<string, Goteo> _armas = new Dictionary<string, Goteo>();

        private string _arma;
        /// <summary>Etapa desde la que gotea.</summary>
        public int EtapaMinima;
        public ConfigEntry<float> Tasa;
        public ConfigEntry<float> Luz;
        /// <summary>Luz de las propias partículas; null en las armas cuyas gotas no alumbran.</summary>
        public ConfigEntry<float> LuzParticulas;
        public float Gravedad;
        public float Tamano;
        public float Vida;
        public Fx.Estilo Estilo;
        public bool Estelas;

        /// <summary>Color de las gotas: el de los efectos del arma.</summary>
        public Color Color() => Fx.ColorArma(_arma);
        public Color ColorLuz => Color();

        /// <summary>Goteo de un arma; null si no gotea.</summary>
        internal static Goteo De(string arma) => arma != null && _armas.TryGetValue(arma, out Goteo g) ? g : null;

        internal static void Inicializar(ConfigFile config)
        {
            FactorEtapaIV = config.Bind("14 - Efectos", "Goteo_FactorEtapaIV", 0.5f, new ConfigDescription(
                "Goteo de las etapas anteriores a la V, como fracción del de la V (Tyrfing gotea siempre al 55 %).",
                new AcceptableValueRange<float>(0f, 1f)));
            LuzPorEtapa = config.Bind("14 - Efectos", "Goteo_LuzPorEtapa", "0, 0, 0, 0.7, 1",
                "Luz del arma en cada etapa, de la I a la V, como fracción de su GoteoLuz (separadas por comas, decimales con punto).");
            YdalirEscarcha = config.Bind("14 - Efectos", "Ydalir_Escarcha", 6f,
                "Ýdalir V: partículas por segundo de polvo de escarcha sobre el arco (0 = sin escarcha).");

            // Chispas doradas que saltan, copos que flotan, sangre que cae, ascuas que suben, hojas que
            // planean y sangre de lobo.
            Definir(config, "Gungnir", 4, 10f, 0.8f, -0.02f, 0.05f, 0.6f, Fx.Estilo.Chispa, true);
            Definir(config, "Hrimnir", 4, 8f, 0.8f, 0.05f, 0.06f, 1.4f, Fx.Estilo.Copo, false);
            Definir(config, "Tyrfing", 1, 6f, 0.5f, 0.35f, 0.05f, 1f, Fx.Estilo.Humo, false);
            Definir(config, "Gram", 4, 12f, 1f, -0.05f, 0.04f, 1f, Fx.Estilo.Ascua, false).LuzParticulas =
                config.Bind("14 - Efectos", "Gram_GoteoLuzParticulas", 0.6f, "Gram: luz de cada ascua que suelta (0 = no alumbran).");
            Definir(config, "Ydalir", 4, 5f, 0.6f, 0.03f, 0.07f, 1.6f, Fx.Estilo.Hoja, false);
            Definir(config, "GeriFreki", 4, 6f, 0.4f, 0.3f, 0.04f, 0.8f, Fx.Estilo.Humo, false);
        }

        private static Goteo Definir(ConfigFile config, string arma, int etapaMinima, float tasa, float luz,
            float gravedad, float tamano, float vida, Fx.Estilo estilo, bool estelas)
        {
            Goteo g = new Goteo
            {
                _arma = arma,
                EtapaMinima = etapaMinima,
                Tasa = config.Bind("14 - Efectos", arma + "_Goteo", tasa,
                    $"{arma}: partículas por segundo que suelta el arma en la etapa V, desde la etapa {etapaMinima} (0 = sin goteo)."),
                Luz = config.Bind("14 - Efectos", arma + "_GoteoLuz", luz,
                    arma + ": intensidad de la luz del color del arma que la alumbra (0 = sin luz)."),
                Gravedad = gravedad,
                Tamano = tamano,
                Vida = vida,
                Estilo = estilo,
                Estelas = estelas
            };
            _armas[arma] = g;
            return g;
        }
    }
}
