/*
 * Handles the relic locations of the current world: reponer acts on the nearest loaded
 * LugarReliquia, quitar and colocar hand over to LugaresMundoExistente and print what it returns,
 * and the other paths work on the world's location instances whose prefab name starts with
 * RoA_Lugar_, either teleporting to one or listing them all.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using RelicsOfAsgard.Lugares;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_lugares                       lista los lugares de este mundo: arma, posición
    /// roa_lugares ir <Arma>             te lleva al lugar
    /// roa_lugares reponer               repone el arma del que tienes más cerca
    /// roa_lugares colocar               vuelve a sembrar los que falten
    /// roa_lugares quitar <Arma>         lo quita del mundo
    /// </remarks>
    internal class ComandoLugares : ConsoleCommand
    {
        public override string Name => "roa_lugares";
        public override string Help => "Relics of Asgard: lugares de la Pradera. Uso: roa_lugares [ir <Arma> | reponer | colocar | quitar <Arma>]";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player jugador = Player.m_localPlayer;
            if (jugador == null || ZoneSystem.instance == null) return;

            if (args.Length > 0 && args[0] == "reponer")
            {
                // Only location objects loaded in the scene right now are found; they are sorted
                // by distance to the player, and with none loaded FirstOrDefault gives null.
                LugarReliquia cercano = UnityEngine.Object.FindObjectsByType<LugarReliquia>(FindObjectsSortMode.None)
                    .OrderBy(l => Vector3.Distance(l.transform.position, jugador.transform.position)).FirstOrDefault();
                if (cercano == null) { Console.instance.Print("No hay ningún lugar cargado cerca."); return; }
                cercano.Reponer();
                Console.instance.Print($"{cercano.Arma}: arma repuesta.");
                return;
            }
            if (args.Length > 1 && args[0] == "quitar")
            {
                Console.instance.Print(LugaresMundoExistente.Quitar(args[1]));
                return;
            }
            if (args.Length > 0 && args[0] == "colocar")
            {
                // Revisar(true) yields messages that are printed one per line.
                foreach (string m in LugaresMundoExistente.Revisar(true))
                    Console.instance.Print(m);
                return;
            }

            // Instances with no location or no prefab name are dropped before the name test.
            List<ZoneSystem.LocationInstance> lista = ZoneSystem.instance.GetLocationList()
                .Where(l => l.m_location != null && l.m_location.m_prefabName != null && l.m_location.m_prefabName.StartsWith("RoA_Lugar_")).ToList();

            if (args.Length > 1 && args[0] == "ir")
            {
                // When no instance matches, the default one has a null m_location, which is what
                // the next line tests.
                ZoneSystem.LocationInstance lugar = lista.FirstOrDefault(l => l.m_location.m_prefabName == LugarReliquia.NombreUbicacion(args[1]));
                if (lugar.m_location == null) { Console.instance.Print($"No hay lugar de '{args[1]}' en este mundo."); return; }
                // Lands 2 m above and 6 m along world +Z from the location's position.
                jugador.TeleportTo(lugar.m_position + Vector3.up * 2f + Vector3.forward * 6f, jugador.transform.rotation, distantTeleport: true);
                return;
            }

            // Reached with no subcommand or an unknown one, since ir has already returned.
            if (lista.Count == 0)
            {
                Console.instance.Print("Este mundo no tiene lugares de reliquias. Usa 'roa_lugares colocar' (en el servidor o siendo anfitrión).");
                return;
            }
            // The centre distance is the horizontal length from the world origin, so (300, 400)
            // gives 500 m; instances not yet placed are flagged.
            foreach (ZoneSystem.LocationInstance l in lista.OrderBy(l => l.m_location.m_prefabName))
                Console.instance.Print($"{l.m_location.m_prefabName}: ({l.m_position.x:0}, {l.m_position.z:0}), a {Vector3.Distance(l.m_position, jugador.transform.position):0} m de ti, {new Vector2(l.m_position.x, l.m_position.z).magnitude:0} m del centro{(l.m_placed ? "" : " (aún sin generar)")}");
        }
    }
}
