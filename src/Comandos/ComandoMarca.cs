/*
 * Lists non-player characters within a radius of the local player that Ydalir.MarcaDe reports as
 * marked, with the mark shown as a percentage.
 */
using Jotunn.Entities;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_marca               lista los enemigos cercanos que tiene marcados Ýdalir
    /// roa_marca <radio>       con otro radio (30 por defecto)
    /// </remarks>
    internal class ComandoMarca : ConsoleCommand
    {
        public override string Name => "roa_marca";
        public override string Help => "Relics of Asgard: enemigos cercanos marcados por Ýdalir. Uso: roa_marca [radio, 30 por defecto]";

        public override void Run(string[] args)
        {
            Player yo = Player.m_localPlayer;
            if (yo == null) return;
            // A radius that does not parse falls back to 30 m.
            float radio = args.Length > 0 && float.TryParse(args[0], out float r) ? r : 30f;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c.IsPlayer() || Vector3.Distance(c.transform.position, yo.transform.position) > radio) continue;
                float m = Ydalir.MarcaDe(c);
                // Zero or less counts as unmarked; a positive value is printed times 100, so 0.15
                // shows as +15 %.
                if (m <= 0f) continue;
                Console.instance.Print($"{Localization.instance.Localize(c.m_name)}: marcado (+{m * 100f:0} %)");
                n++;
            }
            // n counts printed entries, so this line appears only when no character passed both
            // filters.
            if (n == 0) Console.instance.Print("No hay enemigos marcados cerca.");
        }
    }
}
