/*
 * Forces legendary-weapon effects by hand so they can be inspected: it writes a flag into the
 * local player's ZDO, sets static overrides on GeriFreki and EfectosLegendaria where a negative
 * value means the real state is used, or toggles the trails under EfectosLegendaria components on
 * the player.
 */
using System.Globalization;
using Jotunn.Entities;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_efecto cargado on|off
    /// roa_efecto ferocidad 0-4 | auto
    /// roa_efecto estela on|off
    /// roa_efecto tensado 0-1 | soltar | auto
    ///
    /// Para mirar los efectos sin esperar a que se den en combate. Lo forzado se quita con auto.
    /// </remarks>
    internal class ComandoEfecto : ConsoleCommand
    {
        public override string Name => "roa_efecto";
        public override string Help => "Relics of Asgard: efectos a mano. Uso: roa_efecto cargado on|off · roa_efecto ferocidad 0-4|auto · roa_efecto estela on|off · roa_efecto tensado 0-1|soltar|auto";

        public override void Run(string[] args)
        {
            Player yo = Player.m_localPlayer;
            // Every subcommand needs a value, so fewer than two arguments only prints the help.
            if (yo == null || args.Length < 2) { Console.instance.Print(Help); return; }
            ZDO zdo = yo.GetComponent<ZNetView>()?.GetZDO();
            // Only "on" or "1" count as on; any other text, "off" included, turns it off.
            bool on = args[1] == "on" || args[1] == "1";
            switch (args[0])
            {
                case "cargado":
                    // Without a network view or ZDO the write is skipped, but the message still
                    // prints.
                    zdo?.Set(EfectosLegendaria.ZdoGramCargado, on);
                    Console.instance.Print("Gram cargado: " + (on ? "sí" : "no"));
                    break;
                case "ferocidad":
                    // A number is clamped to 0–4, so 7 becomes 4; anything else, such as auto,
                    // gives -1 and ends the override.
                    if (int.TryParse(args[1], out int ferocidad))
                        GeriFreki.FerocidadForzada = Mathf.Clamp(ferocidad, 0, 4);
                    else
                        GeriFreki.FerocidadForzada = -1;
                    Console.instance.Print(GeriFreki.FerocidadForzada < 0 ? "Ferocidad: la real" : $"Ferocidad forzada: {GeriFreki.FerocidadForzada}");
                    break;
                case "estela":
                    int n = 0;
                    foreach (TrailRenderer t in yo.GetComponentsInChildren<TrailRenderer>(true))
                    {
                        if (t.GetComponentInParent<EfectosLegendaria>() == null) continue;
                        // Clearing before emitting drops the stored points, so the trail starts
                        // where the weapon is now.
                        if (on) t.Clear();
                        t.emitting = on;
                        n++;
                    }
                    Console.instance.Print(n > 0 ? "Estela: " + (on ? "encendida" : "apagada") : "No llevas en la mano ningún arma con estela (Gungnir).");
                    break;
                case "tensado":
                    // A comma becomes a point before parsing with the invariant culture, so 0,5
                    // and 0.5 both give 0.5, clamped to 0–1; unreadable text leaves the override
                    // unchanged and prints the help.
                    if (args[1] == "auto") EfectosLegendaria.TensadoForzado = -1f;
                    else if (args[1] == "soltar") EfectosLegendaria.TensadoForzado = 0f;
                    else if (float.TryParse(args[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float tensado))
                        EfectosLegendaria.TensadoForzado = Mathf.Clamp01(tensado);
                    else { Console.instance.Print(Help); return; }
                    Console.instance.Print(EfectosLegendaria.TensadoForzado < 0 ? "Tensado: el real" : $"Tensado forzado: {EfectosLegendaria.TensadoForzado:0.00}");
                    break;
                default:
                    Console.instance.Print(Help);
                    break;
            }
        }
    }
}
