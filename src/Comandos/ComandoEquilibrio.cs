using System.IO;
using BepInEx;
using Jotunn.Entities;
using RelicsOfAsgard.Armas;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_equilibrio
    ///
    /// Vuelca en un .md la tabla con los daños de las armas, para revisar el equilibrio entre
    /// ellas sin ir una por una.
    /// </remarks>
    internal class ComandoEquilibrio : ConsoleCommand
    {
        public override string Name => "roa_equilibrio";
        public override string Help => "Relics of Asgard: genera la tabla de equilibrio (BepInEx/config/RelicsOfAsgard_equilibrio.md)";

        public override void Run(string[] args)
        {
            // The report reads item data, which does not exist until ObjectDB is loaded.
            if (ObjectDB.instance == null) { Console.instance.Print("ObjectDB no está cargado todavía."); return; }
            string ruta = Path.Combine(Paths.ConfigPath, "RelicsOfAsgard_equilibrio.md");
            // Each run overwrites the previous file.
            File.WriteAllText(ruta, Equilibrio.Informe());
            Console.instance.Print("Tabla de equilibrio guardada en " + ruta);
        }
    }
}
