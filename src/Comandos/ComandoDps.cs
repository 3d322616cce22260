using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using RelicsOfAsgard.Mecanicas;
using UnityEngine;

namespace RelicsOfAsgard.Comandos
{
    /// <remarks>
    /// roa_dps                   empezar / terminar la medición
    /// roa_dps ver               ver el resultado sin terminar
    /// roa_dps fin               terminar
    ///
    /// Cuenta TODO el daño que haces (golpes del arma, muescas de Tyrfing, sangrado de Gram…)
    /// y el tiempo desde el primer impacto hasta el último.
    /// </remarks>
    internal class ComandoDps : ConsoleCommand
    {
        public override string Name => "roa_dps";
        public override string Help => "Relics of Asgard: mide el daño por segundo. Uso: roa_dps (empezar/terminar) | roa_dps ver | roa_dps fin";

        /// <summary>
        /// State is static, so it lives across command calls and is reset only when a new
        /// measurement starts.
        /// </summary>
        private static bool _midiendo;
        private static float _primero, _ultimo;
        private static float _golpes, _extra;
        private static int _numGolpes, _muertes;

        public override void Run(string[] args)
        {
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (sub == "ver") { Mostrar(); return; }
            // While measuring, any call except "ver" ends the run, so a bare roa_dps toggles.
            // "fin" with nothing running still prints the last result.
            if (_midiendo || sub == "fin")
            {
                Mostrar();
                _midiendo = false;
                Console.instance.Print("Medición terminada.");
                return;
            }
            _midiendo = true;
            // A value of -1 means no damage yet; Mostrar checks _primero for this before dividing.
            _primero = _ultimo = -1f;
            _golpes = _extra = 0f;
            _numGolpes = _muertes = 0;
            // Victims are cleared so that damage with no attacker counts only against targets hit
            // during this run.
            _victimas.Clear();
            Console.instance.Print("Midiendo daño. Ataca y escribe roa_dps otra vez para ver el resultado.");
        }

        private static void Mostrar()
        {
            float total = _golpes + _extra;
            // Shows a dash instead of dividing by a zero total.
            string Pct(float v) => total > 0 ? $"{100f * v / total:0} %" : "—";

            if (_primero < 0)
            {
                Console.instance.Print("Aún no has hecho daño.");
                return;
            }
            // Floor of 0.1 s so a single hit (first == last) does not divide by zero. For example,
            // one 50-damage hit reports 500 per second.
            float dur = Mathf.Max(0.1f, _ultimo - _primero);
            ItemDrop.ItemData arma = Player.m_localPlayer?.GetCurrentWeapon();
            string quien = arma != null ? $"{Localization.instance.Localize(arma.m_shared.m_name)} nv{arma.m_quality}" : "sin arma";
            Console.instance.Print($"[{quien}] {dur:0.0} s de combate (del primer al último daño), {_muertes} muertes");
            Console.instance.Print($"Daño total {total:0} → {total / dur:0.0} por segundo");
            Console.instance.Print($"  Golpes del arma: {_golpes:0} ({Pct(_golpes)}) en {_numGolpes} golpes, {(_numGolpes > 0 ? _golpes / _numGolpes : 0f):0.0} por golpe");
            Console.instance.Print($"  Extra (sangrado, hielo, onda…): {_extra:0} ({Pct(_extra)})");
        }

        private static readonly HashSet<Character> _victimas = new HashSet<Character>();

        /// <remarks>
        /// Contamos lo que se le quita a la vida del enemigo, no lo que manda el texto del golpe:
        /// así el sangrado y el hielo cuentan lo que de verdad hacen. Solo lo que nos atribuyen a
        /// nosotros, o lo que no tiene atacante si es contra un bicho al que le hemos visto daño,
        /// para no meter lo que otros le hagan.
        /// </remarks>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Character_ApplyDamage
        {
            /// <summary>
            /// Saves health before the damage. -1 tells the postfix to skip: not measuring, no
            /// target, or a player target.
            /// </summary>
            private static void Prefix(Character __instance, out float __state)
                => __state = _midiendo && __instance != null && !__instance.IsPlayer() ? __instance.GetHealth() : -1f;

            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (__state < 0 || hit == null) return;
                Player yo = Player.m_localPlayer;
                if (yo == null) return;
                Character atacante = hit.GetAttacker();
                // Attackerless damage, such as bleed or ice ticks, counts only on a target we
                // already damaged in this run.
                bool mio = atacante == yo || (atacante == null && _victimas.Contains(__instance));
                if (!mio) return;
                // Health after the hit is floored at 0, so overkill is not counted. With 30 health
                // and a hit that leaves -20, this counts 30, not 50.
                float dano = __state - Mathf.Max(0f, __instance.GetHealth());
                if (dano <= 0) return;
                _victimas.Add(__instance);
                if (_primero < 0) _primero = Time.time;
                _ultimo = Time.time;
                // Only our own hits that carry a skill and raise it count as weapon hits;
                // everything else goes to extra.
                if (atacante == yo && hit.m_skill != Skills.SkillType.None && hit.m_skillRaiseAmount > 0f)
                { _golpes += dano; _numGolpes++; }
                else _extra += dano;
                if (__instance.GetHealth() <= 0f) _muertes++;
            }
        }
    }
}
