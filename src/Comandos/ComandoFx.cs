using System.Linq;
using Jotunn.Entities;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_fx                 lista los eventos y los sonidos propios
    /// roa_fx <evento>        dispara un evento delante de ti (para oírlo y mirarlo)
    /// roa_fx rastro          un rastro volando hacia delante, con el color de Tyrfing
    ///
    /// Sirve para probar partículas y sonidos sin necesidad de reunir las condiciones de cada
    /// efecto (ferocidad, chispa de Dvalin, armas marcadas…).
    /// </remarks>
    internal class ComandoFx : ConsoleCommand
    {
        public override string Name => "roa_fx";
        public override string Help => "Relics of Asgard: prueba un efecto. Uso: roa_fx [evento | rastro]";
        public override bool IsCheat => true;

        /// <summary>
        /// Console autocomplete: every event key plus "rastro".
        /// </summary>
        public override System.Collections.Generic.List<string> CommandOptionList()
            => Fx.Claves.Concat(new[] { "rastro" }).ToList();

        public override void Run(string[] args)
        {
            Player yo = Player.m_localPlayer;
            if (yo == null) return;
            if (args.Length == 0)
            {
                Console.instance.Print("Eventos: " + string.Join(", ", Fx.Claves.OrderBy(c => c)));
                Console.instance.Print("Sonidos propios: " + string.Join(", ", SonidosPropios.Disponibles()));
                return;
            }
            ZNetView nv = yo.GetComponent<ZNetView>();
            if (args[0] == "rastro")
            {
                // Starts 0.25 m above the player's center point.
                Vector3 origen = yo.GetCenterPoint() + Vector3.up * 0.25f;
                Fx.RastroTodos(origen, nv, true, Fx.ColorArma("Tyrfing"), 22, 0.10f, 0.45f);
                return;
            }
            // Matches case-insensitively but keeps the key's own spelling for the call.
            string clave = Fx.Claves.FirstOrDefault(c => c.Equals(args[0], System.StringComparison.OrdinalIgnoreCase));
            if (clave == null) { Console.instance.Print($"No conozco el evento '{args[0]}'. Escribe roa_fx para ver la lista."); return; }
            // The weapon is the text before the first underscore; a key with no underscore yields
            // the whole key.
            string arma = clave.Split('_')[0];
            // 2 m ahead of the player and 1 m up, facing the way the player faces.
            Vector3 pos = yo.transform.position + yo.transform.forward * 2.0f + Vector3.up * 1.0f;
            Fx.Todos(clave, pos, Quaternion.LookRotation(yo.transform.forward), null, 1f, arma);
            Console.instance.Print($"{clave}: lanzado (2 m delante).");
        }
    }
}
