using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using RelicsOfAsgard.Armas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// Mover el arma a la espalda SIN reiniciar: desplaza el modelo que está colgado ahora
    /// mismo en la espalda del jugador, y a la vez suma la corrección a PosicionEspalda, que
    /// es la que se usa al colgar de nuevo. Los cambios en los archivos .cfg solo se leen al
    /// arrancar el juego, por eso esto.
    ///
    /// roa_espalda                                       muestra la posición de cada arma
    /// roa_espalda <x> <y> <z>                           desplaza lo que cuelga ahora (metros)
    /// roa_espalda arma <Arma> <x> <y> <z>               desplaza otra indicando su nombre interno
    /// roa_espalda [arma <Arma>] giro <x> <y> <z>        corrige el giro (grados), suma y guarda GiroEspalda
    /// Ej.: roa_espalda arma Ydalir 0.05 -0.02 0
    /// </remarks>
    internal class ComandoEspalda : ConsoleCommand
    {
        public override string Name => "roa_espalda";
        public override string Help => "Relics of Asgard: ajusta el arma de la espalda. Uso: roa_espalda [arma <Arma>] [x y z | giro x y z]";
        /// <summary>
        /// Marked as a cheat command.
        /// </summary>
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player yo = Player.m_localPlayer;
            if (yo == null) return;

            List<string> partes = args.ToList();
            // With no "arma <Arma>" prefix, the correction goes to Ydalir's config.
            string id = "Ydalir";
            if (partes.Count >= 2 && partes[0] == "arma")
            {
                id = partes[1];
                // The prefix is consumed so what remains is either "x y z" or "giro x y z".
                partes.RemoveRange(0, 2);
            }
            DefinicionArma def = DefinicionArma.Todas.FirstOrDefault(a => a.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase));
            if (def == null) { Console.instance.Print($"No conozco el arma '{id}'."); return; }
            Modelos.AjusteModelo m = Modelos.Ajuste(def);

            bool giro = partes.Count > 0 && partes[0] == "giro";
            if (giro) partes.RemoveAt(0);

            // With fewer than three values, it only shows the stored config and changes nothing.
            if (partes.Count < 3)
            {
                Console.instance.Print($"{def.Id}: PosicionEspalda = {m.PosicionEspalda.Value} · GiroEspalda = {m.GiroEspalda.Value}");
                return;
            }
            if (!Leer(partes, out Vector3 corr))
            {
                Console.instance.Print("Necesito tres números: x y z (con punto decimal).");
                return;
            }

            // Matches every model hanging on an attach_back* bone, whatever weapon it is; the
            // chosen weapon only decides which config entry receives the sum. Models with an
            // ItemDrop above them are excluded.
            List<Transform> cuelgan = yo.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "RoA_modelo"
                         && t.parent != null && t.parent.name.StartsWith("attach_back")
                         && t.GetComponentInParent<ItemDrop>() == null)
                .ToList();
            foreach (Transform t in cuelgan)
            {
                // Multiplying on the right applies the correction in the model's own axes, on top
                // of its current rotation.
                if (giro) t.localRotation = t.localRotation * Quaternion.Euler(corr);
                else t.localPosition += corr;
            }

            // Y se guarda para los próximos colgados y al arrancar.
            BepInEx.Configuration.ConfigEntry<string> cfg = giro ? m.GiroEspalda : m.PosicionEspalda;
            // A stored value that cannot be parsed counts as zero, so the correction becomes the
            // new value. For example, "0.1, 0, 0" plus 0.05 -0.02 0 gives "0.15, -0.02, 0". A
            // rotation is composed as it is applied live, in the model's own axes.
            Vector3 actual = Leer(cfg.Value.Split(',').Select(s => s.Trim()).ToList(), out Vector3 a) ? a : Vector3.zero;
            Vector3 nuevo = giro ? (Quaternion.Euler(actual) * Quaternion.Euler(corr)).eulerAngles : actual + corr;
            // Invariant culture with three decimals, so Leer can read the value back.
            cfg.Value = string.Format(CultureInfo.InvariantCulture, "{0:0.###}, {1:0.###}, {2:0.###}", nuevo.x, nuevo.y, nuevo.z);
            Console.instance.Print($"{def.Id}: {(giro ? "GiroEspalda" : "PosicionEspalda")} = {cfg.Value}" + (cuelgan.Count == 0 ? " (guardado; no llevas esa arma a la espalda ahora mismo, se verá al colgarla tras reiniciar)" : " (guardado y aplicado)"));
        }

        /// <summary>
        /// Reads the first three parts with invariant culture; extra parts are ignored, and "0,5"
        /// fails.
        /// </summary>
        private static bool Leer(List<string> partes, out Vector3 v)
        {
            v = Vector3.zero;
            if (partes.Count < 3) return false;
            float[] f = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(partes[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
            v = new Vector3(f[0], f[1], f[2]);
            return true;
        }
    }
}
