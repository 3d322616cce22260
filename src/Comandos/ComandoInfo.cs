using System;
using Jotunn.Entities;
using RelicsOfAsgard.Armas;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_info            lista las legendarias y sus daños en cada nivel
    /// roa_info <arma>     solo una
    /// </remarks>
    internal class ComandoInfo : ConsoleCommand
    {
        public override string Name => "roa_info";
        public override string Help => "Relics of Asgard: lista las legendarias y sus daños. Uso: roa_info [arma]";

        public override void Run(string[] args)
        {
            string filtro = args.Length > 0 ? args[0] : null;
            foreach (DefinicionArma d in DefinicionArma.Todas)
            {
                // Case-insensitive prefix match, so a partial name lists every weapon that starts
                // with it. With no argument, every weapon is listed.
                if (filtro != null && !d.Id.StartsWith(filtro, StringComparison.OrdinalIgnoreCase)) continue;
                // Stages 1 to 5, each with its own prefab.
                for (int etapa = 1; etapa <= DefinicionArma.NumEtapas; etapa++)
                {
                    string prefab = d.Prefab(etapa);
                    // An unregistered stage is reported and skipped, and the rest still print.
                    if (!RegistroArmas.TryGetShared(d, etapa, out ItemDrop.ItemData.SharedData s))
                    {
                        Console.instance.Print($"{prefab}: no registrada");
                        continue;
                    }
                    Console.instance.Print($"{prefab} [{s.m_skillType}] {Localization.instance.Localize(s.m_name)}");
                    Console.instance.Print("    " + RegistroArmas.Describir(s.m_damages) + "  (+ por nivel: " + RegistroArmas.Describir(s.m_damagesPerLevel) + ")");
                }
            }
        }
    }
}
