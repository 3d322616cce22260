/*
 * Lists non-player characters within a radius of the local player that carry a Geri and Freki
 * bleed, with its charges and seconds left, then the player's accumulated attack-speed bonus.
 */
using Jotunn.Entities;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_sangrado               lista los enemigos cercanos que tienen un sangrado de Geri y Freki
    /// roa_sangrado <radio>       con otro radio (30 por defecto)
    /// </remarks>
    internal class ComandoSangrado : ConsoleCommand
    {
        public override string Name => "roa_sangrado";
        public override string Help => "Relics of Asgard: sangrado de Geri y Freki en enemigos cercanos y velocidad acumulada. Uso: roa_sangrado [radio, 30 por defecto]";

        public override void Run(string[] args)
        {
            Player yo = Player.m_localPlayer;
            if (yo == null) return;
            // An argument that does not parse leaves the default of 30 m.
            float radio = args.Length > 0 && float.TryParse(args[0], out float r) ? r : 30f;
            int n = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c.IsPlayer() || Vector3.Distance(c.transform.position, yo.transform.position) > radio) continue;
                // A false result skips the character; otherwise it supplies the charge count and
                // the time remaining.
                if (!GeriFreki.SangradoDe(c, out int cargas, out float queda)) continue;
                Console.instance.Print($"{Localization.instance.Localize(c.m_name)}: {cargas} cargas, {queda:0.0} s");
                n++;
            }
            if (n == 0) Console.instance.Print("No hay enemigos sangrando cerca.");
            // Printed even when nothing is bleeding; the bonus is a fraction, so 0.2 shows as +20
            // %.
            Console.instance.Print($"Velocidad de ataque acumulada: +{GeriFreki.Bonificacion() * 100f:0} %");
        }
    }
}
