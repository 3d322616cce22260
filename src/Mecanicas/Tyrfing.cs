using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using RelicsOfAsgard.Efectos;
using UnityEngine;

namespace RelicsOfAsgard.Mecanicas
{
    /// <summary>
    /// Tyrfing: coste y recompensa sobre la vida del propio portador.
    ///  - En cada golpe de espada que el portador local asesta a una criatura, se descuenta un
    ///    coste de vida (<c>CosteVida</c>) de su salud máxima. Si <c>CostePorEnemigo</c> está
    ///    activo, se paga por cada golpe; si no, una sola vez por ataque. El coste no puede
    ///    llevar la salud por debajo de 1.
    ///  - Si el portador mata a una criatura con un golpe de espada y su etapa alcanza
    ///    <c>EtapaCuracion</c>, recupera el porcentaje <c>CuracionMatar</c> de su vida máxima.
    /// </summary>
    internal static class Tyrfing
    {
        private const string Id = "Tyrfing";

        /// <summary>
        /// Accessors for private fields. The current attack tells one swing's hits apart from those
        /// of the next swing.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> AtaqueActual =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Character, HitData> UltimoGolpe =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        // Ataque del que ya se ha cobrado el coste (solo se usa con CostePorEnemigo desactivado).
        private static Attack _ataquePagado;

        /// <summary>
        /// Coste de vida de un golpe del portador local sobre una criatura viva.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage
        {
            /// <summary>
            /// As a prefix it runs before the damage lands, so the target's health checks below see
            /// its state before this hit.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    Player jugador = Player.m_localPlayer;
                    if (jugador == null || hit == null || __instance == null || __instance is Player) return;
                    if (hit.m_skill != Skills.SkillType.Swords || hit.GetAttacker() != jugador) return;
                    // Hits on a creature that is already dead or at zero health cost the wielder
                    // nothing.
                    if (__instance.IsDead() || __instance.GetHealth() <= 0f) return;             // ya contaba

                    int etapa = Legendaria.EtapaDe(jugador.GetCurrentWeapon(), Id);
                    if (etapa == 0) return;

                    ConfigReliquias.ConfigArma cfg = ConfigReliquias.Armas[Id];
                    if (!cfg.CostePorEnemigo.Value)
                    {
                        // Una sola vez por ataque, aunque golpee a varios enemigos.
                        Attack ataque = AtaqueActual(jugador);
                        // When no current attack can be read, the check never matches, so every
                        // such hit pays the cost.
                        if (ataque != null && ataque == _ataquePagado) return;
                        _ataquePagado = ataque;
                    }

                    float salud = jugador.GetHealth();
                    // Example: max health 200 and CosteVida 0.05 give a cost of 10. Health 50
                    // drops to 40, and health 8 stops at 1.
                    float nueva = Mathf.Max(1f, salud - jugador.GetMaxHealth() * cfg.CosteVida.Value);
                    // At health 1 there is nothing left to take, so the effects and the log are
                    // skipped as well.
                    if (nueva >= salud) return;                                                 // ya en el mínimo

                    jugador.SetHealth(nueva);

                    // Rastro al pecho y efecto del golpe en todos los clientes.
                    ZNetView nv = jugador.GetComponent<ZNetView>();
                    Color oroRojo = Fx.ColorArma(Id);
                    Fx.RastroTodos(jugador.GetCenterPoint() + Vector3.up * 0.25f, nv,
                        true, oroRojo, 40, 0.14f, 0.45f);
                    Fx.Todos("Tyrfing_Golpe", jugador.GetCenterPoint(), Quaternion.identity, nv, 1f, Id);

                    Registro.Depurar($"Tyrfing {etapa}: golpe a {__instance.m_name}, " +
                                     $"vida {salud:0.#} → {nueva:0.#}.");
                }
                catch (Exception e) { Registro.Error($"Coste de vida de Tyrfing: {e}"); }
            }
        }

        /// <summary>
        /// Recompensa: si el portador mata a una criatura con un golpe de espada y la etapa
        /// equipada está habilitada, recupera un porcentaje de su vida máxima. Solo el dueño
        /// de la criatura muerta lo contabiliza.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    if (__instance == null || __instance is Player) return;
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // The heal is counted only on the client that owns the dead creature. Without
                    // this, each client would heal the wielder once.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;                    // un único dueño contabiliza

                    // The last hit decides the killer, so only a sword blow that finishes the
                    // creature can heal.
                    HitData golpe = UltimoGolpe(__instance);
                    if (golpe == null || golpe.m_skill != Skills.SkillType.Swords) return;
                    Player portador = golpe.GetAttacker() as Player;
                    if (portador == null) return;

                    ConfigReliquias.ConfigArma cfg = ConfigReliquias.Armas[Id];
                    // The killer need not be the local player. For that reason the stage is read
                    // through the right-hand item key, not the local current weapon.
                    int etapa = Legendaria.EtapaEquipada(portador, Id, ZDOVars.s_rightItem);
                    // EtapaCuracion sets the lowest stage that heals. A CuracionMatar of zero or
                    // less turns the reward off.
                    if (etapa == 0 || etapa < cfg.EtapaCuracion.Value || cfg.CuracionMatar.Value <= 0f) return;

                    // Example: max health 150 and CuracionMatar 0.1 heal 15.
                    float cura = portador.GetMaxHealth() * cfg.CuracionMatar.Value;
                    portador.Heal(cura);

                    ZNetView nvPortador = portador.GetComponent<ZNetView>();
                    Fx.RastroTodos(__instance.GetCenterPoint(), nvPortador, false,
                        Fx.ColorArma("TyrfingCuracion"), 70, 0.18f, 0.7f);
                    Fx.Todos("Tyrfing_Curar", portador.GetCenterPoint(), Quaternion.identity,
                        nvPortador, 1f, Id);
                    Registro.Depurar($"Tyrfing {etapa}: {portador.GetPlayerName()} mata a " +
                                     $"{__instance.m_name} y recupera {cura:0.#} de vida.");
                }
                catch (Exception e) { Registro.Error($"Curación de Tyrfing: {e}"); }
            }
        }
    }
}
