using Jotunn.Entities;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_gram                   muestra la carga
    /// roa_gram parry             carga completa (el bloqueo no se enciende a mano: requiere
    ///                            sostener el clic central; con esto queda listo para
    ///                            probarlo soltándolo)
    /// roa_gram anims             informe de las animaciones (también al registro)
    /// roa_gram anim Sneak|auto   fuerza la pose (auto: vuelve a la configurada)
    /// roa_gram anim ninguna      nada
    /// </remarks>
    internal class ComandoGram : ConsoleCommand
    {
        public override string Name => "roa_gram";
        public override string Help => "Relics of Asgard: pruebas de Gram. Uso: roa_gram [parry | anim <nombre>|auto | anims]";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null) return;
            // "anim" without a name does not match here and falls through to showing the charge.
            if (args.Length > 0 && args[0] == "parry")
            {
                Gram.DarCargaParry();
                Console.instance.Print("Gram: carga completa de parry (suelta el clic central para usarla).");
                return;
            }
            if (args.Length > 0 && args[0] == "anims")
            {
                string info = Gram.InformeAnimaciones();
                Registro.Info(info);
                Console.instance.Print(info);
                return;
            }
            if (args.Length > 1 && args[0] == "anim")
            {
                // Three states: null follows the .cfg, "" forces no pose, any other text forces
                // that animation name.
                Gram.AnimacionForzada = args[1] == "auto" ? null : args[1] == "ninguna" ? "" : args[1];
                Console.instance.Print("Gram: postura de carga = '" + (Gram.AnimacionForzada ?? "(la del .cfg)") + "'");
                return;
            }
            // Carga is shown as a fraction of 100, so 0.75 prints as 75 %.
            Console.instance.Print($"Gram: carga {Gram.Carga * 100f:0} %");
        }
    }
}
